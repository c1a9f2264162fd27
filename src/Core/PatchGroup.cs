using System;
using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Harmony patch classes applied together under one Harmony id: all of them, or, when any
    /// class fails, none. A failure is logged with the group's name and never thrown.
    /// </summary>
    public sealed class PatchGroup
    {
        public bool Applied { get; private set; }

        public static PatchGroup Apply(ModInfo mod, string name, IEnumerable<Type> classes)
        {
            var group = new PatchGroup();
            var harmony = new Harmony(mod.HarmonyId(name));
            try
            {
                foreach (var type in classes)
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                group.Applied = true;
            }
            catch (Exception e)
            {
                // The classes patched before the failing one are taken out again.
                harmony.UnpatchAll(harmony.Id);
                Log.Error("The patches for " + name + " could not be applied: " + e.Message);
            }
            return group;
        }
    }
}
