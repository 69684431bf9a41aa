using BepInEx.Bootstrap;
using HG;
using MSU;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.IO;
using System.Collections.Generic;
using VariantDefs;

namespace AlriFen {
  internal sealed partial class Content: IContentPackProvider {
    /// <summary>
    /// The same string becomes the content pack's identifier when static content loads.
    /// </summary>
    public string identifier { get => Main.PluginGUID; }
    public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
      contentPack.identifier = identifier;
      contentPack.entityStateTypes.Add(new [] { typeof(Flamethrower) });
      args.ReportProgress(1);
      yield break;
    }

    public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
      peers = args.peerLoadInfos;
      ContentPack.Copy(contentPack, args.output);
      args.ReportProgress(1);
      yield break;
    }

    private static UnityEngine.Sprite LoadIcon(string fileName) {
      // The 2x2 size is only a starting size, because LoadImage resizes the texture to the image
      // it decodes.
      var tex = new UnityEngine.Texture2D(2, 2);
      tex.LoadImage(File.ReadAllBytes(Path.Combine(Main.PluginDirectory, fileName)));
      // The rect covers the whole decoded image, and the pivot sits at its centre.
      return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(0.5F, 0.5F));
    }

    readonly ContentPack contentPack = new();
    /// <summary>
    /// Keyed by variant name, so a later def with the same name replaces the earlier one.
    /// </summary>
    internal static readonly Dictionary<string, VAPI.CharacterVariantDef> defsByName = new();
    ReadOnlyArray<ContentPackLoadInfo> peers;
    public Content() { }

    /// <summary>
    /// The body prefab of that name from the peers' content packs, or null when no loaded pack has it.
    /// </summary>
    UnityEngine.GameObject FindBody(string name) {
      foreach (var peer in peers)
        foreach (var body in peer.contentPack.bodyPrefabs) if (body.name == name) return body;
      return null;
    }

    public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) {
      List<VAPI.CharacterVariantDef> created = new();
      // When that plugin is loaded, its own TarredGip def is reused so that gup relations naming
      // Ixladex_TarredGip still resolve.
      var hifu = Chainloader.PluginInfos.ContainsKey("com.Nebby.NW");
      if (hifu) {
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene.
        foreach (var def in UnityEngine.Resources.FindObjectsOfTypeAll<VAPI.CharacterVariantDef>())
          if (def.cachedName == "TarredGip") defsByName["Ixladex_TarredGip"] = def;
      }
      foreach (var spec in VariantData.all) {
        if (hifu && spec.name == "Ixladex_TarredGip") continue;  // the other mod already adds this one itself
        // maybe the prefab doesn't exist, VAPI is no help here
        var body = FindBody(spec.body);
        // A spec whose body is not loaded is skipped without an error and counts toward the
        // difference logged below.
        if (!body) continue;

        try {
          // A null result is turned into an exception, so the catch logs and skips a single spec
          // without stopping the others.
          var def = VariantDefs.Build(spec, body) ?? throw new Exception("VAPI couldn't build it, see its error above");
          created.Add(def);
          defsByName[spec.name] = def;
        } catch (Exception e) { Log.Error($"Skipping {spec.name}: {e}"); }
      }
      // the base -> gup relations have to happen after all the defs exist
      foreach (var spec in VariantData.all) if (spec.splitsInto is not null &&
        defsByName.TryGetValue(spec.name, out var gup) && defsByName.TryGetValue(spec.splitsInto, out var baseDef))
        VAPI.GupVariantHelper.AddGupVariantRelation(gup, baseDef, baseDef);

      Log.Info($"Added {created.Count} of {VariantData.all.Length} variants, the rest target enemies that aren't loaded");
      // No pack is registered when nothing was built.
      if (created.Count > 0) {
        var pack = new VAPI.VariantPack("Ixladex.AlriFen.IXLADEX_PACK", "IXLADEX_PACK_NAME", "IXLADEX_PACK_NAME", "IXLADEX_PACK_DESC", LoadIcon("icon.png"), Main.Instance, null, Main.Instance.Config, false);
        // Only defs built here are added, so a reused TarredGip def stays out of this pack.
        pack.characterVariantDefs.Add(created.ToArray());
        VAPI.VariantPackManager.AddVariantPack(pack);
      }
      args.ReportProgress(1);
      yield break;
    }
  }
}
