/*
 * Checks the plug-in's jobs by driving the stub loader, game and engine the way the game would,
 * reading back the console text and the stubs' recorded calls. The static constructor routes the
 * console into a shared log before the plug-in loads, so the plug-in's messages land there. Each
 * test builds parts under a fresh floor, sets input and clock state, calls the patched game
 * methods, and reads pings, GUI counters and logged text. Dispose tears the floor down so no
 * collider carries into the next test.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Globals;
using HarmonyLib;
using LevelGeneration;
using Player;
using PingEverything;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs of PingEverything, run as the loader and the game run them. The patches and
/// the hosts' state are process-wide, so the plug-in is loaded once and the tests run one at a time.
/// </summary>
public class JobTests : IDisposable
{
  /// <summary>
  /// Layer 1 is the only bit in MASK_PING_TARGET; layer 2 is in MASK_BULLETWEAPON_RAY but not in
  /// MASK_DEFAULT.
  /// </summary>
  private const int PingTargetLayer = 1, EnemyLayer = 2;
  /// <summary>
  /// Static because the console is redirected once, and every test reads the same text by offset.
  /// </summary>
  private static readonly Log log = new Log();
  private readonly LG_Floor floor = new GameObject("Floor").AddComponent<LG_Floor>();
  private readonly LocalPlayerAgent player = new LocalPlayerAgent();

  static JobTests()
  {
    // Must come before Load so the plug-in's log sources write into the log.
    Console.SetOut(log);
    new EntryPoint().Load();
  }

  public JobTests()
  {
    // The input, focus, GUI and clock stubs are static, so every field a test may set is reset
    // here.
    Input.Held.Clear();
    Input.Down.Clear();
    InputMapper.Down.Clear();
    InputMapper.Down.Add((InputAction)56);
    FocusStateManager.MapToggleAllowed = FocusStateManager.MenuToggleAllowed = Global.ForceAllowF12 = false;
    GuiManager.PlayerMarkerVisibleAndInFocus = false;
    GuiManager.CrosshairLayer.AngryPingIndicatorPops = 0;
    // The time is reset because the repeat-ping test measures waits against 10.
    Clock.Time = 10;
    player.FPSCamera.Forward = new Vector3(0, 0, 1);
  }

  /// <summary>
  /// Destroying the floor drops its colliders, inactive ones too, from Physics, so later raycasts
  /// cannot hit them.
  /// </summary>
  public void Dispose() => UnityEngine.Object.Destroy(floor.gameObject);

  [Fact]
  public void Load_patches_the_three_game_methods()
  {
    foreach (var method in new[] {
      AccessTools.Method(typeof(LocalPlayerAgent), "UpdateGlobalInput"),
      AccessTools.Method(typeof(LG_Floor), "Setup"),
      AccessTools.Method(typeof(GameStateManager), "ChangeState") })
      Assert.Contains("Mibevo.PingEverything", Harmony.GetPatchInfo(method).Owners);
  }

  [Fact]
  public void Arrival_marks_every_object_of_the_floor_once()
  {
    Place(Ahead(5));
    Place(Ahead(6)).SetActive(false);

    string run = Logged(() =>
    {
      floor.Setup();
      GameStateManager.ChangeState(eGameStateName.ReadyToStopElevatorRide);
    });

    Assert.Contains("START ADD PING", run);
    // The total is 3: the floor's own object plus both parts, the inactive one included. The
    // second arrival reports 0, so nothing is marked twice.
    Assert.Contains("END ADD PING TOTAL 3", run);
    Assert.All(floor.gameObject.GetComponentsInChildren<Transform>(true), part => Assert.NotNull(part.GetComponent<PlayerPingTarget>()));
    Assert.Contains("END ADD PING TOTAL 0", Logged(() => GameStateManager.ChangeState(eGameStateName.ReadyToStopElevatorRide)));
  }

  [Theory]
  [InlineData(eGameStateName.InLevel, 2)]
  [InlineData(eGameStateName.StopElevatorRide, 2)]
  [InlineData(eGameStateName.ReadyToStartLevel, 2)]
  [InlineData(eGameStateName.Lobby, 0)]
  public void Marking_goes_on_only_while_the_game_is_in_the_level(eGameStateName next, int total)
  {
    Place(Ahead(5));

    string run = Logged(() =>
    {
      floor.Setup();
      GameStateManager.ChangeState(eGameStateName.ReadyToStopElevatorRide);
      GameStateManager.ChangeState(next);
    });

    // One part plus the floor gives 2. Leaving for Lobby is expected to report 0.
    Assert.Contains($"END ADD PING TOTAL {total}", run);
  }

  [Fact]
  public void A_failed_marking_is_logged_and_its_total_still_reported()
  {
    var gone = new GameObject("Torn down").AddComponent<LG_Floor>();
    gone.Setup();
    // Searching a destroyed object throws InvalidOperationException. The test expects that to be
    // logged as a failure with a total of 0.
    UnityEngine.Object.Destroy(gone.gameObject);

    string run = Logged(() => GameStateManager.ChangeState(eGameStateName.ReadyToStopElevatorRide));

    Assert.Contains("TASK FAILED", run);
    Assert.Contains("END ADD PING TOTAL 0", run);
  }

  [Fact]
  public void Ping_marks_the_target_in_view_instead_of_the_games_input()
  {
    var target = Target(Ahead(20));

    player.UpdateGlobalInput();

    Assert.Same(target, Assert.Single(player.Pings).target);
    // A count of 0 means the game's own UpdateGlobalInput body never ran while the ping was taken.
    Assert.Equal(0, player.GlobalInputUpdates);
  }

  [Fact]
  public void A_target_beats_a_surface_and_a_surface_keeps_the_targets_it_gets()
  {
    var surface = Place(Ahead(5));
    var target = Target(Ahead(20));

    // The surface at 5 is nearer, yet the first ping must choose the target at 20 on the
    // ping-target layer.
    player.UpdateGlobalInput();
    UnityEngine.Object.Destroy(target.gameObject);
    player.UpdateGlobalInput();

    Assert.Same(target, player.Pings[0].target);
    Assert.Same(surface, player.Pings[1].hit);
    Assert.Same(surface.GetComponent<PlayerPingTarget>(), player.Pings[1].target);
  }

  [Fact]
  public void An_enemy_body_gets_a_passing_enemy_target_only_within_8()
  {
    var body = Place(Ahead(7), EnemyLayer);
    body.AddComponent<EnemyRagdollBodyData>();

    player.UpdateGlobalInput();
    var (target, hit) = Assert.Single(player.Pings);
    body.transform.position = Ahead(9);
    // At 7 the ray meets the sphere at 6.5, within 8. At 9 it meets it at 8.5, so there is no ping
    // and the failed indicator pops once.
    player.UpdateGlobalInput();

    Assert.Same(body, hit);
    Assert.Equal(eNavMarkerStyle.PlayerPingEnemy, ((PlayerPingTarget)target).m_pingTargetStyle);
    Assert.Null(body.GetComponent<PlayerPingTarget>());
    Assert.Single(player.Pings);
    Assert.Equal(1, GuiManager.CrosshairLayer.AngryPingIndicatorPops);
  }

  [Fact]
  public void The_same_target_is_pinged_again_only_after_its_wait_but_another_at_once()
  {
    var first = Target(Ahead(20));
    var other = Target(new Vector3(20, 0, 0));

    player.UpdateGlobalInput();
    Clock.Time = 10.2f;
    player.UpdateGlobalInput();
    player.FPSCamera.Forward = new Vector3(1, 0, 0);
    player.UpdateGlobalInput();
    player.FPSCamera.Forward = new Vector3(0, 0, 1);
    Clock.Time = 10.51f;
    // The repeat at 10.2 is refused, while the one at 10.51 goes through. So the wait is longer
    // than 0.2 and no longer than 0.51 here, and it does not hold back a different target.
    player.UpdateGlobalInput();

    Assert.Equal(new iPlayerPingTarget[] { first, other, first }, player.Pings.ConvertAll(ping => ping.target));
    Assert.Equal(1, GuiManager.CrosshairLayer.AngryPingIndicatorPops);
  }

  [Fact]
  public void Ping_clears_the_players_own_marker_when_it_is_in_focus()
  {
    Target(Ahead(20));
    GuiManager.PlayerMarkerVisibleAndInFocus = true;

    player.UpdateGlobalInput();

    // With the player's own marker in focus, the expected result is a cleared status and no ping.
    Assert.False(GuiManager.PlayerPingStatus);
    Assert.Empty(player.Pings);
  }

  [Theory]
  [InlineData(0, false, false, true)]
  [InlineData(31, true, false, true)]
  [InlineData(32, true, false, true)]
  [InlineData(34, true, false, true)]
  [InlineData(34, false, true, true)]
  [InlineData(60, false, false, true)]
  [InlineData(31, false, false, false)]
  [InlineData(34, false, false, false)]
  public void The_games_keys_keep_priority_over_ping(int action, bool allowed, bool forceF12, bool gameKeeps)
  {
    Target(Ahead(20));
    // Action 0 stands for the held-plus-pressed key pair rather than a mapped action.
    if (action == 0)
    {
      Input.Held.Add(player.m_ffKey1);
      Input.Down.Add(player.m_ffKey2);
    }
    InputMapper.Down.Add((InputAction)action);
    FocusStateManager.MapToggleAllowed = FocusStateManager.MenuToggleAllowed = allowed;
    Global.ForceAllowF12 = forceF12;

    player.UpdateGlobalInput();

    Assert.Equal(gameKeeps ? 1 : 0, player.GlobalInputUpdates);
    Assert.Equal(gameKeeps ? 0 : 1, player.Pings.Count);
  }

  private static Vector3 Ahead(float distance) => new Vector3(0, 0, distance);

  private GameObject Place(Vector3 position, int layer = 0)
  {
    var obj = new GameObject("Part") { layer = layer };
    obj.transform.parent = floor.transform;
    obj.transform.position = position;
    obj.AddComponent<Collider>();
    return obj;
  }

  private PlayerPingTarget Target(Vector3 position) => Place(position, PingTargetLayer).AddComponent<PlayerPingTarget>();

  /// <summary>What the plug-in logs from the game's calls until its marking has ended.</summary>
  private static string Logged(Action game)
  {
    int start = log.Length;
    game();
    string run = "";
    // Marking is logged from elsewhere, so this polls for up to 5000 ms. On timeout it returns
    // whatever was logged, and the assertions then fail on that text.
    SpinWait.SpinUntil(() => (run = log.From(start)).Contains("END ADD PING"), 5000);
    return run;
  }

  private class Log : TextWriter
  {
    private readonly StringBuilder text = new StringBuilder();

    public override Encoding Encoding => Encoding.UTF8;
    public int Length { get { lock (text) return text.Length; } }

    public override void Write(char value) { lock (text) text.Append(value); }
    public string From(int start) { lock (text) return text.ToString(start, text.Length - start); }
  }
}
