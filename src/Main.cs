/*
 * Plugin entry point: Awake stores the instance and plugin folder, starts logging, loads the
 * languages folder and sets up attacks, then hands a new Content provider to the content manager.
 */
using BepInEx;
using BepInEx.Bootstrap;
using MSU;
using RoR2.ContentManagement;
using VariantDefs;

namespace AlriFen {
  [BepInDependency("com.Nebby.VAPI", BepInDependency.DependencyFlags.HardDependency)]
  [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
  public class Main: BaseUnityPlugin {
    public const string PluginGUID = "Ixladex.AlriFen";
    public const string PluginAuthor = "Ixladex";
    public const string PluginName = "AlriFen";
    public const string PluginVersion = "1.0.1";

    internal static Main Instance { get; private set; }
    public static string PluginDirectory { get; private set; }

    public void Awake() {
      // Set before Content exists, since Content reads Instance and PluginDirectory when it builds
      // the variant pack and loads its icon.
      Instance = this;
      Log.Init(Logger);
      PluginDirectory = System.IO.Path.GetDirectoryName(Info.Location);
      LanguageFileLoader.AddLanguageFilesFromMod(this, "languages");
      Attacks.Init();
      ContentManager.collectContentPackProviders += add => add(new Content());
    }
  }
}
