// The host's part around the plugin, played on the stand-ins: the game's content and an enemy mod's
// Swift, BepInEx loading the plugin, the content load, VAPI spawning a variant, and a short fight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlriFen;
using BepInEx.Bootstrap;
using EntityStates.Assassin2;
using EntityStates.MajorConstruct.Weapon;
using EntityStates.VoidBarnacle.Weapon;
using EntityStates.VoidInfestor;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using VAPI;
using static RoR2BepInExPack.GameAssetPathsBetter;

namespace ER.States.Swift {
  // The enemy mod's Swift lands from its dive.
  public class DiveImpact: EntityStates.BaseState { }
}

namespace Example {
  public static class Host {
    /// <summary>
    /// These are the source packs: BuildGame fills game with the base bodies and swiftMod with
    /// Swift, and each Provider copies one of them at load time.
    /// </summary>
    static readonly ContentPack game = new() { identifier = "RoR2.BaseContent" }, swiftMod = new() { identifier = "ER" };
    // The skill state each body enters in a fight.
    static readonly Dictionary<string, Type> skills = new() {
      ["VoidBarnacleBody"] = typeof(ChargeFire), ["VoidBarnacleNoCastBody"] = typeof(ChargeFire), ["MajorConstructBody"] = typeof(FireLaser),
      ["Assassin2Body"] = typeof(Hide), ["VoidInfestorBody"] = typeof(Infest), ["ER_SwiftBody"] = typeof(ER.States.Swift.DiveImpact)
    };
    /// <summary>
    /// The player is spawned once in Start and reused by every fight, so its health and buffs carry
    /// over from one fight to the next.
    /// </summary>
    public static CharacterBody player;

    // Sets up the game, loads the plugin as BepInEx does and loads the content; returns the plugin's pack.
    public static VariantPack Start(bool otherVariantPlugin) {
      // This is set first because EntityState.isAuthority reads it, so every state reports having
      // authority.
      NetworkServer.active = true;
      // BuildGame must come before AddOtherVariantPlugin, whose def takes GipBody from
      // game.bodyPrefabs; First throws while that list is empty.
      BuildGame();
      // This runs before Main.Awake, so whatever Awake reads from Chainloader.PluginInfos already
      // holds that key.
      if (otherVariantPlugin) AddOtherVariantPlugin();
      // These are subscribed before the plugin starts, so these two providers come first among the
      // collected peers.
      ContentManager.collectContentPackProviders += add => { add(new Provider(game)); add(new Provider(swiftMod)); };
      new GameObject("BepInEx_Manager").AddComponent<Main>().Awake();
      var pack = LoadContent();
      // The player is spawned last because FindMasterPrefab finds nothing until LoadContent fills
      // MasterCatalog; CommandoMaster's Player team passes to the spawned body.
      player = new SpawnCard { prefab = MasterCatalog.FindMasterPrefab("CommandoMaster") }.DoSpawn(Vector3.zero, new()).spawnedInstance.GetComponent<CharacterMaster>().GetBody();
      return pack;
    }

    public static VariantPack LoadContent() {
      ContentManager.LoadContent();
      // This is null when no pack is registered under this key.
      return VariantPackManager.variantPacks.GetValueOrDefault("Ixladex.AlriFen.IXLADEX_PACK");
    }

    // The other variant plugin counts as loaded, with its own TarredGip def.
    public static CharacterVariantDef AddOtherVariantPlugin() {
      Chainloader.PluginInfos["com.Nebby.NW"] = new();
      return new() { name = "TarredGip", cachedName = "TarredGip", bodyPrefab = game.bodyPrefabs.First(b => b.name == "GipBody"), spawnRate = 1 };
    }

    // The director spawns the body's master near the player, and VAPI turns it into the variant.
    public static CharacterBody Spawn(string variant) {
      // Unknown names throw here; Program checks them before calling.
      var def = Content.defsByName[variant];
      // This uses AddBody's naming rule, e.g. VoidBarnacleBody gives VoidBarnacleMaster.
      var card = new SpawnCard { prefab = MasterCatalog.FindMasterPrefab(def.bodyPrefab.name.Replace("Body", "Master")) };
      var master = card.DoSpawn(new Vector3(0, 0, 6), new()).spawnedInstance;
      VAPIUtils.TransformSpawnedInstanceIntoVariant(new() { spawnedInstance = master, preassignedVariantDefs = [def] });
      // Every skill state's GetAimRay reads this target, so it must be set before the body runs a
      // state.
      master.GetComponent<BaseAI>().currentEnemy.characterBody = player;
      return master.GetComponent<CharacterMaster>().GetBody();
    }

    /// <summary>
    /// Each tick advances Time.time first, so buff expiry compares against the new time. It then
    /// steps the body's state machine and refreshes the model's materials.
    /// </summary>
    public static void Tick(CharacterBody body, int ticks) {
      for (int i = 0; i < ticks; i++) {
        Time.time += Time.fixedDeltaTime;
        body.gameObject.SendMessage("FixedUpdate");
        body.modelLocator.modelTransform.gameObject.SendMessage("LateUpdate");
      }
    }

    public static EntityStateMachine EnterState(CharacterBody body, Type state) {
      var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
      machine.SetState(EntityStateCatalog.InstantiateState(state));
      Console.WriteLine($"{body.name} enters {state.Name}: its state is {machine.state.GetType().Name}");
      return machine;
    }

    // Every projectile in flight reaches the player, hits or explodes there, and is gone.
    public static void LandProjectiles() {
      // FindObjectsOfTypeAll also returns the prefabs, which have no owner; only fired instances
      // get one. The array is fixed when the loop starts, so any children an explosion fires here
      // wait for the next call.
      foreach (var projectile in Resources.FindObjectsOfTypeAll<ProjectileController>().Where(p => p.owner)) {
        projectile.transform.position = player.corePosition;
        if (projectile.TryGetComponent<ProjectileSingleTargetImpact>(out var impact))
          impact.OnProjectileImpact(new() { collider = player.GetComponent<Collider>(), estimatedPointOfImpact = player.corePosition });
        // The blast, radius 5 unless changed, hits every body near the player that is not on the
        // owner's team.
        if (projectile.TryGetComponent<ProjectileExplosion>(out var explosion)) explosion.DetonateServer();
        UnityEngine.Object.Destroy(projectile.gameObject);
      }
    }

    public static void Fight(CharacterBody body) {
      // Start enters Idle, so it must run before the skill state; otherwise it would replace that
      // state.
      body.gameObject.SendMessage("Start");
      // This strips Unity's clone suffix, e.g. VoidBarnacleBody(Clone) becomes VoidBarnacleBody;
      // bodies with no entry skip their skill.
      if (skills.TryGetValue(body.name.Replace("(Clone)", ""), out var skill)) {
        EnterState(body, skill);
        // These ticks cover the states' lengths in fixedAge: ChargeFire fires after 0.5, FireLaser
        // after 1, and Hide ends after 3; Infest never ends.
        Tick(body, 150);
      }
      // Nothing moves the fireball; it reaches the player only in LandProjectiles.
      ProjectileManager.instance.FireProjectile((GameObject)Addressables.assets["RoR2/Base/Lemurian/Fireball.prefab"], body.aimOrigin,
        Util.QuaternionSafeLookRotation(player.corePosition - body.aimOrigin), body.gameObject, body.damage, 0, false);
      LandProjectiles();
      player.healthComponent.TakeDamage(new() { attacker = body.gameObject, damage = body.damage });
      // With the body as summoner, the Beetle joins the variant's team.
      new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("BeetleMaster"), position = body.corePosition + Vector3.up * 4, summonerBodyObject = body.gameObject }.Perform();
      Tick(body, 100);
      // This lands whatever was fired since, including children of the first explosions.
      LandProjectiles();
      // Ten times current health, e.g. 2000 against 200, kills in one hit under the stub's plain
      // subtraction and raises onCharacterDeathGlobal.
      body.healthComponent.TakeDamage(new() { attacker = player.gameObject, damage = body.healthComponent.health * 10 });
    }

    /// <summary>
    /// Asset keys must match exactly what the skill states load, e.g. ChargeFire's
    /// VoidBarnacleBullet.prefab, which has no path.
    /// </summary>
    static void BuildGame() {
      var ghost = new GameObject("FireballGhost");
      ghost.AddComponent<Renderer>().sharedMaterial = new("matFireball", "_TintColor", "_RemapTex");
      ghost.AddComponent<Light>();
      // ProjectileController.Start instantiates this ghost under each fired fireball.
      Projectile("RoR2/Base/Lemurian/Fireball.prefab").GetComponent<ProjectileController>().ghostAssetOrDirectReference.directRef = ghost;
      Projectile("RoR2/Base/Beetle/BeetleQueenSpit.prefab", true).AddComponent<Rigidbody>().useGravity = true;
      foreach (var key in new[] { "RoR2/Base/Beetle/BeetleQueenAcid.prefab", RoR2_Base_ElementalRings.FireTornado_prefab, RoR2_DLC1_ElementalRingVoid.ElementalRingVoidBlackHole_prefab })
        Projectile(key, true);
      Projectile("VoidBarnacleBullet.prefab");
      Projectile("AssassinShurikenProjectile.prefab");
      var flames = Asset(RoR2_Base_Drones.DroneFlamethrowerEffect_prefab);
      flames.AddComponent<DestroyOnTimer>();
      flames.AddComponent<ScaleParticleSystemDuration>();
      Asset(RoR2_Base_ElementalRings.IceRingExplosion_prefab);
      Asset("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
      new GameObject("LaserBeam").AddComponent<LineRenderer>().transform.SetParent(Asset("LaserMajorConstruct.prefab").transform);
      foreach (var key in new[] { RoR2_DLC1_VoidCamp.matVoidCampSphereSubtle_mat, RoR2_DLC1_VoidCamp.matVoidCampSphereBackface_mat })
        Addressables.assets[key] = new Material(Path.GetFileNameWithoutExtension(key));

      AddBody(game, "CommandoBody", 2000, TeamIndex.Player);
      foreach (var name in new[] { "BeetleBody", "GipBody", "GeepBody", "MinorConstructBody", "MajorConstructBody", "Assassin2Body", "VoidInfestorBody" })
        AddBody(game, name, 200, TeamIndex.Monster);
      AddBody(game, "VoidBarnacleBody", 200, TeamIndex.Monster, "MuzzleMouth");
      AddBody(game, "VoidBarnacleNoCastBody", 200, TeamIndex.Monster, "MuzzleMouth");
      AddBody(swiftMod, "ER_SwiftBody", 150, TeamIndex.Monster);
    }

    /// <summary>
    /// The object is named after the key's file, e.g. Fireball for
    /// RoR2/Base/Lemurian/Fireball.prefab, and it replaces any asset already at that key.
    /// </summary>
    static GameObject Asset(string key) => (GameObject)(Addressables.assets[key] = new GameObject(Path.GetFileNameWithoutExtension(key)));

    static GameObject Projectile(string key, bool explodes = false) {
      var projectile = Asset(key);
      projectile.AddComponent<ProjectileController>();
      projectile.AddComponent<ProjectileDamage>();
      projectile.AddComponent(explodes ? typeof(ProjectileExplosion) : typeof(ProjectileSingleTargetImpact));
      return projectile;
    }

    // A body prefab with its model and the model's children, and its master prefab with AI skill drivers.
    static void AddBody(ContentPack pack, string name, float health, TeamIndex team, params string[] children) {
      var body = new GameObject(name);
      var character = body.AddComponent<CharacterBody>();
      (character.maxHealth, character.baseNameToken) = (health, name);
      // The prefab's health stays zero until CharacterMaster.Spawn sets it to maxHealth;
      // single-target impacts look for the Collider.
      foreach (var type in new[] { typeof(TeamComponent), typeof(HealthComponent), typeof(EntityStateMachine), typeof(Collider) }) body.AddComponent(type);
      var model = new GameObject("mdl" + name);
      model.transform.SetParent(body.transform);
      model.AddComponent<CharacterModel>().body = character;
      model.AddComponent<Renderer>().sharedMaterial = new("mat" + name);
      // One new child is made per name, in order, and FindModelChild finds it by name.
      model.AddComponent<ChildLocator>().children = children.Select(child => new GameObject(child).transform).ToArray();
      foreach (var child in model.GetComponent<ChildLocator>().children) {
        child.SetParent(model.transform);
        child.localPosition = new(0, 1.5f, 0.5f);
      }
      body.AddComponent<ModelLocator>().modelTransform = model.transform;

      var master = new GameObject(name.Replace("Body", "Master"));
      (master.AddComponent<CharacterMaster>().bodyPrefab, master.GetComponent<CharacterMaster>().teamIndex) = (body, team);
      master.AddComponent<BaseAI>();
      master.AddComponent<Inventory>();
      // An infinite health limit lets a driver act at any health.
      var any = float.PositiveInfinity;
      // Only Utility has a health limit, acting at half health or below; distances are in units,
      // e.g. Secondary acts from 10 to 60.
      foreach (var (slot, min, max, lowHealth) in new[] { (SkillSlot.Primary, 0, 15, any), (SkillSlot.Secondary, 10, 60, any), (SkillSlot.Utility, 0, 30, 0.5f), (SkillSlot.Special, 60, 120, any) }) {
        var driver = master.AddComponent<AISkillDriver>();
        (driver.skillSlot, driver.minDistance, driver.maxDistance, driver.maxUserHealthFraction) = (slot, min, max, lowHealth);
      }
      pack.bodyPrefabs.Add([body]);
      pack.masterPrefabs.Add([master]);
    }

    sealed class Provider(ContentPack pack): IContentPackProvider {
      public string identifier => pack.identifier;
      public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
      public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
        // The output shares the source's prefab objects and identifier, so Swift's loaded pack is
        // identified as ER.
        ContentPack.Copy(pack, args.output);
        yield break;
      }
      public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
  }
}
