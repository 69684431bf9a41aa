using System;
using System.Collections.Generic;
using AlriFen;
using RoR2;
using UnityEngine;
using VariantDefs;

namespace VariantDefs {
  /// <summary>
  /// One catalogue entry: its unique name, the body it targets, its name token and spawn rate, and what
  /// the variant changes.
  /// </summary>
  internal sealed class Variant(string name, string body, string token, float spawnRate) {
    internal readonly string name = name, body = body, token = token;
    internal readonly float spawnRate = spawnRate;
    internal Stats stats;
    internal Color? ramp;
    internal Attack attack;
    internal float scale = 1;
    internal VariantItems inventory;
    internal bool alwaysSprint, unique, unstable;
    internal string splitsInto;
  }

  /// <summary>
  /// Multipliers of health, damage, attack speed, move speed and armour, then a flat armour bonus.
  /// </summary>
  internal sealed class Stats(float health, float damage, float attackSpeed, float moveSpeed, float armor, float armorBonus) {
    internal readonly float health = health, damage = damage, attackSpeed = attackSpeed, moveSpeed = moveSpeed, armor = armor,
      armorBonus = armorBonus;
  }

  /// <summary>
  /// The items a variant's master gets, by item name and count.
  /// </summary>
  internal sealed class VariantItems(params (string item, int count)[] items) {
    internal readonly (string item, int count)[] items = items;
  }

  /// <summary>
  /// Sits on a variant's model; Apply puts the ramp for its colour on the model's renderers' materials.
  /// </summary>
  internal sealed class ColorRamp: MonoBehaviour {
    internal Color ramp;
    internal void Apply(CharacterModel model) {
      foreach (var renderer in model.GetComponentsInChildren<Renderer>())
        if (renderer.sharedMaterial) renderer.material.SetTexture("_EliteRamp", FlameTintModifier.Ramp(ramp));
    }
  }

  internal static class FlameTintModifier {
    static readonly Dictionary<Color, Texture2D> ramps = new();
    /// <summary>
    /// A ramp from black up to the tint, made once per tint.
    /// </summary>
    internal static Texture2D Ramp(Color tint) {
      if (ramps.TryGetValue(tint, out var ramp)) return ramp;
      ramp = new Texture2D(16, 1);
      for (int x = 0; x < 16; x++) ramp.SetPixel(x, 0, new Color(tint.r * x / 15, tint.g * x / 15, tint.b * x / 15, tint.a));
      ramp.Apply();
      return ramps[tint] = ramp;
    }
  }

  /// <summary>
  /// Gives the variant's model a ColorRamp with the variant's colour.
  /// </summary>
  internal sealed class RampModifier(Color ramp): VAPI.IVariantBodyModifier {
    public IDisposable ModifyBody(CharacterBody body) {
      body.modelLocator.modelTransform.gameObject.AddComponent<ColorRamp>().ramp = ramp;
      return null;
    }
    public void Validate() { }
    public object Clone() => new RampModifier(ramp);
  }
}

namespace AlriFen {
  internal static class VariantDefs {
    /// <summary>
    /// Turns a catalogue entry into a VAPI def for that body prefab. VAPI's builder logs the error and
    /// returns null when it can't build the def.
    /// </summary>
    internal static VAPI.CharacterVariantDef Build(Variant spec, GameObject body) {
      List<VAPI.IVariantBodyModifier> bodyModifiers = new();
      List<VAPI.IVariantMasterModifier> masterModifiers = new();
      if (spec.stats is { } stats) bodyModifiers.Add(new VAPI.VariantStatModifier {
        healthMultiplier = stats.health, damageMultiplier = stats.damage, attackSpeedMultiplier = stats.attackSpeed,
        moveSpeedMultiplier = stats.moveSpeed, armorMultiplier = stats.armor, armorBonus = stats.armorBonus
      });
      if (spec.ramp is { } ramp) bodyModifiers.Add(new RampModifier(ramp));
      if (spec.attack is not null) {
        bodyModifiers.Add(new AttackBodyModifier { attack = spec.attack });
        masterModifiers.Add(new AttackAIModifier { attack = spec.attack });
      }
      if (spec.alwaysSprint) masterModifiers.Add(new VAPI.AlwaysSprintAIModifier());
      if (spec.unstable) masterModifiers.Add(new VAPI.UnstableAIModifier());
      return VAPI.CharacterVariantDefBuilder.Build(new VAPI.CharacterVariantDef {
        name = spec.name, cachedName = spec.name, bodyPrefab = body, spawnRate = spec.spawnRate, isUnique = spec.unique,
        nameToken = spec.token, sizeMultiplier = spec.scale, items = spec.inventory?.items ?? [],
        bodyModifiers = bodyModifiers.ToArray(), masterModifiers = masterModifiers.ToArray()
      });
    }
  }
}
