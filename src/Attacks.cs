/*
 * Installs the game hooks that carry out each Attack and holds the helpers they call. Most hooks
 * first look for an AttackTweaks on the owner, attacker, victim or state machine, and leave the
 * game's behavior unchanged when there is none. Init must run before any of this takes effect, and
 * each call registers every hook again. Assets, scaled beams and tinted ghosts are cached in
 * static dictionaries, and cloned prefabs live under one inactive holder that persists across
 * scenes.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using HG;
using MSU;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using VariantDefs;
using VAPI;
using static RoR2BepInExPack.GameAssetPathsBetter;
using static RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_ElementalRings;
using static RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_ElementalRingVoid;
using static RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_VoidCamp;
using Object = UnityEngine.Object;
using RoR2.CharacterAI;
using System;
using EntityStates.Assassin2;

namespace AlriFen;

static class Attacks {

    static Transform prefabHolder;
    /// <summary>
    /// Keyed by source prefab plus scale or tint, so each combination is cloned once and reused.
    /// </summary>
    static readonly Dictionary<(GameObject, float), GameObject> scaledBeams = [];
    static readonly Dictionary<(GameObject, Color), GameObject> tintedGhosts = [];

    /// <summary>
    /// Loads an addressable prefab synchronously and caches it by key. A failed load is stored as
    /// null too, so the error is logged once per key and later calls return null without retrying.
    /// </summary>
    internal static GameObject Load(string key)
    {
        if (loaded.TryGetValue(key, out GameObject instance)) return instance;
        instance = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        if (!instance) Log.Error("Couldn't load asset " + key);
        return loaded[key] = instance;
    }
    static readonly Dictionary<string, GameObject> loaded = [];

    internal static void Init()
    {
        // Only when the normal lookup returns -1 and the model's body has AttackTweaks, the first
        // alias whose first name equals the requested child is looked up in its place; that result
        // is returned even if it is also -1.
        On.ChildLocator.FindChildIndex_string += static (orig, self, childName) => {
            int childIndex = orig(self, childName);
            if (childIndex == -1
            && self.TryGetComponent(out CharacterModel model) && model.body
            && model.body.TryGetComponent(out AttackTweaks tweaks)) {
                foreach (var (fromName, toName) in tweaks.attack.childAliases)
                    if (fromName == childName) return orig(self, toName);
            }
            return childIndex;
        };

        // Trigger band bursts on impact states and swap configured states
        On.RoR2.EntityStateMachine.SetState += static (orig, self, newState) => {
            // The band burst check uses the incoming state's own type name, before any swap, and
            // runs only on the server, while the swap runs on every peer. The replacement state is
            // created from the catalog before orig receives it.
            if (newState != null && self.TryGetComponent<AttackTweaks>(out var tweaks)) {
                string newStateType = newState.GetType().FullName;
                if (NetworkServer.active && tweaks.attack.band != 0 &&
                    tweaks.attack.impactStates.Contains(newStateType) && self.TryGetComponent<CharacterBody>(out var body))
                    BandBurst(body, tweaks.attack.band);
                foreach (var (fromState, toState) in tweaks.attack.stateSwaps)
                    if (newStateType == fromState) {
                        newState = EntityStateCatalog.InstantiateState(toState);
                        break;
                    }
            }
            orig(self, newState);
        };

        // Explode into specified projectile instead of the usual child projectiles
        On.RoR2.Projectile.ProjectileExplosion.DetonateServer += static (orig, self) => {
            // fireChildren is cleared before orig, so the explosion still detonates but the impact
            // projectile replaces its usual children, spawned at the same point with the same
            // damage and crit.
            var impactProjectile = ImpactProjectile(self.projectileController);
            if (impactProjectile == null) {
                orig(self);
                return;
            }
            self.fireChildren = false;
            orig(self);
            SpawnImpactProjectile(impactProjectile, self.projectileController.owner, self.transform.position, self.projectileDamage);
        };

        // Spawn the specified projectile when a single-target projectile hits
        On.RoR2.Projectile.ProjectileSingleTargetImpact.OnProjectileImpact += static (orig, self, impactInfo) => {
            // alive is read before orig so the impact projectile fires only on the hit that ends
            // this projectile. ImpactProjectile comes last because calling it spends the owner's
            // cooldown.
            bool alive = self.alive;
            orig(self, impactInfo);
            string impactProjectile = NetworkServer.active && alive && !self.alive
                ? ImpactProjectile(self.projectileController) : null;
            if (impactProjectile != null) SpawnImpactProjectile(impactProjectile, self.projectileController.owner, impactInfo.estimatedPointOfImpact, self.projectileDamage);
        };

        // Projectile-specific appearance
        On.RoR2.Projectile.ProjectileController.Start += static (orig, self) => {
            // Matching by name prefix also catches instantiated copies, which Unity names with a
            // Clone suffix. The ghost is loaded synchronously and its reference replaced by a
            // cached tinted copy before orig runs.
            if (self.owner && self.owner.TryGetComponent<AttackTweaks>(out var tweaks)
            && tweaks.attack.extraTint.HasValue && self.name.StartsWith(Load(tweaks.attack.extraProjectile).name))
            {
                self.ghostAssetOrDirectReference.LoadAsync();
                var ghost = self.ghostAssetOrDirectReference.WaitForCompletion();
                if (ghost) self.ghostAssetOrDirectReference.directRef = TintedGhost(ghost, tweaks.attack.extraTint.Value);
            }
            orig(self);
        };

        // Allow enemies to spawn with their variant applied
        MasterSummon.onServerMasterSummonGlobal += static report => GiveSummonVariant(report.masterSummon.summonerBodyObject, report.summonMasterInstance.gameObject);
        SpawnCard.onSpawnedServerGlobal += static result => {
            if (result.success && result.spawnRequest != null) GiveSummonVariant(result.spawnRequest.summonerBodyObject, result.spawnedInstance);
        };

        // Projectile-specific aim modifiers
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += static (orig, self, info) => {
            // Prefab swap, speed override (only for projectiles without gravity), lift and lob all
            // change info before the loop. Each copy takes its spread from the saved rotation, so
            // deviations don't add up; with spread 0 every copy flies in the same direction.
            Attack attack = info.owner && info.owner.TryGetComponent<AttackTweaks>(out var tweaks) ? tweaks.attack : null;
            if (attack == null) {
                orig(self, info);
                return;
            }
            if (attack.projectileSwap != null) info.projectilePrefab = Load(attack.projectileSwap);
            if (attack.projectileSpeed > 0 && !UsesGravity(info.projectilePrefab))
                info.speedOverride = attack.projectileSpeed;
            info.position += Vector3.up * attack.projectileLift;
            if (attack.lob) Lob(ref info);
            var rotation = info.rotation;
            for (int i = 0; i < attack.shots; i++) {
                if (attack.spread > 0) info.rotation = Util.QuaternionSafeLookRotation(
                    Util.ApplySpread(rotation * Vector3.forward, 0, attack.spread, 1, 1, 0, 0));
                orig(self, info);
            }
        };

        // General on-hit effects
        On.RoR2.HealthComponent.TakeDamage += static (orig, self, damageInfo) => {
            // Effects run after orig, so a victim killed by this hit gets none. On-hit dots are
            // skipped under dotWhileAttached, because FixedUpdate applies those to the ridden host
            // instead.
            orig(self, damageInfo);
            if (damageInfo.attacker && damageInfo.attacker.TryGetComponent<AttackTweaks>(out var tweaks)) {
                if (!tweaks.attack.dotWhileAttached && self.alive)
                    foreach (var dot in tweaks.attack.dots)
                        ApplyDot(self.gameObject, damageInfo.attacker, dot);
                if (tweaks.attack.tarOnHit && self.alive && self.body) self.body.AddTimedBuff(RoR2Content.Buffs.ClayGoo, 5);
            }
        };

        // On-death effects
        GlobalEventManager.onCharacterDeathGlobal += static report => {
            // Damage is flat across the radius with no falloff or proc: a victim with damage 20
            // and deathBlastDamage 3 deals 60 to each target hit.
            var victim = report.victimBody;
            if (!victim || !victim.TryGetComponent<AttackTweaks>(out var tweaks)
            || tweaks.attack.deathBlastRadius <= 0) return;
            new BlastAttack {
                attacker = victim.gameObject,
                inflictor = victim.gameObject,
                teamIndex = report.victimTeamIndex,
                position = victim.corePosition,
                radius = tweaks.attack.deathBlastRadius,
                baseDamage = victim.damage * tweaks.attack.deathBlastDamage,
                procCoefficient = 0,
                falloffModel = BlastAttack.FalloffModel.None
            }.Fire();
            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick"),
                new EffectData { origin = victim.corePosition, scale = tweaks.attack.deathBlastRadius }, true);
        };

        // On-cloak effects
        On.EntityStates.Assassin2.Hide.FixedUpdate += static (orig, self) => {
            // The timer lives on AttackTweaks and isn't reset between hides, so one shot comes at
            // most once per second of cloaked Hide ticks, the first on the first qualifying tick.
            orig(self);
            if (!self.isAuthority || !self.outer.TryGetComponent<AttackTweaks>(out var tweaks)
            || !tweaks.attack.attackWhileCloaked || !self.characterBody.hasCloakBuff) return;
            tweaks.cloakShotTimer -= Time.fixedDeltaTime;
            if (tweaks.cloakShotTimer > 0) return;
            tweaks.cloakShotTimer = 1;
            ThrowCloakedShuriken(self.characterBody);
        };

        // Apply ColorRamp to non-elite models that have it
        On.RoR2.CharacterModel.UpdateMaterials += static (orig, self) => {
            // Runs after the game's own material update, on models without a body or with a
            // non-elite body.
            orig(self);
            if (self.TryGetComponent<ColorRamp>(out var ramp)
            && (!self.body || !self.body.isElite)) ramp.Apply(self);
        };

        // Apply beam scale
        On.EntityStates.MajorConstruct.Weapon.FireLaser.OnEnter += static (orig, self) => {
            // Swaps in a cached scaled clone before orig uses the laser prefab.
            if (self.outer.TryGetComponent<AttackTweaks>(out var tweaks)
            && tweaks.attack.beamScale != 1 && self.laserPrefab) self.laserPrefab = ScaledBeam(self.laserPrefab, tweaks.attack.beamScale);
            orig(self);
        };
        On.EntityStates.MajorConstruct.Weapon.FireLaser.ModifyBullet += static (orig, self, bullet) => {
            orig(self, bullet);
            if (self.outer.TryGetComponent<AttackTweaks>(out var tweaks) && tweaks.attack.beamScale != 1) {
                // Radius is raised to at least 1 before scaling, so radius 0.5 with beamScale 2
                // gives 2, not 1.
                bullet.radius = Mathf.Max(bullet.radius, 1) * tweaks.attack.beamScale;
                bullet.smartCollision = true;
            }
        };
    }

    /// <summary>
    /// With maxStacks of 1, a victim already carrying the dot's buff is skipped rather than stacked
    /// or refreshed. A dot without an associated buff is always inflicted, with multiplier 1 and
    /// its stack cap passed on.
    /// </summary>
    internal static void ApplyDot(GameObject victim, GameObject attacker, Dot dot)
    {
        var buff = DotController.GetDotDef(dot.index)?.associatedBuff;
        if (dot.maxStacks == 1 && buff && victim.TryGetComponent<CharacterBody>(out var body)
        && body.HasBuff(buff)) return;
        DotController.InflictDot(victim, attacker, null, dot.index, dot.duration, 1, dot.maxStacks);
    }
    /// <summary>
    /// The master's BaseAI current enemy body, or null when there is no master, no AI or no enemy
    /// body.
    /// </summary>
    static CharacterBody Enemy(CharacterBody body) => body && body.master && body.master.GetComponent<BaseAI>() is var ai && ai ? ai.currentEnemy.characterBody : null;

    /// <summary>
    /// Fires at the AI's target from a point body.radius + 1.5 above the core. Several shots sit
    /// evenly on a ring of radius 2, so 4 shots start at 0, 90, 180 and 270 degrees, and a single
    /// shot has no offset. Each aims from its own position and rolls crit on its own.
    /// </summary>
    internal static void FireExtra(CharacterBody body, Attack attack)
    {
        var target = Enemy(body);
        if (!target) return;
        var projectile = Load(attack.extraProjectile);
        for (int i = 0; i < attack.extraShots; i++) {
            var offset = attack.extraShots > 1 ? Quaternion.Euler(0, 360f / attack.extraShots * i, 0) * Vector3.forward * 2 : Vector3.zero;
            var pos = body.corePosition + Vector3.up * (body.radius + 1.5f) + offset;
            var direction = Util.ApplySpread((target.corePosition - pos).normalized, 0, attack.extraSpread, 1, 1, 0, 0);
            ProjectileManager.instance.FireProjectile(projectile, pos, Util.QuaternionSafeLookRotation(direction), body.gameObject,
                body.damage * attack.extraDamage, 0, Util.CheckRoll(body.crit, body.master));
        }
    }

    /// <summary>
    /// Bodies of another team, excluding TeamIndex.None, strictly inside the radius by squared
    /// distance. ToArray takes a snapshot, so callers that buff or damage them don't enumerate the
    /// live instance list.
    /// </summary>
    static IEnumerable<CharacterBody> NonAlliesNear(CharacterBody body, float radius)
    {
        var team = body.teamComponent.teamIndex;
        return CharacterBody.readOnlyInstancesList.Where(other => other && other.teamComponent.teamIndex != team && other.teamComponent.teamIndex != TeamIndex.None
         && (other.corePosition - body.corePosition).sqrMagnitude < radius * radius).ToArray();
    }

    /// <summary>
    /// Called every 0.5 seconds, so the 10 second blind keeps refreshing while targets stay in
    /// range.
    /// </summary>
    internal static void Blind(CharacterBody body, float radius)
    {
        foreach (var other in NonAlliesNear(body, radius)) other.AddTimedBuff(DLC1Content.Buffs.Blinded, 10);
    }

    /// <summary>
    /// A Unity sphere primitive has diameter 1, so the scale is twice the radius: radius 15 gives
    /// scale 30. The collider is removed so the dome is only visual, and it follows the body as a
    /// child.
    /// </summary>
    internal static void AddDome(CharacterBody body, float radius)
    {
        var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(sphere.GetComponent<Collider>());
        sphere.transform.SetParent(body.transform, false);
        sphere.transform.localScale = Vector3.one * radius * 2;
        sphere.GetComponent<Renderer>().sharedMaterials = [
            Addressables.LoadAssetAsync<Material>(RoR2_DLC1_VoidCamp.matVoidCampSphereSubtle_mat).WaitForCompletion(),
            Addressables.LoadAssetAsync<Material>(RoR2_DLC1_VoidCamp.matVoidCampSphereBackface_mat).WaitForCompletion(),
        ];
    }

    /// <summary>
    /// Each target gets a mild fog buff lasting half a second past the interval, plus damage from
    /// its full combined health that bypasses armor and block.
    /// </summary>
    internal static void Fog(CharacterBody body, float radius, float interval)
    {
        foreach (var other in NonAlliesNear(body, radius)) {
            other.AddTimedBuff(RoR2Content.Buffs.VoidFogMild, interval + 0.5f);
            other.healthComponent.TakeDamage(new DamageInfo {
                damage = other.healthComponent.fullCombinedHealth * 0.025f * interval,
                position = other.corePosition,
                damageType = DamageType.BypassArmor | DamageType.BypassBlock,
                damageColorIndex = DamageColorIndex.Void,
                procCoefficient = 0,
            });
        }
    }

    /// <summary>
    /// Returns the key and records the time only when the owner's cooldown allows. The cooldown is
    /// shared by all of an owner's projectiles: with impactInterval 1, impacts at 5.0, 5.4 and 6.1
    /// seconds spawn at 5.0 and 6.1 only.
    /// </summary>
    static string ImpactProjectile(ProjectileController projectile)
    {
        if (!projectile || !projectile.owner || !projectile.owner.TryGetComponent<AttackTweaks>(out var tweaks)
        || tweaks.attack.impactProjectile == null) return null;
        if (Time.time - tweaks.lastImpactTime < tweaks.attack.impactInterval) return null;
        tweaks.lastImpactTime = Time.time;
        return tweaks.attack.impactProjectile;
    }

    /// <summary>
    /// Fires with identity rotation and no force; a missing ProjectileDamage gives 0 damage and no
    /// crit.
    /// </summary>
    static void SpawnImpactProjectile(string key, GameObject owner, Vector3 position, ProjectileDamage source)
    {
        ProjectileManager.instance.FireProjectile(Load(key), position, Quaternion.identity, owner,
            source ? source.damage : 0, 0, source && source.crit);
    }

    /// <summary>
    /// One crit roll is shared by every burst. Kjaro fires a fire tornado at 3x damage and
    /// Singularity a black hole at 1x. Runald fires an 8 unit blast at 2.5x with no falloff, adding
    /// Slow80 for 3 seconds to each body hit.
    /// </summary>
    static void BandBurst(CharacterBody body, Band band)
    {
        var position = body.footPosition;
        var crit = Util.CheckRoll(body.crit, body.master);
        if ((band & Band.Kjaro) != 0) ProjectileManager.instance.FireProjectile(
            Load(RoR2_Base_ElementalRings.FireTornado_prefab), position, Quaternion.identity,
            body.gameObject, body.damage * 3, 0, crit);
        if ((band & Band.Singularity) != 0) ProjectileManager.instance.FireProjectile(
            Load(RoR2_DLC1_ElementalRingVoid.ElementalRingVoidBlackHole_prefab), position, Quaternion.identity,
            body.gameObject, body.damage, 0, crit);
        if ((band & Band.Runald) != 0) {
            EffectManager.SpawnEffect(Load(RoR2_Base_ElementalRings.IceRingExplosion_prefab), new EffectData {
                origin = position,
                scale = 8,
            }, true);
            var result = new BlastAttack {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent.teamIndex,
                position = position,
                radius = 8,
                baseDamage = body.damage * 2.5f,
                crit = crit,
                procCoefficient = 0,
                falloffModel = BlastAttack.FalloffModel.None,
                damageColorIndex = DamageColorIndex.Item,
            }.Fire();
            foreach (var hit in result.hitPoints) if (hit.hurtBox && hit.hurtBox.healthComponent && hit.hurtBox.healthComponent.body)
                hit.hurtBox.healthComponent.body.AddTimedBuff(RoR2Content.Buffs.Slow80, 3);
        }
    }

    /// <summary>
    /// Guards sit evenly on a ring body.radius + 6 out and 4 above the core, so 3 guards stand 120
    /// degrees apart. An unknown guardMaster summons nothing.
    /// </summary>
    internal static void SummonGuards(CharacterBody body, Attack attack)
    {
        var guardPrefab = MasterCatalog.FindMasterPrefab(attack.guardMaster);
        if (!guardPrefab) return;
        for (int i = 0; i < attack.guards; i++) {
            var offset = Quaternion.Euler(0, 360f / attack.guards * i, 0) * Vector3.forward * (body.radius + 6) + Vector3.up * 4;
            new MasterSummon {
                masterPrefab = guardPrefab,
                position = body.corePosition + offset,
                rotation = Quaternion.identity,
                summonerBodyObject = body.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
            }.Perform();
        }
    }

    /// <summary>
    /// A missing object, no summonVariant or a name not found in defsByName leaves the summon
    /// unchanged.
    /// </summary>
    static void GiveSummonVariant(GameObject summoner, GameObject summon)
    {
        if (!summoner || !summon || !summoner.TryGetComponent<AttackTweaks>(out var tweaks)
        || tweaks.attack.summonVariant == null
        || !Content.defsByName.TryGetValue(tweaks.attack.summonVariant, out var def)) return;
        VAPIUtils.TransformSpawnedInstanceIntoVariant(new() { spawnedInstance = summon, preassignedVariantDefs = [def] });
    }

    /// <summary>
    /// Created on first use and kept; it only supplies the projectile prefab, damage coefficient
    /// and force.
    /// </summary>
    static ThrowShuriken shuriken;
    static void ThrowCloakedShuriken(CharacterBody body)
    {
        var target = Enemy(body);
        if (!target) return;
        shuriken ??= (ThrowShuriken)EntityStateCatalog.InstantiateState(typeof(ThrowShuriken));
        ProjectileManager.instance.FireProjectile(shuriken.projectilePrefab, body.aimOrigin, Util.QuaternionSafeLookRotation(target.corePosition - body.aimOrigin),
        body.gameObject, body.damage * shuriken.damageCoefficient, shuriken.force, Util.CheckRoll(body.crit, body.master));
    }

    static bool UsesGravity(GameObject projectile) => projectile.TryGetComponent<Rigidbody>(out var rigidbody) && rigidbody.useGravity;
    /// <summary>
    /// Flight time grows with horizontal distance but is at least 3 seconds, so 120 units gives 3
    /// and 300 gives 5. The fuse runs 2 seconds past the flight time.
    /// </summary>
    static void Lob(ref FireProjectileInfo info)
    {
        var target = Enemy(info.owner.GetComponent<CharacterBody>());
        if (!target) return;
        var difference = target.footPosition - info.position; difference.y = 0;
        var time = Mathf.Max(3, difference.magnitude / 60);
        var velocity = Trajectory.CalculateInitialVelocityFromTime(info.position, target.footPosition, time);
        info.rotation = Util.QuaternionSafeLookRotation(velocity);
        info.speedOverride = velocity.magnitude;
        info.fuseOverride = time + 2;
    }

    /// <summary>
    /// Multiplies the clone's transform scale and every LineRenderer width, inactive ones included.
    /// </summary>
    static GameObject ScaledBeam(GameObject source, float scale)
    {
        if (scaledBeams.TryGetValue((source, scale), out GameObject instance)) return instance;
        instance = Object.Instantiate(source, PrefabHolder());
        instance.transform.localScale *= scale;
        foreach (var beam in instance.GetComponentsInChildren<LineRenderer>(true)) beam.widthMultiplier *= scale;
        return scaledBeams[(source, scale)] = instance;
    }

    /// <summary>
    /// Each renderer gets its own material copy, so the source ghost's shared materials stay
    /// unchanged. The remap texture and tint color are set only where the shader has them.
    /// </summary>
    static GameObject TintedGhost(GameObject source, Color tint)
    {
        if (tintedGhosts.TryGetValue((source, tint), out GameObject instance)) return instance;
        instance = Object.Instantiate(source, PrefabHolder());
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true)) {
            if (!renderer.sharedMaterial) continue;
            var material = Object.Instantiate(renderer.sharedMaterial);
            if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", FlameTintModifier.Ramp(tint));
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
            renderer.sharedMaterial = material;
        }
        foreach (var light in instance.GetComponentsInChildren<Light>(true)) light.color = tint;
        return tintedGhosts[(source, tint)] = instance;
    }

    /// <summary>
    /// Deactivated so clones parented here stay inactive; DontDestroyOnLoad keeps them across scene
    /// loads.
    /// </summary>
    static Transform PrefabHolder()
    {
        if (!prefabHolder) {
            prefabHolder = new GameObject("AlriFenPrefabs").transform;
            prefabHolder.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(prefabHolder.gameObject);
        }
        return prefabHolder;
    }
}
