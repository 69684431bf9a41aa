// Stand-in for BepInEx, the plugin loader: the plugin base class, its attributes, the loaded plugin list
// and a logger writing to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  public class BaseUnityPlugin : MonoBehaviour {
    ManualLogSource logger;
    protected ManualLogSource Logger => logger ??= new(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    public PluginInfo Info => new() { Location = GetType().Assembly.Location };
    public ConfigFile Config { get; } = new();
  }
  public class PluginInfo { public string Location; }
#pragma warning disable CS9113 // the loader itself is not stood in for, so only the name is read
  public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string Name { get; } = Name; }
  public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute {
    public enum DependencyFlags { HardDependency = 1 }
  }
#pragma warning restore CS9113
}

namespace BepInEx.Bootstrap {
  /// <summary>
  /// Nothing fills this here, unlike BepInEx, which lists every loaded plugin by GUID.
  /// </summary>
  public static class Chainloader { public static readonly Dictionary<string, PluginInfo> PluginInfos = new(); }
}

namespace BepInEx.Configuration {
  /// <summary>
  /// Empty here; BepInEx's ConfigFile binds and saves settings in a file.
  /// </summary>
  public class ConfigFile { }
}

namespace BepInEx.Logging {
  public class ManualLogSource(string sourceName) {
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");
    public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName,10}] {data}");
  }
}
