// Stand-in for VAPI, the variant library: builds variant defs, keeps the variant packs and the gup relations,
// and turns a spawned master and its body into a variant (items, modifiers, stats, scale, name).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VAPI {
  public interface IVariantBodyModifier : ICloneable {
    IDisposable ModifyBody(CharacterBody body);
    void Validate();
  }
  public interface IVariantMasterModifier : ICloneable {
    IDisposable ModifyMaster(CharacterMaster master);
    void Validate();
  }

  public class CharacterVariantDef : ScriptableObject {
    public string cachedName, nameToken;
    public GameObject bodyPrefab;
    public float spawnRate, sizeMultiplier = 1;
    public bool isUnique;
    public (string item, int count)[] items = [];
    public IVariantBodyModifier[] bodyModifiers = [];
    public IVariantMasterModifier[] masterModifiers = [];
  }

  public static class CharacterVariantDefBuilder {
    static readonly ManualLogSource log = new("VAPI");
    // A def needs a name, a body prefab and a spawn rate above 0, and each of its modifiers must validate.
    public static CharacterVariantDef Build(CharacterVariantDef def) {
      try {
        if (string.IsNullOrEmpty(def.cachedName) || !def.bodyPrefab || !def.bodyPrefab.GetComponent<CharacterBody>() || !(def.spawnRate > 0))
          throw new ArgumentException("a variant needs a name, a body prefab and a spawn rate above 0");
        foreach (var modifier in def.bodyModifiers) modifier.Validate();
        foreach (var modifier in def.masterModifiers) modifier.Validate();
        return def;
      } catch (Exception e) {
        log.LogError($"Can't build variant {def.cachedName}: {e.Message}");
        Object.Destroy(def);
        return null;
      }
    }
  }

  public sealed class VariantStatModifier : IVariantBodyModifier {
    public float healthMultiplier = 1, damageMultiplier = 1, attackSpeedMultiplier = 1, moveSpeedMultiplier = 1, armorMultiplier = 1, armorBonus;
    public IDisposable ModifyBody(CharacterBody body) {
      body.maxHealth *= healthMultiplier;
      body.damage *= damageMultiplier;
      body.attackSpeed *= attackSpeedMultiplier;
      body.moveSpeed *= moveSpeedMultiplier;
      body.armor = body.armor * armorMultiplier + armorBonus;
      return null;
    }
    public void Validate() { }
    public object Clone() => MemberwiseClone();
  }
  public abstract class AIModifier : IVariantMasterModifier {
    protected abstract void Modify(AISkillDriver driver);
    public IDisposable ModifyMaster(CharacterMaster master) {
      foreach (var driver in master.GetComponents<AISkillDriver>()) Modify(driver);
      return null;
    }
    public void Validate() { }
    public object Clone() => MemberwiseClone();
  }
  public sealed class AlwaysSprintAIModifier : AIModifier { protected override void Modify(AISkillDriver driver) => driver.shouldSprint = true; }
  // The AI uses its low-health skill drivers at any health.
  public sealed class UnstableAIModifier : AIModifier { protected override void Modify(AISkillDriver driver) => driver.maxUserHealthFraction = float.PositiveInfinity; }

#pragma warning disable CS9113 // the pack keeps only what the stand-in reads
  public class VariantPack(string identifier, string nameToken, string tooltipToken, string descriptionToken, Sprite icon, BaseUnityPlugin owner,
    ConfigFile tierConfig, ConfigFile variantConfig, bool hidden) {
    public readonly string identifier = identifier, nameToken = nameToken, descriptionToken = descriptionToken;
    public readonly Sprite icon = icon;
    public readonly NamedAssetCollection<CharacterVariantDef> characterVariantDefs = new();
  }
#pragma warning restore CS9113
  public static class VariantPackManager {
    /// <summary>By identifier: a pack added again replaces the earlier one.</summary>
    public static readonly Dictionary<string, VariantPack> variantPacks = new();
    public static void AddVariantPack(VariantPack pack) => variantPacks[pack.identifier] = pack;
  }
  public static class GupVariantHelper {
    public static readonly HashSet<(CharacterVariantDef gup, CharacterVariantDef geep, CharacterVariantDef gip)> relations = new();
    public static void AddGupVariantRelation(CharacterVariantDef gup, CharacterVariantDef geep, CharacterVariantDef gip) => relations.Add((gup, geep, gip));
  }

  public class VariantSpawnInfo {
    public GameObject spawnedInstance;
    public CharacterVariantDef[] preassignedVariantDefs;
  }
  public static class VAPIUtils {
    // A unique variant is applied alone. The body comes back to full health at its new maximum.
    public static void TransformSpawnedInstanceIntoVariant(VariantSpawnInfo info) {
      var master = info.spawnedInstance.GetComponent<CharacterMaster>();
      var body = master.GetBody();
      CharacterVariantDef[] defs = info.preassignedVariantDefs.FirstOrDefault(d => d.isUnique) is { } unique ? [unique] : info.preassignedVariantDefs;
      foreach (var def in defs) {
        foreach (var (item, count) in def.items) master.inventory.GiveItemString(item, count);
        foreach (var modifier in def.masterModifiers) modifier.ModifyMaster(master);
        foreach (var modifier in def.bodyModifiers) modifier.ModifyBody(body);
        body.modelLocator.modelTransform.localScale *= def.sizeMultiplier;
        if (def.nameToken != null) body.baseNameToken = def.nameToken;
      }
      body.healthComponent.health = body.maxHealth;
      Console.WriteLine($"{body.name} becomes {string.Join(" and ", defs.Select(d => d.cachedName))}");
    }
  }
}
