// Stand-in for the game, Risk of Rain 2 (RoR2, EntityStates, HG, RoR2BepInExPack's asset paths): the game's
// part done plainly. What a player would see prints one line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

public class ChildLocator : MonoBehaviour {
  public Transform[] children = [];
  public int FindChildIndex(string childName) =>
    On.H.F(On.ChildLocator.FindChildIndex_string, (self, name) => Array.FindIndex(self.children, c => c.name == name))(this, childName);
  public Transform FindChild(string childName) => children.ElementAtOrDefault(FindChildIndex(childName));
}

namespace HG {
  public readonly struct ReadOnlyArray<T>(T[] items) : IEnumerable<T> {
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public static implicit operator ReadOnlyArray<T>(T[] items) => new(items);
  }
}

namespace RoR2BepInExPack {
  public static class GameAssetPathsBetter {
    public static class RoR2_Base_Drones { public const string DroneFlamethrowerEffect_prefab = "DroneFlamethrowerEffect.prefab"; }
    public static class RoR2_Base_ElementalRings { public const string FireTornado_prefab = "FireTornado.prefab", IceRingExplosion_prefab = "IceRingExplosion.prefab"; }
    public static class RoR2_DLC1_ElementalRingVoid { public const string ElementalRingVoidBlackHole_prefab = "ElementalRingVoidBlackHole.prefab"; }
    public static class RoR2_DLC1_VoidCamp { public const string matVoidCampSphereSubtle_mat = "matVoidCampSphereSubtle.mat", matVoidCampSphereBackface_mat = "matVoidCampSphereBackface.mat"; }
  }
}

namespace RoR2 {
  public enum TeamIndex { None = -1, Player, Monster }
  public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
  [Flags] public enum DamageType { Generic = 0, IgniteOnHit = 1, BypassArmor = 2, BypassBlock = 4 }
  public enum DamageColorIndex { Default, Item, Void }

  public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }
  public class ModelLocator : MonoBehaviour { public Transform modelTransform; }
  public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
  public class DestroyOnTimer : MonoBehaviour { }
  public class ScaleParticleSystemDuration : MonoBehaviour { public float newDuration; }
  public class BuffDef : ScriptableObject { }
  public static class RoR2Content {
    public static class Buffs {
      public static readonly BuffDef ClayGoo = New("ClayGoo"), VoidFogMild = New("VoidFogMild"), Slow80 = New("Slow80"), Cloak = New("Cloak"),
        Bleeding = New("Bleeding"), OnFire = New("OnFire"), Blight = New("Blight");
      internal static BuffDef New(string name) => new() { name = name };
    }
  }
  public static class DLC1Content { public static class Buffs { public static readonly BuffDef Blinded = RoR2Content.Buffs.New("Blinded"); } }

  public class CharacterModel : MonoBehaviour {
    public CharacterBody body;
    public void UpdateMaterials() => On.H.A(On.RoR2.CharacterModel.UpdateMaterials, self => { })(this);
    void LateUpdate() => UpdateMaterials();
  }

  public class CharacterBody : MonoBehaviour {
    internal static readonly List<CharacterBody> instances = new();
    public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
    public CharacterMaster master;
    public string baseNameToken;
    public float maxHealth = 100, damage = 12, attackSpeed = 1, moveSpeed = 7, armor, crit, radius = 1;
    public bool isElite;
    public Transform aimOriginTransform;
    readonly List<(BuffDef buff, float end)> buffs = new();
    public TeamComponent teamComponent => GetComponent<TeamComponent>();
    public HealthComponent healthComponent => GetComponent<HealthComponent>();
    public ModelLocator modelLocator => GetComponent<ModelLocator>();
    /// <summary>
    /// In this stub both the core and foot positions are the transform's position, while in the
    /// game they are two different points of the body.
    /// </summary>
    public Vector3 corePosition => transform.position;
    public Vector3 footPosition => transform.position;
    public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
    public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);
    public IEnumerable<BuffDef> activeBuffs => buffs.Where(b => b.end > Time.time).Select(b => b.buff).Distinct();
    /// <summary>
    /// This does nothing in this stub; in the game it keeps the body facing its aim direction for
    /// the given time.
    /// </summary>
    public void SetAimTimer(float duration) { }
    public bool HasBuff(BuffDef buff) => activeBuffs.Contains(buff);
    // At the stack limit, the stack closest to running out is replaced.
    public void AddTimedBuff(BuffDef buff, float duration, int maxStacks = int.MaxValue) {
      buffs.RemoveAll(b => b.end <= Time.time);
      if (buffs.Count(b => b.buff == buff) >= maxStacks) buffs.Remove(buffs.Where(b => b.buff == buff).OrderBy(b => b.end).First());
      buffs.Add((buff, Time.time + duration));
      Console.WriteLine($"buff {buff.name} on {name} for {duration:0.##}s");
    }
  }

  public class DamageInfo {
    public GameObject attacker;
    public float damage, procCoefficient = 1;
    public Vector3 position;
    public DamageType damageType;
    public DamageColorIndex damageColorIndex;
  }
  public class DamageReport { public CharacterBody victimBody; public TeamIndex victimTeamIndex; }
  public static class GlobalEventManager { public static Action<DamageReport> onCharacterDeathGlobal; }

  public class HealthComponent : MonoBehaviour {
    public float health;
    public CharacterBody body => GetComponent<CharacterBody>();
    public bool alive => health > 0;
    /// <summary>
    /// This is only max health in this stub; the game's value also counts the body's full shield.
    /// </summary>
    public float fullCombinedHealth => body.maxHealth;
    public void TakeDamage(DamageInfo damageInfo) => On.H.A(On.RoR2.HealthComponent.TakeDamage, (self, info) => self.Damage(info))(this, damageInfo);
    void Damage(DamageInfo info) {
      if (!alive) return;
      // The raw damage is subtracted with no armor or crit handling, unlike the game, where armor
      // reduces incoming damage.
      health -= info.damage;
      Console.WriteLine($"{name} takes {info.damage:0.#} damage from {(info.attacker ? info.attacker.name : "the world")}, health {Math.Max(health, 0):0.#}");
      if (alive && (info.damageType & DamageType.IgniteOnHit) != 0) DotController.InflictDot(gameObject, info.attacker, null, DotController.DotIndex.Burn, 4, 1, null);
      if (alive) return;
      Console.WriteLine($"{name} dies");
      CharacterBody.instances.Remove(body);
      GlobalEventManager.onCharacterDeathGlobal?.Invoke(new() { victimBody = body, victimTeamIndex = body.teamComponent.teamIndex });
    }
  }

  public class DotController : MonoBehaviour {
    public enum DotIndex { None = -1, Bleed, Burn, Blight }
    public class DotDef { public BuffDef associatedBuff; }
    static readonly BuffDef[] buffs = [RoR2Content.Buffs.Bleeding, RoR2Content.Buffs.OnFire, RoR2Content.Buffs.Blight];
    public static DotDef GetDotDef(DotIndex index) => index == DotIndex.None ? null : new() { associatedBuff = buffs[(int)index] };
    /// <summary>
    /// This only adds the DoT's buff; unlike the game, the stub deals no damage over time and
    /// ignores the attacker and the damage multiplier.
    /// </summary>
    public static void InflictDot(GameObject victim, GameObject attacker, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier, uint? maxStacks) {
      if (victim.TryGetComponent<CharacterBody>(out var body)) body.AddTimedBuff(GetDotDef(dotIndex).associatedBuff, duration, (int?)maxStacks ?? int.MaxValue);
    }
  }

  public class BlastAttack {
    public enum FalloffModel { None }
    public struct HitPoint { public HurtBox hurtBox; }
    public struct Result { public HitPoint[] hitPoints; }
    public GameObject attacker, inflictor;
    public TeamIndex teamIndex;
    public Vector3 position;
    public float radius, baseDamage, procCoefficient = 1;
    public bool crit;
    public FalloffModel falloffModel;
    public DamageColorIndex damageColorIndex;
    // Hits every body of another team within the radius.
    public Result Fire() {
      // Crit is ignored in this stub, while in the game a critical blast deals more damage.
      var hits = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex != teamIndex && (b.corePosition - position).magnitude <= radius).ToArray();
      Console.WriteLine($"blast at {position} radius {radius:0.#} hits {hits.Length}");
      foreach (var b in hits) b.healthComponent.TakeDamage(new() { attacker = attacker, damage = baseDamage, position = position });
      return new() { hitPoints = hits.Select(b => new HitPoint { hurtBox = new() { healthComponent = b.healthComponent } }).ToArray() };
    }
  }

  public struct LayerIndex {
    public int mask;
    public static readonly LayerIndex world = new() { mask = 1 };
  }
  public class BulletAttack {
    public enum FalloffModel { None }
    public GameObject owner, weapon, hitEffectPrefab;
    public Vector3 origin, aimVector;
    public float damage, force, radius, procCoefficient = 1, maxDistance = 200;
    public string muzzleName;
    public bool isCrit, smartCollision;
    public FalloffModel falloffModel;
    public int stopperMask;
    public DamageType damageType;
    // Hits the nearest body of another team that the ray, widened by the bullet's radius, passes through.
    public void Fire() {
      var team = owner.GetComponent<TeamComponent>().teamIndex;
      float Along(CharacterBody b) => Vector3.Dot(b.corePosition - origin, aimVector.normalized);
      var hit = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex != team && Along(b) is var t && t >= 0 && t <= maxDistance
        && (b.corePosition - origin - aimVector.normalized * t).magnitude <= radius + b.radius).OrderBy(Along).FirstOrDefault();
      Console.WriteLine($"bullet from {owner.name} at {origin} radius {radius:0.##} hits {(hit ? hit.name : "nothing")}");
      if (hit) hit.healthComponent.TakeDamage(new() { attacker = owner, damage = damage, position = hit.corePosition, damageType = damageType });
    }
  }

  public class EffectData { public Vector3 origin; public float scale = 1; }
  public static class EffectManager {
    /// <summary>
    /// This only prints; the game instantiates the effect prefab.
    /// </summary>
    public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
      Console.WriteLine($"effect {(effectPrefab ? effectPrefab.name : "none")} at {effectData.origin} scale {effectData.scale:0.#}");
  }
  public static class LegacyResourcesAPI {
    public static T Load<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
  }

  public static class Util {
    /// <summary>
    /// A fixed seed makes every roll and spread repeat from run to run, unlike the game's rolls,
    /// which differ between runs.
    /// </summary>
    static readonly System.Random random = new(1);
    /// <summary>
    /// This only prints and returns 0; the game posts the sound event to its audio engine and
    /// returns the id of the playing sound.
    /// </summary>
    public static uint PlaySound(string soundString, GameObject gameObject) {
      Console.WriteLine($"sound {soundString} on {gameObject.name}");
      return 0;
    }
    public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    // Turns the aim by a random angle between min and max spread per axis, times its scale, plus its bonus.
    public static Vector3 ApplySpread(Vector3 aim, float minSpread, float maxSpread, float yawScale, float pitchScale, float bonusYaw, float bonusPitch) {
      float Angle() => (float)(minSpread + random.NextDouble() * (maxSpread - minSpread)) * (random.Next(2) * 2 - 1);
      return QuaternionSafeLookRotation(aim) * Quaternion.Euler(Angle() * pitchScale + bonusPitch, Angle() * yawScale + bonusYaw, 0) * Vector3.forward;
    }
    /// <summary>
    /// The master is ignored in this stub; the game's CheckRoll applies that master's luck to the
    /// roll.
    /// </summary>
    public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => random.NextDouble() * 100 < percentChance;
  }

  public struct AssetOrDirectReference<T> {
    public T directRef;
    public void LoadAsync() { }
    public T WaitForCompletion() => directRef;
  }

  public static class Language {
    static readonly Dictionary<(string language, string token), string> strings = new();
    public static string currentLanguageName = "en";
    internal static void SetString(string language, string token, string text) => strings[(language, token)] = text;
    public static string GetString(string token) => strings.TryGetValue((currentLanguageName, token), out var text) ? text : token;
  }

  public class Inventory : MonoBehaviour {
    public readonly Dictionary<string, int> items = new();
    public void GiveItemString(string itemString, int count) => items[itemString] = items.GetValueOrDefault(itemString) + count;
  }
  public class CharacterMaster : MonoBehaviour {
    public GameObject bodyPrefab;
    public TeamIndex teamIndex = TeamIndex.Monster;
    CharacterBody body;
    public Inventory inventory => GetComponent<Inventory>();
    public CharacterBody GetBody() => body;
    internal static CharacterMaster Spawn(GameObject masterPrefab, Vector3 position, GameObject summoner) {
      var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
      if (summoner) master.teamIndex = summoner.GetComponent<TeamComponent>().teamIndex;
      var body = master.body = Object.Instantiate(master.bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
      (body.master, body.teamComponent.teamIndex, body.healthComponent.health) = (master, master.teamIndex, body.maxHealth);
      CharacterBody.instances.Add(body);
      return master;
    }
  }
  public static class MasterCatalog {
    internal static GameObject[] masterPrefabs = [];
    public static GameObject FindMasterPrefab(string name) => masterPrefabs.FirstOrDefault(m => m.name == name);
  }
  public struct MasterSummonReport { public MasterSummon masterSummon; public CharacterMaster summonMasterInstance; }
  public class MasterSummon {
    public static Action<MasterSummonReport> onServerMasterSummonGlobal;
    public GameObject masterPrefab, summonerBodyObject;
    public Vector3 position;
    public Quaternion rotation;
    public bool ignoreTeamMemberLimit, useAmbientLevel;
    // The summon joins its summoner's team.
    public CharacterMaster Perform() {
      var master = CharacterMaster.Spawn(masterPrefab, position, summonerBodyObject);
      Console.WriteLine($"{(summonerBodyObject ? summonerBodyObject.name : "the world")} summons {master.name}");
      onServerMasterSummonGlobal?.Invoke(new() { masterSummon = this, summonMasterInstance = master });
      return master;
    }
  }
  public class DirectorSpawnRequest { public GameObject summonerBodyObject; }
  public class SpawnCard : ScriptableObject {
    public struct SpawnResult { public bool success; public DirectorSpawnRequest spawnRequest; public GameObject spawnedInstance; }
    public static Action<SpawnResult> onSpawnedServerGlobal;
    public GameObject prefab;
    public SpawnResult DoSpawn(Vector3 position, DirectorSpawnRequest spawnRequest) {
      var result = new SpawnResult { success = true, spawnRequest = spawnRequest, spawnedInstance = CharacterMaster.Spawn(prefab, position, null).gameObject };
      onSpawnedServerGlobal?.Invoke(result);
      return result;
    }
  }

  public class EntityStateMachine : MonoBehaviour {
    public string customName = "Body";
    public Type mainStateType = typeof(Idle);
    public EntityState state;
    EntityState nextState;
    public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
      gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
    public void SetState(EntityState newState) => On.H.A(On.RoR2.EntityStateMachine.SetState, (self, s) => self.Enter(s))(this, newState);
    void Enter(EntityState newState) {
      state?.OnExit();
      (nextState, state, newState.outer) = (null, newState, this);
      newState.OnEnter();
    }
    public void SetNextStateToMain() => nextState = EntityStateCatalog.InstantiateState(mainStateType);
    void Start() => SetState(EntityStateCatalog.InstantiateState(mainStateType));
    void FixedUpdate() {
      if (nextState != null) SetState(nextState);
      state?.FixedUpdate();
    }
  }
  public static class EntityStateCatalog {
    public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);
  }
}

namespace RoR2.CharacterAI {
  public class BaseAI : MonoBehaviour {
    public struct Target { public CharacterBody characterBody; }
    public Target currentEnemy;
  }
  public class AISkillDriver : MonoBehaviour {
    public SkillSlot skillSlot;
    public float minDistance, maxDistance = float.PositiveInfinity, maxUserHealthFraction = float.PositiveInfinity;
    public bool shouldSprint;
  }
}

namespace RoR2.Projectile {
  public struct FireProjectileInfo {
    public GameObject projectilePrefab, owner;
    public Vector3 position;
    public Quaternion rotation;
    public float damage, force, speedOverride, fuseOverride;
    public bool crit;
  }
  public struct ProjectileImpactInfo { public Collider collider; public Vector3 estimatedPointOfImpact; }
  public class ProjectileManager {
    public static readonly ProjectileManager instance = new();
    public void FireProjectile(FireProjectileInfo fireProjectileInfo) =>
      On.H.A(On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo, (self, info) => self.Spawn(info))(this, fireProjectileInfo);
    public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit) =>
      FireProjectile(new() { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit });
    void Spawn(FireProjectileInfo info) {
      var controller = Object.Instantiate(info.projectilePrefab, info.position, info.rotation).GetComponent<ProjectileController>();
      controller.owner = info.owner;
      if (info.speedOverride > 0) controller.speed = info.speedOverride;
      if (info.fuseOverride > 0) controller.fuse = info.fuseOverride;
      var damage = controller.GetComponent<ProjectileDamage>();
      (damage.damage, damage.force, damage.crit) = (info.damage, info.force, info.crit);
      controller.Start();
      Console.WriteLine($"projectile {controller.name} from {info.owner.name} at {info.position} towards {info.rotation * Vector3.forward}"
        + $" speed {controller.speed:0.#} damage {info.damage:0.#}{(controller.ghost ? " ghost " + controller.ghost.name : "")}");
    }
  }
  public class ProjectileController : MonoBehaviour {
    public GameObject owner, ghost;
    public AssetOrDirectReference<GameObject> ghostAssetOrDirectReference;
    public float speed = 40, fuse;
    public void Start() => On.H.A(On.RoR2.Projectile.ProjectileController.Start, self => self.SpawnGhost())(this);
    void SpawnGhost() {
      ghostAssetOrDirectReference.LoadAsync();
      var prefab = ghostAssetOrDirectReference.WaitForCompletion();
      if (prefab) ghost = Object.Instantiate(prefab, transform);
    }
  }
  public class ProjectileDamage : MonoBehaviour {
    public float damage, force;
    public bool crit;
  }
  public class ProjectilePart : MonoBehaviour {
    public ProjectileController projectileController => GetComponent<ProjectileController>();
    public ProjectileDamage projectileDamage => GetComponent<ProjectileDamage>();
  }
  public class ProjectileExplosion : ProjectilePart {
    public bool fireChildren;
    public GameObject childrenProjectilePrefab;
    public int childrenCount;
    public float blastRadius = 5;
    public void DetonateServer() => On.H.A(On.RoR2.Projectile.ProjectileExplosion.DetonateServer, self => self.Detonate())(this);
    void Detonate() {
      var (owner, position, damage) = (projectileController.owner, transform.position, projectileDamage);
      new BlastAttack { attacker = owner, position = position, radius = blastRadius, baseDamage = damage.damage, teamIndex = owner.GetComponent<TeamComponent>().teamIndex }.Fire();
      for (int i = 0; fireChildren && i < childrenCount; i++)
        ProjectileManager.instance.FireProjectile(childrenProjectilePrefab, position, Quaternion.Euler(0, 360f / childrenCount * i, 0), owner, damage.damage / 2, 0, damage.crit);
    }
  }
  public class ProjectileSingleTargetImpact : ProjectilePart {
    public bool alive = true;
    public void OnProjectileImpact(ProjectileImpactInfo impactInfo) =>
      On.H.A(On.RoR2.Projectile.ProjectileSingleTargetImpact.OnProjectileImpact, (self, info) => self.Impact(info))(this, impactInfo);
    // The first hit damages what it hit and ends the projectile.
    void Impact(ProjectileImpactInfo info) {
      if (!alive) return;
      alive = false;
      if (info.collider.TryGetComponent<HealthComponent>(out var health))
        health.TakeDamage(new() { attacker = projectileController.owner, damage = projectileDamage.damage, position = info.estimatedPointOfImpact });
    }
  }
  public static class Trajectory {
    // Gravity pulls down at 9.81 units per second squared.
    public static Vector3 CalculateInitialVelocityFromTime(Vector3 startPoint, Vector3 hitPoint, float time) {
      var d = (hitPoint - startPoint) / time;
      return new(d.x, d.y + 9.81f * time / 2, d.z);
    }
  }
}

namespace RoR2.ContentManagement {
  public class NamedAssetCollection<T> : List<T> { public void Add(T[] assets) => AddRange(assets); }
  public class ContentPack {
    public string identifier;
    public readonly NamedAssetCollection<GameObject> bodyPrefabs = new(), masterPrefabs = new();
    public readonly NamedAssetCollection<Type> entityStateTypes = new();
    public static void Copy(ContentPack src, ContentPack dest) {
      dest.identifier = src.identifier;
      dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
      dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
      dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
    }
  }
  public class ContentPackLoadInfo { public ContentPack contentPack = new(); }
  public class LoadStaticContentAsyncArgs {
    public float progress;
    public void ReportProgress(float progress) => this.progress = progress;
  }
  public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs {
    public ContentPack output;
    public HG.ReadOnlyArray<ContentPackLoadInfo> peerLoadInfos;
  }
  public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }
  public interface IContentPackProvider {
    string identifier { get; }
    IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
    IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
    IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
  }
  public static class ContentManager {
    public static Action<Action<IContentPackProvider>> collectContentPackProviders;
    // Each step runs for every provider before the next; all packs are each one's peers.
    public static ContentPack[] LoadContent() {
      var providers = new List<IContentPackProvider>();
      collectContentPackProviders?.Invoke(providers.Add);
      var peers = providers.Select(p => new ContentPackLoadInfo()).ToArray();
      foreach (var p in providers) Run(p.LoadStaticContentAsync(new()));
      for (int i = 0; i < providers.Count; i++) Run(providers[i].GenerateContentPackAsync(new() { output = peers[i].contentPack, peerLoadInfos = peers }));
      foreach (var p in providers) Run(p.FinalizeAsync(new()));
      MasterCatalog.masterPrefabs = peers.SelectMany(p => p.contentPack.masterPrefabs).ToArray();
      return peers.Select(p => p.contentPack).ToArray();
    }
    static void Run(IEnumerator steps) { while (steps.MoveNext()) { } }
  }
}

namespace EntityStates {
  public enum InterruptPriority { Any, Skill }
  public class EntityState {
    public EntityStateMachine outer;
    public float fixedAge;
    public GameObject gameObject => outer.gameObject;
    public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
    /// <summary>
    /// In this stub any running server counts as authority; the game checks the state machine's
    /// network authority instead.
    /// </summary>
    public bool isAuthority => NetworkServer.active;
    public virtual void OnEnter() { }
    public virtual void FixedUpdate() => fixedAge += GetDeltaTime();
    public virtual void OnExit() { }
    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    public float GetDeltaTime() => Time.fixedDeltaTime;
    public static void Destroy(Object obj) => Object.Destroy(obj);
    // Aims at the AI's current enemy.
    public Ray GetAimRay() {
      var body = characterBody;
      // The game builds the aim ray from the body's input bank, not from the AI's target as here.
      return new(body.aimOrigin, body.master.GetComponent<BaseAI>().currentEnemy.characterBody.corePosition - body.aimOrigin);
    }
    public Transform FindModelChild(string childName) => characterBody.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild(childName);
  }
  public class Idle : EntityState { }
  public class BaseState : EntityState {
    public float attackSpeedStat = 1, damageStat, critStat;
    public override void OnEnter() => (attackSpeedStat, damageStat, critStat) = (characterBody.attackSpeed, characterBody.damage, characterBody.crit);
    public bool RollCrit() => Util.CheckRoll(critStat, characterBody.master);
    // Ends the state once it has run for its duration.
    protected bool Done(float duration) {
      base.FixedUpdate();
      if (fixedAge < duration) return false;
      outer.SetNextStateToMain();
      return true;
    }
  }
}

namespace EntityStates.Mage.Weapon {
  public class Flamethrower : BaseState {
    public float baseFlamethrowerDuration = 2, tickFrequency = 4;
    public static string startAttackSoundString = "Play_mage_R_start", endAttackSoundString = "Play_mage_R_end";
    public static float force = 20, radius = 2, procCoefficientPerTick = 1, ignitePercentChance = 50;
    public static GameObject impactEffectPrefab;
  }
}

namespace EntityStates.Assassin2 {
  public class Hide : BaseState {
    public override void OnEnter() {
      base.OnEnter();
      characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, 3);
    }
    public override void FixedUpdate() => On.H.A(On.EntityStates.Assassin2.Hide.FixedUpdate, self => self.Done(3))(this);
  }
  public class ThrowShuriken : BaseState {
    public GameObject projectilePrefab = Addressables.LoadAssetAsync<GameObject>("AssassinShurikenProjectile.prefab").WaitForCompletion();
    public float damageCoefficient = 1.5f, force = 100;
  }
}

namespace EntityStates.MajorConstruct.Weapon {
  // The beam hits once, at the end of the state.
  public class FireLaser : BaseState {
    public GameObject laserPrefab = Addressables.LoadAssetAsync<GameObject>("LaserMajorConstruct.prefab").WaitForCompletion();
    GameObject laser;
    public override void OnEnter() => On.H.A(On.EntityStates.MajorConstruct.Weapon.FireLaser.OnEnter, self => self.Enter())(this);
    void Enter() {
      base.OnEnter();
      laser = Object.Instantiate(laserPrefab, characterBody.transform);
      Console.WriteLine($"laser {laser.name} scale {laser.transform.localScale.x:0.##}");
    }
    public void ModifyBullet(BulletAttack bulletAttack) => On.H.A(On.EntityStates.MajorConstruct.Weapon.FireLaser.ModifyBullet, (self, bullet) => { })(this, bulletAttack);
    public override void FixedUpdate() {
      if (!Done(1)) return;
      var ray = GetAimRay();
      var bullet = new BulletAttack { owner = gameObject, origin = ray.origin, aimVector = ray.direction, damage = damageStat, radius = 0.5f };
      ModifyBullet(bullet);
      bullet.Fire();
    }
    public override void OnExit() => Destroy(laser);
  }
}

namespace EntityStates.GolemMonster {
  public class ChargeLaser : BaseState {
    Transform muzzle;
    public override void OnEnter() {
      base.OnEnter();
      muzzle = FindModelChild("MuzzleLaser");
      Console.WriteLine($"{gameObject.name} charges a laser at {(muzzle ? muzzle.name : "no muzzle")}");
    }
    public override void FixedUpdate() {
      if (Done(1)) new BulletAttack { owner = gameObject, origin = muzzle ? muzzle.position : GetAimRay().origin, aimVector = GetAimRay().direction, damage = damageStat * 2, radius = 1 }.Fire();
    }
  }
}

namespace EntityStates.VoidBarnacle.Weapon {
  // Charges, then spits its bolt along the aim.
  public class ChargeFire : BaseState {
    public GameObject projectilePrefab = Addressables.LoadAssetAsync<GameObject>("VoidBarnacleBullet.prefab").WaitForCompletion();
    public override void FixedUpdate() {
      if (Done(0.5f)) ProjectileManager.instance.FireProjectile(projectilePrefab, GetAimRay().origin, Util.QuaternionSafeLookRotation(GetAimRay().direction), gameObject, damageStat, 0, RollCrit());
    }
  }
}

namespace EntityStates.VoidInfestor {
  // Latches onto the AI's current enemy and rides it.
  public class Infest : BaseState {
    public CharacterBody riddenBody;
    public override void OnEnter() => riddenBody = characterBody.master.GetComponent<BaseAI>().currentEnemy.characterBody;
  }
}
