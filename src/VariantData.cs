/*
 * Holds the fixed list of enemy variant specs, built once by the static constructor from shared
 * stat, item and impact tables plus helpers that stamp out families of variants. Content walks the
 * list and builds a definition for each spec whose body prefab is loaded, storing it under the
 * spec's name. Afterwards it links each spec that has splitsInto to the def that value names. The
 * name is the lookup key, so a second spec with the same name would overwrite the first in that
 * lookup.
 */
using System.Linq;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using VariantDefs;

namespace AlriFen {
  internal static class VariantData {
    static readonly Keyframe[] LowHealthUse;
    /// <summary>
    /// Item loadouts for the HifuSet entries, given as pairs of an item name and a count; for
    /// example, Colossal gets three ArmorPlate and two Knurl.
    /// </summary>
    static readonly VariantItems ColossalItems, CorruptedItems, CrazedItems, HavocItems, JuggernautItems,
      NeverdieItems, NocturneItems, PredatoryItems, PrimalItems;
    static readonly Stats ColossalStats;
    /// <summary>
    /// One DiveImpact state name for each Swift namespace, the base one and the ER one, so the same
    /// list fits both SwiftBody and ER_SwiftBody variants.
    /// </summary>
    static readonly string[] SwiftImpacts;
    /// <summary>
    /// Twenty-five specs in all: two laser nodes, six swifts, nine from HifuSet and eight listed by
    /// hand. Content reports how many were built against this length.
    /// </summary>
    internal static readonly Variant[] all;

    /// <summary>
    /// Order matters here: every table is assigned before all is built, because the helpers read
    /// SwiftImpacts, ColossalStats and the item fields. Building all first would read them before
    /// they are set.
    /// </summary>
    static VariantData() {
      SwiftImpacts = new[] { "EntityStates.Swift.DiveImpact", "ER.States.Swift.DiveImpact" };
      ColossalStats = new(3, 1.25f, 0.8f, 0.6f, 1, 30);
      ColossalItems = new(("ArmorPlate", 3), ("Knurl", 2));
      CorruptedItems = new(("Hoof", 3));
      CrazedItems = new(("Syringe", 4), ("Hoof", 2));
      HavocItems = new(("Behemoth", 1));
      JuggernautItems = new(("ArmorPlate", 5));
      NeverdieItems = new(("ExtraLife", 1));
      NocturneItems = new(("Phasing", 1), ("Hoof", 2));
      PredatoryItems = new(("CritGlasses", 5), ("Seed", 2));
      PrimalItems = new(("Behemoth", 1), ("Syringe", 2));
      // Each name is the prefix plus the body, so the two calls give
      // Ixladex_LaserNodeVoidBarnacleBody and Ixladex_LaserNodeVoidBarnacleNoCastBody, two
      // distinct keys sharing one token.
      all = new[] { LaserNode("VoidBarnacleBody"), LaserNode("VoidBarnacleNoCastBody") }
        .Concat(Swifts("Ixladex_Kjaro", "IXLADEX_VARIANT_KJARO", Band.Kjaro, new Color(0.9f, 0.45f, 0.2f)))
        .Concat(Swifts("Ixladex_Runald", "IXLADEX_VARIANT_RUNALD", Band.Runald, new Color(0.45f, 0.75f, 0.95f)))
        .Concat(Swifts("Ixladex_Singularity", "IXLADEX_VARIANT_SINGULARITY", Band.Singularity, new Color(0.45f, 0.3f, 0.8f)))
        .Concat(HifuSet("Beetle", "BeetleBody"))
        .Concat(new Variant[] {
          new("Ixladex_TarredGip", "GipBody", "IXLADEX_VARIANT_TARRED", 4) {
            // Ixladex_TarredGeep names this entry in splitsInto, and Content links the two only
            // after both defs exist. When the other plugin that provides TarredGip is loaded,
            // Content skips this spec and stores that plugin's def under this name instead.
            ramp = new Color(0.25f, 0.2f, 0.15f), attack = new() { tarOnHit = true }
          },
          new("Ixladex_TarredGeep", "GeepBody", "IXLADEX_VARIANT_TARRED", 4) {
            ramp = new Color(0.25f, 0.2f, 0.15f), attack = new() { tarOnHit = true }, splitsInto = "Ixladex_TarredGip"
          },
          new("Ixladex_Scorcher", "VoidBarnacleBody", "IXLADEX_VARIANT_SCORCHER", 3) {
            ramp = new Color(0.95f, 0.5f, 0.15f),
            attack = new() {
              stateSwaps = new[] { ("EntityStates.VoidBarnacle.Weapon.ChargeFire", typeof(Flamethrower)) },
              childAliases = new[] { ("Mouth", "MuzzleMouth") }
            }
          },
          new("Ixladex_Mortar", "VoidBarnacleBody", "IXLADEX_VARIANT_MORTAR", 3) {
            attack = new() {
              projectileSwap = "RoR2/Base/Beetle/BeetleQueenSpit.prefab", projectileLift = 2, lob = true, shots = 3, spread = 5,
              impactProjectile = "RoR2/Base/Beetle/BeetleQueenAcid.prefab", impactInterval = 1
            }
          },
          new("Ixladex_Gunner", "MinorConstructBody", "IXLADEX_VARIANT_GUNNER", 3) {
            ramp = new Color(0.3f, 0.9f, 0.5f),
            attack = new() {
              extraProjectile = "RoR2/Base/Lemurian/Fireball.prefab", extraShots = 3, extraInterval = 2, extraDamage = 0.5f, extraSpread = 5,
              extraTint = new Color(0.3f, 0.9f, 0.5f), projectileSpeed = 80,
              dots = new[] { new Dot(DotController.DotIndex.Burn, 3), new Dot(DotController.DotIndex.Bleed, 3, 1) }
            }
          },
          new("Ixladex_Overseer", "MajorConstructBody", "IXLADEX_VARIANT_OVERSEER", 1) {
            attack = new() { beamScale = 2, summonVariant = "Ixladex_Gunner", guardMaster = "MinorConstructMaster", guards = 2 }
          },
          new("Ixladex_Stalker", "Assassin2Body", "IXLADEX_VARIANT_STALKER", 3) {
            attack = new() { attackWhileCloaked = true, disabledSlots = new[] { SkillSlot.Secondary }, range = 40 }
          },
          new("Ixladex_Leech", "VoidInfestorBody", "IXLADEX_VARIANT_LEECH", 3) {
            ramp = new Color(0.5f, 0.2f, 0.6f),
            attack = new() {
              dotWhileAttached = true, dots = new[] { new Dot(DotController.DotIndex.Blight, 2) }, blindRadius = 15, fogRadius = 15,
              deathBlastDamage = 2, deathBlastRadius = 10
            }
          }
        }).ToArray();
    }

    /// <summary>
    /// Swaps the barnacle's ChargeFire state for the Golem ChargeLaser, pairs the MuzzleLaser child
    /// with MuzzleMouth and aims from MuzzleMouth. It is used for both the casting and the no-cast
    /// barnacle bodies.
    /// </summary>
    static Variant LaserNode(string body) => new("Ixladex_LaserNode" + body, body, "IXLADEX_VARIANT_LASERNODE", 4) {
      stats = new(1, 1, 1, 1, 1, 0), ramp = new Color(0.8f, 0.35f, 0.3f),
      attack = new() {
        stateSwaps = new[] { ("EntityStates.VoidBarnacle.Weapon.ChargeFire", typeof(EntityStates.GolemMonster.ChargeLaser)) },
        childAliases = new[] { ("MuzzleLaser", "MuzzleMouth") },
        aimFrom = "MuzzleMouth"
      }
    };

    /// <summary>
    /// Name plus body, e.g. Ixladex_X with ER_SwiftBody gives Ixladex_XER_SwiftBody.
    /// </summary>
    static Variant Swift(string name, string body, string token, Band band, Color ramp) => new(name + body, body, token, 4) {
      stats = new(1, 1, 1, 1, 1, 0), ramp = ramp, attack = new() { impactStates = SwiftImpacts, band = band }
    };
    /// <summary>
    /// Yields two specs per call, one for each body; for example, Ixladex_Kjaro gives
    /// Ixladex_KjaroSwiftBody and Ixladex_KjaroER_SwiftBody. The three calls above make six, and
    /// Content skips any body that no loaded pack has.
    /// </summary>
    static IEnumerable<Variant> Swifts(string name, string token, Band band, Color ramp) =>
      new[] { "SwiftBody", "ER_SwiftBody" }.Select(body => Swift(name, body, token, band, ramp));

    /// <summary>
    /// Produces nine variants for one body, each named "Ixladex_" plus its kind plus the enemy.
    /// </summary>
    static Variant[] HifuSet(string enemy, string body) => new Variant[] {
      new("Ixladex_Colossal" + enemy, body, "IXLADEX_VARIANT_COLOSSAL", 4) {
        // Called once with Beetle, which gives names such as Ixladex_ColossalBeetle. Colossal is
        // the only entry that uses the shared ColossalStats, Neverdie the only one marked unique
        // and Primal the only one marked unstable.
        stats = ColossalStats, scale = 2.5f, inventory = ColossalItems, ramp = new Color(0.7f, 0.65f, 0.55f)
      },
      new("Ixladex_Corrupted" + enemy, body, "IXLADEX_VARIANT_CORRUPTED", 1) {
        alwaysSprint = true, stats = new(1.25f, 1, 0.75f, 1, 1, 10), scale = 1.25f, inventory = CorruptedItems,
        ramp = new Color(0.46f, 0.34f, 0.85f)
      },
      new("Ixladex_Crazed" + enemy, body, "IXLADEX_VARIANT_CRAZED", 5) {
        stats = new(1, 1, 1.5f, 0.75f, 1, 10), inventory = CrazedItems, ramp = new Color(0.85f, 0.6f, 0.31f)
      },
      new("Ixladex_Havoc" + enemy, body, "IXLADEX_VARIANT_HAVOC", 2.5f) {
        stats = new(0.75f, 1.25f, 1.25f, 0.75f, 1, 0), scale = 1.25f, inventory = HavocItems, ramp = new Color(0.75f, 0.47f, 0.85f)
      },
      new("Ixladex_Juggernaut" + enemy, body, "IXLADEX_VARIANT_JUGGERNAUT", 2.5f) {
        stats = new(1.25f, 1, 1, 0.2f, 1, 20), scale = 1.5f, inventory = JuggernautItems, ramp = new Color(0.33f, 0.85f, 0.69f)
      },
      new("Ixladex_Neverdie" + enemy, body, "IXLADEX_VARIANT_NEVERDIE", 1) {
        unique = true, stats = new(0.4f, 1, 1, 1, 1, 20), scale = 1.25f, inventory = NeverdieItems, ramp = new Color(0.53f, 0.34f, 0.85f)
      },
      new("Ixladex_Nocturne" + enemy, body, "IXLADEX_VARIANT_NOCTURNE", 3) {
        stats = new(1, 1, 1, 0.75f, 1, 0), scale = 0.6f, inventory = NocturneItems, ramp = new Color(0.85f, 0.25f, 0.22f)
      },
      new("Ixladex_Predatory" + enemy, body, "IXLADEX_VARIANT_PREDATORY", 6) {
        stats = new(0.75f, 1, 1, 1, 1, 0), scale = 0.6f, inventory = PredatoryItems, ramp = new Color(0.85f, 0.5f, 0.6f)
      },
      new("Ixladex_Primal" + enemy, body, "IXLADEX_VARIANT_PRIMAL", 3.5f) {
        unstable = true, stats = new(0.75f, 1.25f, 1.25f, 0.5f, 1, 0), scale = 1.5f, inventory = PrimalItems,
        ramp = new Color(0.85f, 0.65f, 0.64f)
      }
    };
  }
}
