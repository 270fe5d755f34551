/*
 * Harmony postfix on LG_Floor.Setup that keeps the latest floor's game object for
 * Patch_ChangeState to scan.
 */
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace PingEverything
{
    [HarmonyPatch(typeof(LG_Floor), nameof(LG_Floor.Setup))]
    internal static class Patch_LG_Floor
    {
        public static GameObject worldroot = new GameObject();

        public static void Postfix(LG_Floor __instance)
        {
            worldroot = __instance.gameObject;
        }
    }
}
