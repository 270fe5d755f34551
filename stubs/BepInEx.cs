// Stand-in for BepInEx, the mod loader (IL2CPP build): the plug-in attribute, the base class whose
// Load() the loader calls, and the log sources whose messages the loader's console shows.
using System;
using System.Collections.Generic;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public BepInPlugin(string guid, string name, string version) { }
  }
}

namespace BepInEx.IL2CPP
{
  public abstract class BasePlugin
  {
    public abstract void Load();
  }
}

namespace BepInEx.Logging
{
  public static class Logger
  {
    public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();
  }

  /// <summary>Only a source registered in Logger.Sources reaches the console.</summary>
  public class ManualLogSource
  {
    public readonly string SourceName;

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void LogMessage(object data) => Log("Message", data);
    public void LogDebug(object data) => Log("Debug", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data)
    {
      if (Logger.Sources.Contains(this))
        Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
  }
}
