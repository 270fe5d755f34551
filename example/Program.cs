// The start: plays the mod loader, which loads the plug-in, and the game, which sets up a floor,
// arrives on it and lets the player press ping. The plug-in's log reaches the console through the
// loader; the rest is printed here.
using System;
using System.IO;
using System.Text;
using System.Threading;
using LevelGeneration;
using Player;
using PingEverything;
using UnityEngine;

var screen = new Screen(Console.Out);
Console.SetOut(screen);

new EntryPoint().Load();
Console.WriteLine("Loader: PingEverything loaded");

var floor = new GameObject("Floor").AddComponent<LG_Floor>();
Place("Crate", new Vector3(0, 0, 6));
Place("Door", new Vector3(0, 0, 25));
Place("Locker", new Vector3(0, 0, 12)).SetActive(false);
Place("Far wall", new Vector3(60, 0, 0));
floor.Setup();
GameStateManager.ChangeState(eGameStateName.ReadyToStopElevatorRide);
screen.WaitFor("END ADD PING");   // the marking runs on its own after a short wait

var player = new LocalPlayerAgent();
InputMapper.Down.Add((InputAction)56);
player.FPSCamera.Forward = new Vector3(0, 0, 1);
player.UpdateGlobalInput();
player.FPSCamera.Forward = new Vector3(1, 0, 0);
player.UpdateGlobalInput();

foreach (var (target, hit) in player.Pings)
  Console.WriteLine($"Game: pinged {hit.name} ({target.GetType().Name})");
Console.WriteLine($"Game: failed-ping indicator popped {GuiManager.CrosshairLayer.AngryPingIndicatorPops} time(s)");

GameObject Place(string name, Vector3 position)
{
  var obj = new GameObject(name);
  obj.transform.parent = floor.transform;
  obj.transform.position = position;
  obj.AddComponent<Collider>();
  return obj;
}

/// <summary>The console, which the game can also wait on for a line the plug-in logs.</summary>
class Screen(TextWriter console) : TextWriter
{
  private readonly StringBuilder shown = new StringBuilder();

  public override Encoding Encoding => console.Encoding;

  public override void Write(char value)
  {
    lock (shown) shown.Append(value);
    console.Write(value);
  }

  public void WaitFor(string text)
  {
    while (!Read().Contains(text))
      Thread.Sleep(10);
  }

  private string Read() { lock (shown) return shown.ToString(); }
}
