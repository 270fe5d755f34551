/*
 * Harmony postfix on GameStateManager.ChangeState that records each new state's name. When the
 * state becomes ReadyToStopElevatorRide, it starts a pass over the floor root captured by
 * Patch_LG_Floor. That pass adds a PlayerPingTarget to each object lacking one, and stops early if
 * the recorded state leaves the in-level states.
 */
using HarmonyLib;
using LevelGeneration;
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace PingEverything
{
    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.ChangeState))]
    internal static class Patch_ChangeState
    {
        /// <summary>
        /// Shared with AddPing, whose loop rereads it on every iteration.
        /// </summary>
        public static string state = "null";

        public static void Postfix(eGameStateName nextState)
        {
            state = nextState.ToString();

            if (state == "ReadyToStopElevatorRide")
            {
                // Not awaited, so ChangeState returns at once; AddPing catches and logs its own
                // exceptions.
                AddPing(Patch_LG_Floor.worldroot);
            }
        }

        public static async Task AddPing(GameObject root)
        {
            PingEverythingLog.Info("=================== START ADD PING ===================");

            // wait for level generation
            await Task.Delay(10);

            int total =0;

            try
            {
                // for all objects in the level
                var Transforms = root.GetComponentsInChildren<Transform>(true);
                // The true argument includes inactive objects in the scan.
                foreach (var part in Transforms)
                {
                    // check if not in level
                    if (state != "InLevel" && state != "StopElevatorRide" && state != "ReadyToStopElevatorRide" && state != "ReadyToStartLevel")
                        break;

                    bool hasAdd = part.gameObject.GetComponent<PlayerPingTarget>() != null;
                    if (!hasAdd)
                    {
                        part.gameObject.AddComponent<PlayerPingTarget>();
                        
                        // Counts only newly added components, so a rerun over the same root adds
                        // zero.
                        total++;
                    }
                       
                }
            }
            catch (Exception e)
            {
                PingEverythingLog.Error($"TASK FAILED {e}");
            }

            PingEverythingLog.Info($"=================== END ADD PING TOTAL {total} ===================");
        }
    }
}
