/*
 * Drives the loaded plug-in through whole scenarios and checks the rows it draws, the notes it
 * shows, and the calls it sends. Almost every test calls Host.Start first, because the plug-in and
 * world are shared across tests. Timing is simulated through Run and Frames.Run, and network
 * traffic is fed in with ZRoutedRpc.HandIn and read back from Sent. One theory instead runs the
 * example program in separate processes, so each load starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.Heimdall;
using UnityEngine;
using Xunit;
using static Heimdall.Tests.Host;

namespace Heimdall.Tests
{
    /// <summary>What the plug-in does, loaded as BepInEx loads it, in the game's stand-in.</summary>
    public class PluginTests
    {
        /// <summary>
        /// These are the expected rows with everything shared and nearest first, seen from Home at
        /// (0, 0). Mead at (30, 40) is √(900 + 1600) = 50 m away, and Ash at (0, −2000) is 2000 m,
        /// shown as 2.0 km.
        /// </summary>
        private static readonly string[] Everything =
        {
            "Waiting for a partner", "Mead | north-east, 50 m", "Ash | south, 2.0 km",
            "Paired", "Dock", "Farm  (3 portals, only two pair)",
        };

        /// <summary>
        /// The arguments are the command-line flag, the config text, and the strings the output
        /// must contain. An empty config keeps the defaults, and Enabled = false turns the plug-in
        /// off before it loads.
        /// </summary>
        [Theory]
        [InlineData("", "", "loaded. Share all tags on.", "Clicked Mead: True", "tag: Mead")]
        [InlineData("", "[General]\nEnabled = false\n", "Disabled in config", "No list shown.", "tag: Home")]
        [InlineData("-batchmode", "", "loaded (headless, answering lists)", "No list shown.", "tag: Home")]
        public void LoadingAppliesThePatchesUnlessDisabledOrHeadless(string flag, string cfg, params string[] expected)
        {
            // Each load takes a process of its own, as each start of the game does.
            var dir = Directory.CreateTempSubdirectory().FullName;
            // The config is written under the plug-in's own file name, where BepInEx would read
            // it.
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.garletor.peldebex.heimdall.cfg"), cfg);
            // Writes the same world as Host.World, one portal per line as its two coordinates and
            // its tag.
            File.WriteAllLines(Path.Combine(dir, "world.txt"), World.Select(p => p.Item1 + " " + p.Item2 + " " + p.Item3));
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // The example program gets the world file, the tag to click (Mead) and the flag. An
            // empty flag is still passed, as an empty argument.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "world.txt", "Mead", flag }) { start.ArgumentList.Add(a); }
            using var run = Process.Start(start);
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child.
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.All(expected, e => Assert.Contains(e, output));
            // Both runs with an empty config, normal and headless, print exactly one " loaded"
            // line. The disabled run prints none.
            Assert.Equal(cfg == "" ? 1 : 0, output.Split('\n').Count(l => l.Contains(" loaded")));
        }

        [Fact]
        public void OpeningAPortalsPromptListsTheOtherTagsBesideIt()
        {
            Start(server: true);
            GameWorld.Portals[0].Interact();
            Run(0.3f);
            Assert.Equal(Everything, Rows());
            // On the server the list comes from the world at once, so no note is shown.
            Assert.Equal("", HeimdallControl.Note);
            Assert.Equal("right", TagPanel.LastWhere);
            // The panel lies wholly to the right of the prompt, so it does not cover it.
            Assert.True(TagPanel.ScreenRectOfPanel.x > TagPanel.ScreenRectOfPrompt.xMax);
        }

        [Fact]
        public void ShowPairedOffAndSortByNameChangeTheList()
        {
            Start(server: true);
            Plugin.Cfg.ShowPaired.Value = false;
            Plugin.Cfg.Sort.Value = SortOrder.Name;
            GameWorld.Portals[0].Interact();
            Run(0.3f);
            // Without paired tags, only the waiting ones remain. Sorting by name puts Ash before
            // Mead, whereas nearest would put Mead (50 m) before Ash (2 km).
            Assert.Equal(new[] { "Waiting for a partner", "Ash | south, 2.0 km", "Mead | north-east, 50 m" }, Rows());
        }

        [Fact]
        public void AClickOrTheGamepadEntersTheTagAsTypingWould()
        {
            Start(server: true);
            GameWorld.Portals[0].Interact();
            Run(0.3f);
            // ClickRow reports whether a row with that tag was found. The click writes the tag
            // into the portal and closes the text input.
            Assert.True(TagPanel.ClickRow("Ash"));
            Assert.Equal("Ash", GameWorld.Portals[0].GetText());
            Assert.False(TextInput.instance.m_panel.activeSelf);

            Run(1f);
            GameWorld.Portals[0].Interact();
            Run(0.3f);
            // After the portal took the tag Ash, the Ash row is gone.
            Assert.Equal(new[] { "Waiting for a partner", "Mead | north-east, 50 m", "Paired", "Dock", "Farm  (3 portals, only two pair)" }, Rows());
            ZInput.GamepadActive = true;
            // Down twice passes over the Paired header to Dock, and X picks it.
            foreach (var button in new[] { "JoyDPadDown", "JoyDPadDown", "JoyButtonX" })
            {
                // Each press gets its own frame, one input per frame.
                ZInput.Press(button);
                Frames.Run(0.1f);
            }
            Assert.Equal("Dock", GameWorld.Portals[0].GetText());
        }

        [Fact]
        public void TheServerAnswersAValidatedPeerAloneAndDropsTheRest()
        {
            Start(server: true);
            // Peer 5 is validated and stands at Mead's place, so distances in its answer are
            // measured from (30, 40).
            GameWorld.Connect(5, SameVersion(), new Vector3(30, 0, 40));
            var request = Package(Wire.EncodeRequest(new List<PortalId> { new PortalId(7, 2) }));
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), request);
            // Within the second: dropped.
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), request);
            var first = Answers().Single();
            Assert.Equal(5, first.Target);
            Assert.True(first.Answer.ShareAll);
            // Mead is 0 m from the peer, and Home is √(30² + 40²) = 50 m from it, not from the
            // server's player.
            Assert.Equal(0f, first.Answer.Tags.Single(t => t.Tag == "Mead").Distance);
            Assert.Equal(50f, first.Answer.Tags.Single(t => t.Tag == "Home").Distance, 3);

            // Waiting past the second means the next request is not dropped for coming too soon.
            Run(1.1f);
            ShareAll.Value = false;
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), request);
            var visitedOnly = Answers()[1].Answer;
            Assert.False(visitedOnly.ShareAll);
            // With sharing off, only the portals named in the request come back: the one id (7, 2)
            // gives Dock, counted with both of its portals.
            Assert.Equal(("Dock", 2), (visitedOnly.Tags.Single().Tag, visitedOnly.Tags.Single().Count));

            Run(1.1f);
            // Peer 6 runs no mod, so it is never validated.
            GameWorld.Connect(6, new ZRpc(), Vector3.zero);
            // A package whose bytes do not decode gets no answer.
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), Package(new byte[] { 1, 0, 9 }));
            Run(1.1f);
            var overlong = new ZPackage();
            // The package claims 100 bytes and holds none, so it gets no answer either.
            overlong.Write(100);
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), overlong);
            ZRoutedRpc.instance.HandIn(6, Rpc(Names.ListRpc), request);
            // Only the two earlier answers were sent, so the malformed, overlong and unvalidated
            // requests were all dropped.
            Assert.Equal(2, Answers().Count);
        }

        [Fact]
        public void AClientShowsItsServersAnswerAndNoOneElses()
        {
            Start(server: false, SameVersion());
            GameWorld.Portals[0].Interact();
            // Opening the prompt on a client sends the list request to the server's uid.
            Assert.Equal((GameWorld.ServerUid, Rpc(Names.ListRpc)), (ZRoutedRpc.instance.Sent.Last().Target, ZRoutedRpc.instance.Sent.Last().Method));
            var answer = new ListAnswer { ShareAll = true };
            answer.Tags.Add(new TagCount { Tag = "Mead", Count = 1, HasPlace = true, Distance = 50, Bearing = 37 });
            // An answer from uid 99, which is not the server, is ignored, so the note stays on
            // asking.
            ZRoutedRpc.instance.HandIn(99, Rpc(Names.AnswerRpc), Package(Wire.EncodeAnswer(answer)));
            Run(0.3f);
            Assert.Equal(HeimdallControl.NoteAsking, HeimdallControl.Note);

            ZRoutedRpc.instance.HandIn(GameWorld.ServerUid, Rpc(Names.AnswerRpc), Package(Wire.EncodeAnswer(answer)));
            Run(0.3f);
            Assert.Equal(new[] { "Waiting for a partner", "Mead | north-east, 50 m" }, Rows());

            // Reopened within a second, the answer is reused and nothing is asked.
            TextInput.instance.OnEnter();
            var asked = ZRoutedRpc.instance.Sent.Count;
            GameWorld.Portals[0].Interact();
            Run(0.3f);
            // The sent count is unchanged, and the two rows come from the reused answer.
            Assert.Equal((asked, 2), (ZRoutedRpc.instance.Sent.Count, Rows().Length));
        }

        [Fact]
        public void WithoutAnAnswerTheVisitedPortalsShow()
        {
            // A server without the mod: at once.
            Start(server: false);
            GameWorld.Portals[0].Interact();
            // A server without the mod is never validated, so the client falls back to visited
            // portals without asking.
            Assert.Equal(("visited", HeimdallControl.NoteVisitedOnly), (HeimdallControl.Source, HeimdallControl.Note));

            // A validated server that does not answer: after a second.
            Start(server: false, SameVersion());
            GameWorld.Portals[0].Interact();
            // At 0.8 s the client is still waiting. By 1.2 s it has given up and shows the visited
            // portals.
            Run(0.8f);
            Assert.Equal(HeimdallControl.NoteAsking, HeimdallControl.Note);
            Run(0.4f);
            Assert.Equal(HeimdallControl.NoteVisitedOnly, HeimdallControl.Note);
            Assert.Equal(new[] { "Paired", "Dock" }, Rows());
        }

        [Fact]
        public void VisitedPortalsAreSavedAndReadBackInTheNextSession()
        {
            // Standing at Home records Home, the near Dock and the Dock it is connected to.
            Start(server: true);
            Run(4.5f);
            // Nothing is saved at 4.5 s, and the file exists by 5.1 s, so the first save falls
            // between the two.
            Assert.False(Directory.Exists(VisitedDir));
            Run(0.6f);
            var file = Directory.GetFiles(VisitedDir).Single();
            Assert.Equal(3, File.ReadAllLines(file).Length);

            // Standing at Mead for 0.6 s adds Mead to the visited set before the world is left.
            Player.m_localPlayer.transform.position = new Vector3(30, 0, 40);
            Run(0.6f);
            GameWorld.Leave();
            // Leaving clears the note and the rows.
            Assert.Equal(("", 0), (HeimdallControl.Note, HeimdallControl.Rows.Count));
            // "x" stands where a number belongs, making one unreadable line.
            File.AppendAllText(file, "7 x 1 2 Bad\n");

            var log = Host.Console(() =>
            {
                Start(server: false, keepVisited: true);
                GameWorld.Portals[0].Interact();
            });
            // The bad line is reported and skipped, while the lines saved last session are still
            // read.
            Assert.Contains("Skipped 1 unreadable lines", log);
            Run(0.3f);
            // Mead shows because it was visited last session, even though this server runs no mod.
            Assert.Equal(new[] { "Waiting for a partner", "Mead | north-east, 50 m", "Paired", "Dock" }, Rows());
        }

        [Fact]
        public void OnlySameVersionPeersAreValidatedAndADisconnectForgetsThem()
        {
            Start(server: true);
            var same = GameWorld.Connect(5, SameVersion(), Vector3.zero);
            var other = GameWorld.Connect(6, Peer("0.9.0"), Vector3.zero);
            var none = GameWorld.Connect(7, new ZRpc(), Vector3.zero);
            // Only the same version is validated: another version and no mod at all both stay
            // unvalidated.
            Assert.Equal((true, false, false), (VersionHandshake.IsValidated(same.m_rpc), VersionHandshake.IsValidated(other.m_rpc), VersionHandshake.IsValidated(none.m_rpc)));
            var request = Package(Wire.EncodeRequest(new List<PortalId>()));
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), request);
            // Sending an answer records the peer in Net.LastSentTo.
            Assert.True(Net.LastSentTo.ContainsKey(5));

            // Disconnecting removes both the validation and the peer's send record.
            ZNet.instance.Disconnect(same);
            Assert.False(VersionHandshake.IsValidated(same.m_rpc));
            Assert.False(Net.LastSentTo.ContainsKey(5));
            // Reconnected at once, it starts with a full bucket.
            GameWorld.Connect(5, SameVersion(), Vector3.zero);
            ZRoutedRpc.instance.HandIn(5, Rpc(Names.ListRpc), request);
            // The reconnected peer is answered at once, without waiting out a second.
            Assert.Equal(2, Answers().Count);

            Start(server: false, Peer("0.9.0"));
            Assert.False(VersionHandshake.ConnectedToValidatedServer);
            Start(server: false, SameVersion());
            Assert.True(VersionHandshake.ConnectedToValidatedServer);
            GameWorld.Leave();
            // Leaving the world clears the client's flag.
            Assert.False(VersionHandshake.ConnectedToValidatedServer);
        }

        [Fact]
        public void AClientsShareAllTagsFollowsItsServer()
        {
            // The server sends its value on validation, and again when it changes. The first
            // second lets its check see the value this world starts with, not the last test's.
            Start(server: true);
            // The first second lets the plug-in's check see the starting value, as the comment
            // above says.
            Run(1.1f);
            var sent = new List<ZPackage>();
            var client = SameVersion();
            // The far end records each synced-config package the server sends to it.
            client.Register<ZPackage>(Plugin.Synced.RpcName, (_, pkg) => sent.Add(pkg));
            GameWorld.Connect(5, client, Vector3.zero);
            ShareAll.Value = false;
            Run(1.1f);
            // Two packages are sent: one when the peer is validated, and one after the value
            // changes.
            Assert.Equal(2, sent.Count);

            var server = SameVersion();
            Start(server: false, server);
            ShareAll.Value = false;
            // The server's value (true) overrides the false just set locally.
            server.Invoke(Plugin.Synced.RpcName, sent[0]);
            Assert.True(Plugin.Cfg.ShareAllTags.Value);
            ShareAll.Value = true;
            server.Invoke(Plugin.Synced.RpcName, sent[1]);
            // The second package carries false and overrides the local true.
            Assert.False(Plugin.Cfg.ShareAllTags.Value);
            GameWorld.Leave();
            // After leaving, the last local value (true, set before the second package) is back.
            Assert.True(Plugin.Cfg.ShareAllTags.Value);
        }

        [Fact]
        public void APatchGroupWithAFailingClassLeavesNothingPatched()
        {
            var mod = new ModInfo("tests.patchgroup", "Test", "1");
            // Missing targets a method that does not exist, so the whole group fails and names
            // itself in the log.
            var log = Host.Console(() => Assert.False(PatchGroup.Apply(mod, "the test group", new[] { typeof(Doubles), typeof(Missing) }).Applied));
            Assert.Contains("the test group", log);
            // Doubles from the failed group is not left applied, so Value still returns 1.
            Assert.Equal(1, Target.Value());
            Assert.True(PatchGroup.Apply(mod, "the good group", new[] { typeof(Doubles) }).Applied);
            Assert.Equal(2, Target.Value());
            // Unpatching lets later tests see the unpatched Value again.
            new Harmony(mod.HarmonyId("the good group")).UnpatchAll(mod.HarmonyId("the good group"));
        }

        [Fact]
        public void DebugLinesAreWrittenOnlyWithDebugLogging()
        {
            _ = Loaded;
            Assert.DoesNotContain("first", Host.Console(() => Log.Debug("first")));
            Plugin.Cfg.DebugLogging.Value = true;
            // Debug logging is switched off again in finally, because the setting is shared with
            // later tests.
            try { Assert.Contains("second", Host.Console(() => Log.Debug("second"))); }
            finally { Plugin.Cfg.DebugLogging.Value = false; }
        }

        [Fact]
        public void TheModsRpcNamesAndHarmonyIdsAreDistinct()
        {
            // The mod's names (four of them for this ModInfo) must not collide with each other.
            Assert.Equal(4, Names.All(new ModInfo("com.garletor.peldebex.heimdall", "PeldeBex Heimdall", "1.0.0")).Distinct().Count());
        }

        public static class Target
        {
            /// <summary>
            /// NoInlining keeps callers from inlining Value, so the Harmony patch on it is seen.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static int Value() => 1;
        }

        [HarmonyPatch(typeof(Target), nameof(Target.Value))]
        private static class Doubles
        {
            private static void Postfix(ref int __result) => __result *= 2;
        }

        [HarmonyPatch(typeof(Target), "NoSuchMethod")]
        private static class Missing
        {
            private static void Postfix() { }
        }
    }
}
