/*
 * Shared helpers for the tests: one lazily loaded plug-in, and a world that each test rebuilds
 * through Start. The plug-in, its config entries, Frames and the network objects are static and
 * shared, so the assembly turns off parallel test runs. For the same reason, Start resets the
 * settings tests change before building the world and running one frame. Peer builds far ends
 * whose version reply drives VersionHandshake. Answers and Console read back what the plug-in sent
 * or printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PeldeBex.Core;
using PeldeBex.Heimdall;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Heimdall.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx does, and starts each test in a fresh world.</summary>
    internal static class Host
    {
        /// <summary>
        /// A fresh directory per test run, so a config or visited file from an earlier run is never
        /// read.
        /// </summary>
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "heimdall-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string VisitedDir = Path.Combine(ConfigDir, "PeldeBex.Heimdall");

        /// <summary>The player stands at Home; Dock's near end is 7 m away.</summary>
        public static readonly (float, float, string)[] World =
        {
            (0, 0, "Home"), (6, 4, "Dock"), (-300, 0, "Dock"), (30, 40, "Mead"),
            (800, -600, "Farm"), (-900, 200, "Farm"), (400, 900, "Farm"), (0, -2000, "Ash"),
        };

        private static Plugin _plugin;

        public static Plugin Loaded
        {
            get
            {
                // The config path is set before loading, so the plug-in's config file lands in the
                // temporary directory. Single fails unless exactly one plug-in loads. The first
                // frame lets the plug-in's behaviours run Start.
                if (_plugin == null)
                {
                    Paths.ConfigPath = ConfigDir;
                    _plugin = (Plugin)Chainloader.Load(typeof(Plugin).Assembly).Single();
                    Frames.Run(0.1f);
                }
                return _plugin;
            }
        }

        /// <summary>
        /// Binding the same section and key again returns the entry the plug-in already bound, so
        /// tests change the live setting through it.
        /// </summary>
        public static ConfigEntry<bool> ShareAll => Loaded.Config.Bind("List", "ShareAllTags", true, "");

        /// <summary>Leaves the last world, forgets its visited files and the settings tests change, and starts this one.</summary>
        public static void Start(bool server, ZRpc serverEnd = null, bool keepVisited = false)
        {
            // Forces the one-time load before the world is left or settings are touched.
            _ = Loaded;
            GameWorld.Leave();
            // Visited files survive into this world only when keepVisited is set, as the
            // save-and-reload test needs.
            if (!keepVisited && Directory.Exists(VisitedDir)) { Directory.Delete(VisitedDir, true); }
            // Tests change these shared settings, so each world starts from the same values.
            Plugin.Cfg.ShowPaired.Value = true;
            Plugin.Cfg.Sort.Value = SortOrder.Nearest;
            ShareAll.Value = true;
            ZInput.GamepadActive = false;
            GameWorld.Start(server, "World", 7, 9, World, serverEnd);
            Frames.Run(0.1f);
        }

        public static void Run(float seconds)
        {
            // Each step is one 0.1 s frame, so Run(1.1f) moves the clock about 1.1 s over roughly
            // eleven frames.
            for (var t = 0f; t < seconds; t += 0.1f) { Frames.Run(0.1f); }
        }

        /// <summary>
        /// Rich-text tags are stripped, so assertions compare the text a player reads.
        /// </summary>
        public static string[] Rows() => TagPanel.DrawnRows().Select(r => r.RemoveRichTextTags()).ToArray();

        public static string Rpc(string name) => Plugin.Mod.RpcName(name);

        public static ZPackage Package(byte[] bytes)
        {
            var pkg = new ZPackage();
            pkg.Write(bytes);
            return pkg;
        }

        /// <summary>A far end that runs the mod at this version: it answers a version with its own.</summary>
        public static ZRpc Peer(string version)
        {
            // The handler ignores the version it receives and always answers with the one given
            // here, replying on the rpc it was called on.
            var far = new ZRpc();
            far.Register<ZPackage>(VersionHandshake.RpcName, (rpc, _) =>
            {
                var pkg = new ZPackage();
                pkg.Write(version);
                rpc.Invoke(VersionHandshake.RpcName, pkg);
            });
            return far;
        }

        public static ZRpc SameVersion() => Peer(Plugin.Mod.Version);

        /// <summary>The list answers that went to remote peers, decoded.</summary>
        public static List<(long Target, ListAnswer Answer)> Answers() =>
            ZRoutedRpc.instance.Sent.Where(s => s.Method == Rpc(Names.AnswerRpc)).Select(s =>
            {
                var pkg = new ZPackage(((ZPackage)s.Args[0]).GetArray());
                Assert.True(Wire.TryDecodeAnswer(pkg.ReadByteArray(pkg.ReadInt()), out var answer));
                return (s.Target, answer);
            }).ToList();

        public static string Console(Action action)
        {
            // The previous writer is restored in finally, so a throwing action does not leave the
            // console captured for later tests.
            var was = System.Console.Out;
            var text = new StringWriter();
            System.Console.SetOut(text);
            try { action(); }
            finally { System.Console.SetOut(was); }
            return text.ToString();
        }
    }
}
