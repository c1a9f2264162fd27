// Does the host's part, which BepInEx and the game do in real play, with the stand-ins in stubs/:
// loads the plug-in, starts a world from a file (one portal a line: X Z TAG), opens the first
// portal's tag prompt as interacting with it does, prints the list, and picks a tag when given.
//   example WORLD_FILE [TAG] [--client] [-batchmode]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using PeldeBex.Heimdall;
using UnityEngine;

var client = args.Contains("--client");
Application.isBatchMode = args.Contains("-batchmode");
var words = args.Where(a => !a.StartsWith("-")).ToArray();
if (words.Length == 0)
{
    Console.WriteLine("usage: example WORLD_FILE [TAG] [--client] [-batchmode]");
    return 2;
}

var portals = File.ReadAllLines(words[0])
    .Select(line => line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
    .Where(f => f.Length == 3)
    .Select(f => (float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture), f[2]))
    .ToList();

// BepInEx loads the plug-in at the game's start; its Start runs on the first frame.
Chainloader.Load(typeof(Plugin).Assembly);
Frames.Run(0.02f);

// This machine is the server and the player (a listen server), or with --client a client of a
// server that does not run the plug-in.
GameWorld.Start(!client, Path.GetFileNameWithoutExtension(words[0]), 1, 1, portals);
for (var i = 0; i < 10; i++) { Frames.Run(0.1f); }
GameWorld.Portals[0].Interact();
for (var i = 0; i < 30 && !TagPanel.Visible; i++) { Frames.Run(0.1f); }

Console.WriteLine("Note: " + HeimdallControl.Note);
foreach (var row in TagPanel.DrawnRows()) { Console.WriteLine("  " + row.RemoveRichTextTags()); }
var box = TagPanel.ScreenRectOfPanel;
Console.WriteLine(TagPanel.Visible
    ? $"Where: {TagPanel.LastWhere} ({box.x:0},{box.y:0} {box.width:0}x{box.height:0})"
    : "No list shown.");

if (words.Length > 1)
{
    Console.WriteLine("Clicked " + words[1] + ": " + TagPanel.ClickRow(words[1]));
    Console.WriteLine("The first portal's tag: " + GameWorld.Portals[0].GetText());
}

// Leaving the world writes the visited portals, which a later run reads back.
var visited = HeimdallControl.VisitedPath;
GameWorld.Leave();
Console.WriteLine("Visited portals: " + (File.Exists(visited) ? visited : "none"));
return 0;
