/*
 * An entity state that breathes fire from the model's "Mouth" child for a fixed time, borrowing
 * its tuning from the Mage's flamethrower state. OnEnter derives the per-tick damage and attaches
 * a flame effect. FixedUpdate keeps the effect aimed and, on the authority only, fires a bullet
 * attack each tick. OnExit removes the effect.
 */
using EntityStates;
using MSU;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static RoR2BepInExPack.GameAssetPathsBetter;

namespace AlriFen;

sealed class Flamethrower : BaseState
{
    // Patterned on the Mage, this throws a bullet attack with a bunch of effects

    const float maxDistance = 20;
    const float totalDamageCoefficient = 3;
    /// <summary>
    /// Created lazily once and shared by every instance; only its duration and tick frequency
    /// fields are read.
    /// </summary>
    static EntityStates.Mage.Weapon.Flamethrower mage;
    Transform effect;
    float duration;
    float tickTimer;
    float tickDamage;

    public override void OnEnter()
    {
        base.OnEnter();
        mage ??= (EntityStates.Mage.Weapon.Flamethrower)EntityStateCatalog.InstantiateState(typeof(EntityStates.Mage.Weapon.Flamethrower));
        duration = mage.baseFlamethrowerDuration;
        // Splits the total coefficient evenly over the planned ticks, e.g. duration 2 and
        // frequency 4 give ceil(8) = 8 ticks of 0.375 each.
        tickDamage = totalDamageCoefficient / Mathf.Ceil(duration * mage.tickFrequency);
        if (characterBody) characterBody.SetAimTimer(duration + 1);
        var muzzle = FindModelChild("Mouth");
        if (muzzle) {
            effect = Object.Instantiate(Attacks.Load(RoR2_Base_Drones.DroneFlamethrowerEffect_prefab), muzzle).transform;
            // Without its timer the effect lasts until OnExit destroys it.
            Destroy(effect.GetComponent<RoR2.DestroyOnTimer>());
            if (effect.TryGetComponent<RoR2.ScaleParticleSystemDuration>(out var particleDuration)) particleDuration.newDuration = duration;
        }
        RoR2.Util.PlaySound(EntityStates.Mage.Weapon.Flamethrower.startAttackSoundString, gameObject);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        var ray = GetAimRay();
        if (effect) effect.rotation = Util.QuaternionSafeLookRotation(ray.direction);
        // The timer starts at zero, so the first tick fires on the first update. Attack speed
        // shortens the interval but not the duration, so extra ticks add damage beyond the total.
        if (isAuthority && (tickTimer -= GetDeltaTime()) <= 0) {
            tickTimer = 1 / mage.tickFrequency / attackSpeedStat;
            new BulletAttack {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                damage = tickDamage * damageStat,
                force = EntityStates.Mage.Weapon.Flamethrower.force,
                muzzleName = "Mouth",
                hitEffectPrefab = EntityStates.Mage.Weapon.Flamethrower.impactEffectPrefab,
                isCrit = RollCrit(),
                radius = EntityStates.Mage.Weapon.Flamethrower.radius,
                falloffModel = BulletAttack.FalloffModel.None,
                stopperMask = LayerIndex.world.mask,
                procCoefficient = EntityStates.Mage.Weapon.Flamethrower.procCoefficientPerTick,
                maxDistance = maxDistance,
                smartCollision = true,
                damageType = Util.CheckRoll(EntityStates.Mage.Weapon.Flamethrower.ignitePercentChance, characterBody.master)
                    ? DamageType.IgniteOnHit : DamageType.Generic,
            }.Fire();
        }
        // Only the authority ends the state.
        if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        Util.PlaySound(EntityStates.Mage.Weapon.Flamethrower.endAttackSoundString, gameObject);
        // The effect is null when no "Mouth" child was found.
        if (effect) Destroy(effect.gameObject);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
