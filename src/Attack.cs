/*
 * Describes per-variant attack changes as a plain Attack record and attaches them to characters.
 * AttackBodyModifier puts an AttackTweaks component on the body, merging into any one already
 * there, and also sets the aim origin and adds the fog dome. AttackAIModifier rewrites the
 * distances on the master's AI skill drivers. AttackTweaks then runs timed effects on the server,
 * while the hooks in Attacks read its attack field to change projectiles, states and hits.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using VAPI;

namespace AlriFen;

/// <summary>
/// Bit flags, so one value can name several bands: Merge ORs them, and BandBurst fires one burst
/// per set bit, so Kjaro | Runald (3) fires both.
/// </summary>
[Flags]
enum Band { Kjaro = 1, Runald = 2, Singularity = 4 }
/// <summary>
/// A struct with only readonly fields compares by value, so the Union calls in Merge drop a dot
/// whose index, duration and maxStacks all match one already present.
/// </summary>
readonly struct Dot(DotController.DotIndex index, float duration, uint? maxStacks = null)
{
    internal readonly DotController.DotIndex index = index;
    internal readonly float duration = duration;
    internal readonly uint? maxStacks = maxStacks;
}
sealed class Attack
{
    internal int shots = 1;
    internal float spread;
    internal float projectileSpeed;
    internal float projectileLift;
    internal float beamScale = 1;
    internal float range;
    internal Dot[] dots = [];
    /// <summary>
    /// Moves dots from on-hit to a 0.5 second pulse on the ridden host, found by FixedUpdate
    /// through a riddenBody field of the Body state.
    /// </summary>
    internal bool dotWhileAttached;
    internal bool attackWhileCloaked;
    internal bool tarOnHit;
    internal float deathBlastDamage;
    internal float deathBlastRadius;
    internal bool lob;
    internal SkillSlot[] disabledSlots = [];
    /// <summary>
    /// Matched against the full type name of each state entering a machine on this body; the first
    /// match is replaced by a new instance of swapState.
    /// </summary>
    internal (string stateName, Type swapState)[] stateSwaps = [];
    internal (string name, string fromChild)[] childAliases = [];
    internal string aimFrom;
    internal string impactProjectile;
    internal float impactInterval;
    internal string projectileSwap;
    internal string[] impactStates = [];
    internal Band band;
    internal float fogRadius;
    /// <summary>
    /// The extra settings drive FireExtra and only count when extraProjectile is set; Merge takes
    /// them as a group from whichever side supplied the projectile.
    /// </summary>
    internal string extraProjectile;
    internal int extraShots = 1;
    internal float extraInterval;
    internal float extraDamage;
    internal float extraSpread = 20;
    internal Color? extraTint;
    internal float blindRadius;
    internal string summonVariant;
    internal string guardMaster;
    internal int guards;

    /// <summary>
    /// Numbers take the larger value, flags are OR-ed, lists (dots too) are unioned and strings keep
    /// the first non-null. Merge returns a new Attack and leaves both inputs untouched, which
    /// matters because clones share one instance.
    /// </summary>
    internal Attack Merge(Attack other) => new()
    {
        shots = Mathf.Max(shots, other.shots),
        spread = Mathf.Max(spread, other.spread),
        projectileSpeed = Mathf.Max(projectileSpeed, other.projectileSpeed),
        projectileLift = Mathf.Max(projectileLift, other.projectileLift),
        beamScale = Mathf.Max(beamScale, other.beamScale),
        range = Mathf.Max(range, other.range),
        dots = dots.Union(other.dots).ToArray(),
        dotWhileAttached = dotWhileAttached || other.dotWhileAttached,
        attackWhileCloaked = attackWhileCloaked || other.attackWhileCloaked,
        tarOnHit = tarOnHit || other.tarOnHit,
        deathBlastDamage = Mathf.Max(deathBlastDamage, other.deathBlastDamage),
        deathBlastRadius = Mathf.Max(deathBlastRadius, other.deathBlastRadius),
        lob = lob || other.lob,
        disabledSlots = disabledSlots.Union(other.disabledSlots).ToArray(),
        stateSwaps = stateSwaps.Union(other.stateSwaps).ToArray(),
        childAliases = childAliases.Union(other.childAliases).ToArray(),
        aimFrom = aimFrom ?? other.aimFrom,
        impactProjectile = impactProjectile ?? other.impactProjectile,
        impactInterval = impactProjectile is not null ? impactInterval : other.impactInterval,
        projectileSwap = projectileSwap ?? other.projectileSwap,
        impactStates = impactStates.Union(other.impactStates).ToArray(),
        band = band | other.band,
        fogRadius = Mathf.Max(fogRadius, other.fogRadius),
        extraProjectile = extraProjectile ?? other.extraProjectile,
        extraShots = extraProjectile is not null ? extraShots : other.extraShots,
        extraInterval = extraProjectile is not null ? extraInterval : other.extraInterval,
        extraDamage = extraProjectile is not null ? extraDamage : other.extraDamage,
        extraSpread = extraProjectile is not null ? extraSpread : other.extraSpread,
        extraTint = extraProjectile is not null ? extraTint : other.extraTint,
        blindRadius = Mathf.Max(blindRadius, other.blindRadius),
        summonVariant = summonVariant ?? other.summonVariant,
        guardMaster = guardMaster ?? other.guardMaster,
        guards = Mathf.Max(guards, other.guards),
    };
}
/// <summary>
/// Per-body runtime state for an Attack. Start summons guards once. FixedUpdate counts down three
/// separate timers on the server: extra shots every extraInterval, blind and fog every 0.5 seconds,
/// and attached dots every 0.5 seconds. The timers start at zero, so each effect fires on the first
/// server tick.
/// </summary>
sealed class AttackTweaks : MonoBehaviour
{
    internal Attack attack;
    internal float cloakShotTimer;
    /// <summary>
    /// Negative infinity lets the first impact projectile through whatever impactInterval is.
    /// </summary>
    internal float lastImpactTime = float.NegativeInfinity;
    float attachedDotTimer;
    float extraTimer;
    float auraTimer;
    void Start()
    {
        if (NetworkServer.active && attack.guards > 0) Attacks.SummonGuards(GetComponent<CharacterBody>(), attack);
    }
    void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        CharacterBody body = GetComponent<CharacterBody>();
        if (attack.extraProjectile is not null && (extraTimer -= Time.fixedDeltaTime) <= 0)
        {
            extraTimer = attack.extraInterval;
            Attacks.FireExtra(body, attack);
        }
        // Fog is given the 0.5 second interval, so its buff lasts 1 second and outlasts the next
        // pulse, and its damage of 2.5% of full combined health times 0.5 comes to 1.25% per
        // pulse, 2.5% per second.
        if ((attack.blindRadius > 0 || attack.fogRadius > 0) && (auraTimer -= Time.fixedDeltaTime) <= 0)
        {
            auraTimer = .5f;
            if (attack.blindRadius > 0) Attacks.Blind(body, attack.blindRadius);
            if (attack.fogRadius > 0) Attacks.Fog(body, attack.fogRadius, auraTimer);
        }
        // This return ends the whole tick, so it must stay after the extra-shot and aura steps.
        if (!attack.dotWhileAttached || (attachedDotTimer -= Time.fixedDeltaTime) > 0) return;
        attachedDotTimer = .5f;
        EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        object state = bodyMachine ? bodyMachine.state : null;
        // Reads riddenBody by reflection from whatever state the Body machine is in; a state
        // without that field, or a destroyed host, applies nothing.
        if (state?.GetType().GetField("riddenBody")?.GetValue(state) is CharacterBody host && host)
            foreach (Dot dot in attack.dots) Attacks.ApplyDot(host.gameObject, gameObject, dot);
    }
}
/// <summary>
/// Adds the attack to a body. An existing AttackTweaks gets a new merged Attack, so neither source
/// instance changes. aimFrom only takes effect when the model's ChildLocator finds that child.
/// </summary>
sealed class AttackBodyModifier : IVariantBodyModifier, ICloneable
{
    internal Attack attack;
    public IDisposable ModifyBody(CharacterBody body)
    {
        AttackTweaks existing = body.GetComponent<AttackTweaks>();
        if (existing) existing.attack = existing.attack.Merge(attack);
        else body.gameObject.AddComponent<AttackTweaks>().attack = attack;
        ChildLocator locator = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
        if (attack.aimFrom is not null && locator && locator.FindChild(attack.aimFrom)) body.aimOriginTransform = locator.FindChild(attack.aimFrom);
        if (attack.fogRadius > 0) Attacks.AddDome(body, attack.fogRadius);
        return null;
    }
    public void Validate() { }
    public object Clone() => new AttackBodyModifier { attack = attack };
}
/// <summary>
/// Disabled slots get an infinite minimum distance, which no target distance can meet. With a
/// positive range, drivers with a skill slot and a max above 20 are capped to range, and a finite
/// min above range drops to it. For example, with range 40 a 60 to 100 driver becomes 40 to 40,
/// while a 0 to 15 driver is left as it is.
/// </summary>
sealed class AttackAIModifier : IVariantMasterModifier, ICloneable
{
    internal Attack attack;
    public IDisposable ModifyMaster(CharacterMaster master)
    {
        foreach (var driver in master.GetComponents<AISkillDriver>())
        {
            if (attack.disabledSlots.Contains(driver.skillSlot)) driver.minDistance = float.PositiveInfinity;
            else if (attack.range > 0 && driver.skillSlot != SkillSlot.None && driver.maxDistance > 20) driver.maxDistance = attack.range;
            if (attack.range > 0 && driver.minDistance > attack.range && !float.IsPositiveInfinity(driver.minDistance)) driver.minDistance = attack.range;
        }
        return null;
    }
    public void Validate() { }
    public object Clone() => new AttackAIModifier { attack = attack };
}
