/*
 * Harmony prefix on LocalPlayerAgent.UpdateGlobalInput that lets the game handle most input as
 * usual but takes over action 56. Load applies the patch through PatchAll. When action 56 fires,
 * three camera raycasts are tried in order, each only if the one before it pinged nothing: ping
 * targets within 40 units, bullet-ray hits within 8 units, then default-layer hits within 40
 * units. The last two passes first attach PlayerPingTarget components so that something can be
 * found. If no pass pings, an angry indicator pops on the crosshair. PingEverythingLog is a
 * logging helper that registers its own log source.
 */
using BepInEx;
using HarmonyLib;
using Player;
using UnityEngine;

using BepInEx.IL2CPP;
using BepInEx.Logging;

namespace PingEverything
{
  [BepInPlugin("Mibevo.PingEverything", "PingEverything", "1.3.0")]
  public class EntryPoint : BasePlugin
  {
    private Harmony m_Harmony;

    public override void Load()
    {
      // PatchAll scans this assembly for [HarmonyPatch] classes, so Patch_PlayerAgent is applied
      // here.
      m_Harmony = new Harmony("Mibevo.PingEverything");
      m_Harmony.PatchAll();
    }
  }

  internal static class PingEverythingLog
  {
    private static readonly ManualLogSource _logger;

    /// <summary>
    /// The static constructor runs before the first logging call and registers the source so
    /// BepInEx listeners receive its messages.
    /// </summary>
    static PingEverythingLog()
    {
      _logger = new ManualLogSource("Mibevo.PingEve");
      BepInEx.Logging.Logger.Sources.Add(_logger);
    }

    /// <summary>
    /// Data must be non-null, because ToString is called on it directly.
    /// </summary>
    private static string Format(object msg) => msg.ToString();
    public static void Info(object data) => _logger.LogMessage(Format(data));
    /// <summary>
    /// Verbose and Debug both write at debug level.
    /// </summary>
    public static void Verbose(object data)
    {
      _logger.LogDebug(Format(data));
    }
    public static void Debug(object data) => _logger.LogDebug(Format(data));
    public static void Error(object data) => _logger.LogError(Format(data));
  }

  [HarmonyPatch(typeof(Player.LocalPlayerAgent), "UpdateGlobalInput")]
  internal static class Patch_PlayerAgent
  {
    /// <summary>
    /// Returning true lets the original UpdateGlobalInput run, and false skips it for this frame.
    /// </summary>
    public static bool Prefix(Player.LocalPlayerAgent __instance)
    {
      RaycastHit raycastHit;
      // Each of these input checks hands the frame back to the original method, so these inputs
      // keep their normal handling and take precedence over action 56.
      if (Input.GetKey(__instance.m_ffKey1) && Input.GetKeyDown(__instance.m_ffKey2))
      {
        return true;
      }
      else if (FocusStateManager.MapToggleAllowed && InputMapper.GetButtonDown((InputAction)31, (eFocusState)0))
      {
        return true;
      }
      else if (FocusStateManager.MapToggleAllowed && InputMapper.GetButtonDown((InputAction)32, (eFocusState)0))
      {
        return true;
      }
      else if ((Globals.Global.ForceAllowF12 || FocusStateManager.MenuToggleAllowed) && InputMapper.GetButtonDown((InputAction)34, (eFocusState)0))
      {
        return true;
      }
      else if (InputMapper.GetButtonDown((InputAction)60, (eFocusState)0))
      {
        return true;
      }
      else
      {
        if (InputMapper.GetButtonDown((InputAction)56, __instance.InputFilter))
        {
          // When the player's own marker is visible and in focus, the ping status is cleared and
          // no raycast is done.
          if (GuiManager.PlayerMarkerIsVisibleAndInFocus(__instance))
          {
            GuiManager.AttemptSetPlayerPingStatus(__instance, false, new Vector3(0.0f, 0.0f, 0.0f), (eNavMarkerStyle)1);
          }
          else
          {
            bool did_ping = false;
            if (Physics.Raycast(__instance.CamPos, __instance.FPSCamera.Forward, out raycastHit, 40f, LayerManager.MASK_PING_TARGET, QueryTriggerInteraction.Ignore))
            {
              __instance.m_pingTarget = raycastHit.collider.GetComponentInChildren<iPlayerPingTarget>();
              __instance.m_pingPos = raycastHit.point;
              if (__instance.m_pingTarget != null)
              {
                // A different target pings at once, while the same target waits 0.3 s. For
                // example, a ping at time 10.0 sets the timer to 10.3, so pressing again at 10.2
                // does nothing here and falls through to the next pass.
                if (__instance.m_pingTarget != __instance.m_lastPingedTarget || Clock.Time > __instance.m_pingAgainTimer)
                {
                  did_ping = true;
                  __instance.TriggerMarkerPing(__instance.m_pingTarget, raycastHit.transform.gameObject, __instance.m_pingPos);
                  __instance.m_pingAgainTimer = Clock.Time + 0.3f;
                  __instance.m_lastPingedTarget = __instance.m_pingTarget;
                }
              }
            }
            if (!did_ping)
            {
              // Ragdoll parts lacking PlayerPingTarget are given one with the enemy style, so the
              // GetComponentInChildren lookup below can find them.
              if (Physics.Raycast(__instance.CamPos, __instance.FPSCamera.Forward, out raycastHit, 8f, LayerManager.MASK_BULLETWEAPON_RAY, QueryTriggerInteraction.Ignore))
              {
                // GetComponentsInChildren(true) includes the hit object itself and inactive
                // children.
                foreach (Transform transf in raycastHit.collider.transform.gameObject.GetComponentsInChildren<Transform>(true))
                {
                  GameObject obj = transf.gameObject;
                  bool hasPing = obj.GetComponent<PlayerPingTarget>() != null;

                  if (!hasPing && obj.GetComponent<EnemyRagdollBodyData>() != null)
                  {
                    PlayerPingTarget ppt = obj.AddComponent<PlayerPingTarget>();
                    ppt.m_pingTargetStyle = eNavMarkerStyle.PlayerPingEnemy;
                  }
                }

                __instance.m_pingTarget = raycastHit.collider.GetComponentInChildren<iPlayerPingTarget>();
                __instance.m_pingPos = raycastHit.point;
                if (__instance.m_pingTarget != null && (__instance.m_pingTarget != __instance.m_lastPingedTarget || Clock.Time > __instance.m_pingAgainTimer))
                {
                  __instance.TriggerMarkerPing(__instance.m_pingTarget, raycastHit.transform.gameObject, __instance.m_pingPos);
                  __instance.m_pingAgainTimer = Clock.Time + 0.3f;
                  __instance.m_lastPingedTarget = __instance.m_pingTarget;
                  did_ping = true;
                }

                // Strips PlayerPingTarget from every object that also has EnemyRagdollBodyData,
                // whether it was added above or already present. Destroy takes effect at the end
                // of the frame.
                foreach (Transform transf in raycastHit.collider.transform.gameObject.GetComponentsInChildren<Transform>(true))
                {
                  GameObject obj = transf.gameObject;
                  if (obj.GetComponent<PlayerPingTarget>() != null && obj.GetComponent<EnemyRagdollBodyData>() != null)
                  {
                    UnityEngine.Object.Destroy(obj.GetComponent<PlayerPingTarget>());
                  }
                }
              }
            }
            if (!did_ping)
            {
              if (Physics.Raycast(__instance.CamPos, __instance.FPSCamera.Forward, out raycastHit, 40f, LayerManager.MASK_DEFAULT, QueryTriggerInteraction.Ignore))
              {
                // Every object under the hit collider that lacks PlayerPingTarget gets a default
                // one, and these components are left in place afterwards.
                foreach (Transform transf in raycastHit.collider.transform.gameObject.GetComponentsInChildren<Transform>(true))
                  {
                    GameObject obj = transf.gameObject;
                    bool hasPing = obj.GetComponent<PlayerPingTarget>() != null;

                    if (!hasPing)
                    {
                      obj.AddComponent<PlayerPingTarget>();
                    }
                  }

                  __instance.m_pingTarget = raycastHit.collider.GetComponentInChildren<iPlayerPingTarget>();
                  __instance.m_pingPos = raycastHit.point;
                  if (__instance.m_pingTarget != null && (__instance.m_pingTarget != __instance.m_lastPingedTarget || Clock.Time > __instance.m_pingAgainTimer))
                  {
                    __instance.TriggerMarkerPing(__instance.m_pingTarget, raycastHit.transform.gameObject, __instance.m_pingPos);
                    __instance.m_pingAgainTimer = Clock.Time + 0.3f;
                    __instance.m_lastPingedTarget = __instance.m_pingTarget;
                    did_ping = true;
                  }
                }
            }
            if (!did_ping)
            {
              // Reached when all three passes miss or are blocked by the cooldown.
              GuiManager.CrosshairLayer.PopAngryPingIndicator();
            }
          }
          // Whenever action 56 is pressed, the original method is skipped.
          return false;
        }
      }
      // No intercepted input matched, so the original method runs.
      return true;
    }
  }
}
