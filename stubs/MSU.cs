// Stand-in for MSU, a modding library: only its language file loader.
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using RoR2;

namespace MSU {
  public static class LanguageFileLoader {
    // Reads <plugin folder>/<folder>/<language>/*.json, each {"strings": {"TOKEN": "text"}}, into the game's language table.
    public static void AddLanguageFilesFromMod(BaseUnityPlugin plugin, string folderName) {
      foreach (var folder in Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), folderName)))
        foreach (var file in Directory.GetFiles(folder, "*.json"))
          foreach (var s in (JObject)JObject.Parse(File.ReadAllText(file))["strings"])
            Language.SetString(Path.GetFileName(folder), s.Key, (string)s.Value);
    }
  }
}
