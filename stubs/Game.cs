// Stand-in for the game: the types and members the plug-in uses, with none of the game's own
// behaviour. Input is what the caller says is down this frame; what the player and the GUI were
// asked to do is kept where a caller can read it. Methods the plug-in patches are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum eGameStateName { Lobby, StopElevatorRide, ReadyToStopElevatorRide, ReadyToStartLevel, InLevel }

public static class GameStateManager
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void ChangeState(eGameStateName nextState) { }
}

namespace LevelGeneration
{
  public class LG_Floor : MonoBehaviour
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() { }
  }
}

/// <summary>The game's input actions are known here only by number.</summary>
public enum InputAction { }

public enum eFocusState { None, FPS }

public static class InputMapper
{
  /// <summary>The actions pressed this frame, as the caller sets them.</summary>
  public static readonly HashSet<InputAction> Down = new HashSet<InputAction>();

  public static bool GetButtonDown(InputAction action, eFocusState filter) => Down.Contains(action);
}

public static class FocusStateManager
{
  public static bool MapToggleAllowed, MenuToggleAllowed;
}

namespace Globals
{
  public static class Global
  {
    public static bool ForceAllowF12;
  }
}

public static class Clock
{
  public static float Time;
}

public static class LayerManager
{
  public static int MASK_DEFAULT = 1 << 0, MASK_PING_TARGET = 1 << 1, MASK_BULLETWEAPON_RAY = 1 << 0 | 1 << 2;
}

public enum eNavMarkerStyle { PlayerPingLookat, PlayerPingEnemy }

public interface iPlayerPingTarget { }

public class PlayerPingTarget : MonoBehaviour, iPlayerPingTarget
{
  public eNavMarkerStyle m_pingTargetStyle;
}

public class EnemyRagdollBodyData : MonoBehaviour { }

public class FPSCamera
{
  public Vector3 Forward;
}

public class CrosshairLayer
{
  public int AngryPingIndicatorPops;

  public void PopAngryPingIndicator() => AngryPingIndicatorPops++;
}

public static class GuiManager
{
  public static readonly CrosshairLayer CrosshairLayer = new CrosshairLayer();
  public static bool PlayerMarkerVisibleAndInFocus;
  public static bool? PlayerPingStatus;

  public static bool PlayerMarkerIsVisibleAndInFocus(Player.LocalPlayerAgent player) => PlayerMarkerVisibleAndInFocus;

  public static void AttemptSetPlayerPingStatus(Player.LocalPlayerAgent player, bool status, Vector3 pos, eNavMarkerStyle style) => PlayerPingStatus = status;
}

namespace Player
{
  public class LocalPlayerAgent
  {
    public KeyCode m_ffKey1 = KeyCode.LeftControl, m_ffKey2 = KeyCode.F;
    public eFocusState InputFilter = eFocusState.FPS;
    public Vector3 CamPos;
    public FPSCamera FPSCamera = new FPSCamera();
    public iPlayerPingTarget m_pingTarget, m_lastPingedTarget;
    public Vector3 m_pingPos;
    public float m_pingAgainTimer;

    /// <summary>Each ping asked for: the target and the object hit.</summary>
    public readonly List<(iPlayerPingTarget target, GameObject hit)> Pings = new List<(iPlayerPingTarget, GameObject)>();
    public int GlobalInputUpdates;

    public void TriggerMarkerPing(iPlayerPingTarget target, GameObject hit, Vector3 pos) => Pings.Add((target, hit));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGlobalInput() => GlobalInputUpdates++;
  }
}
