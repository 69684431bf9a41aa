/*
 * Drives the plugin end to end through Host: the host starts once, then each test spawns variants,
 * puts them into entity states, ticks them and reads the player's health, buffs, fired projectiles
 * and console output. All tests share one player, the static Time.time, Console.Out and the
 * content registries, so parallel runs are turned off below. The per-test constructor moves time
 * on and clears owned projectiles, so counts start from zero. Tests that change the catalogue or
 * add a plugin undo it in finally and load the content again.
 */
using System;
using System.IO;
using System.Linq;
using AlriFen;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.Assassin2;
using EntityStates.MajorConstruct.Weapon;
using EntityStates.VoidBarnacle.Weapon;
using EntityStates.VoidInfestor;
using Example;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using VAPI;
using VariantDefs;
using Xunit;
using Buffs = RoR2.RoR2Content.Buffs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plugin as the example's host loads it: each thing it does, then the rules those rest on.
public class PluginTests {
  /// <summary>
  /// Runs once, before the first test touches the class, so every test works in the same started
  /// host against the same player.
  /// </summary>
  static PluginTests() => Host.Start(false);
  static CharacterBody Player => Host.player;
  /// <summary>
  /// The asset the host registered under this key; the indexer throws if the key is missing, and
  /// the cast throws if the asset is not a GameObject.
  /// </summary>
  static GameObject Fireball => (GameObject)UnityEngine.AddressableAssets.Addressables.assets["RoR2/Base/Lemurian/Fireball.prefab"];

  /// <summary>
  /// xUnit builds a new instance for each test, so this runs before every test.
  /// </summary>
  public PluginTests() {
    Time.time += 60; // earlier buffs run out
    // Fired(null) matches every projectile with a live owner, so each test counts only what it
    // fires itself.
    foreach (var projectile in Fired(null)) UnityEngine.Object.Destroy(projectile.gameObject);
  }
  /// <summary>
  /// With an owner, keeps projectiles owned by that body's GameObject. With null, keeps any whose
  /// owner is set and not destroyed, through Object's bool conversion.
  /// </summary>
  static ProjectileController[] Fired(CharacterBody owner) =>
    Resources.FindObjectsOfTypeAll<ProjectileController>().Where(p => owner ? p.owner == owner.gameObject : p.owner).ToArray();
  /// <summary>
  /// The damage info carries only the attacker and the amount. The default of 1 leaves the victim
  /// alive; 1e6 is used below to kill.
  /// </summary>
  static void Hit(CharacterBody attacker, CharacterBody victim, float damage = 1) =>
    victim.healthComponent.TakeDamage(new() { attacker = attacker.gameObject, damage = damage });
  /// <summary>
  /// Spawns the variant, enters the state and runs the given ticks, then returns the body for Fired
  /// or further checks. With 0 ticks, only what the state does on entry is tested.
  /// </summary>
  static CharacterBody Run(string variant, Type state, int ticks) {
    var body = Host.Spawn(variant);
    Host.EnterState(body, state);
    Host.Tick(body, ticks);
    return body;
  }
  /// <summary>
  /// Captures all console writes while run executes and restores the old writer even when run
  /// throws, so a failing assert inside does not leave later tests writing into this buffer.
  /// </summary>
  static string Output(Action run) {
    var (console, output) = (Console.Out, new StringWriter());
    Console.SetOut(output);
    try { run(); } finally { Console.SetOut(console); }
    return output.ToString();
  }

  [Fact] public void StartSetsUpLoggerFolderLanguageHooksAndProvider() {
    Assert.Equal(Path.GetDirectoryName(typeof(Main).Assembly.Location), Main.PluginDirectory);
    // Log.Info puts a padded level and the plugin name ahead of the message; Trim drops the line
    // ending.
    Assert.Equal("[Info   :   AlriFen] x", Output(() => Log.Info("x")).Trim());
    Assert.Equal("Laser Node", Language.GetString("IXLADEX_VARIANT_LASERNODE"));
    Assert.NotNull(On.RoR2.EntityStateMachine.SetState);
    Assert.Contains(ContentManager.LoadContent(), pack => pack.identifier == "Ixladex.AlriFen");
  }

  [Fact] public void ContentPackRegistersTheFlamethrowerState() =>
    Assert.Contains(typeof(AlriFen.Flamethrower), ContentManager.LoadContent().Single(pack => pack.identifier == "Ixladex.AlriFen").entityStateTypes);

  [Fact] public void PackHasADefForEachEntryWhoseBodyIsLoaded() {
    var log = Output(() => Host.LoadContent());
    // Loading again replaces the pack rather than adding a second, since packs are kept by
    // identifier.
    var pack = VariantPackManager.variantPacks["Ixladex.AlriFen.IXLADEX_PACK"];
    // Order matters: the defs follow the catalogue order, leaving out entries whose body is
    // SwiftBody, and the log counts the added defs against all catalogue entries.
    Assert.Equal(VariantData.all.Where(v => v.body != "SwiftBody").Select(v => v.name), pack.characterVariantDefs.Select(d => d.cachedName));
    Assert.Contains("Added 22 of 25 variants", log);
    Assert.Equal(("AlriFen", 16), (Language.GetString(pack.nameToken), pack.icon.texture.width));
  }

  [Fact] public void SpecVapiCannotBuildIsLoggedAndSkipped() {
    var index = Array.FindIndex(VariantData.all, v => v.name == "Ixladex_Stalker");
    var spec = VariantData.all[index];
    // The stalker entry is rebuilt with 0 as its last argument so its def fails to build; the load
    // must log a skip and add one fewer, 21 of 25.
    VariantData.all[index] = new(spec.name, spec.body, spec.token, 0);
    try {
      var log = Output(() => Host.LoadContent());
      Assert.Contains("Skipping Ixladex_Stalker", log);
      Assert.Contains("Added 21 of 25 variants", log);
    } finally {
      // Puts the entry back and reloads so later tests see the full pack again.
      VariantData.all[index] = spec;
      Host.LoadContent();
    }
  }

  [Fact] public void OtherVariantPluginsTarredGipIsReused() {
    var theirs = Host.AddOtherVariantPlugin();
    try {
      // While the other plugin's TarredGip exists, the plugin builds none of its own and the name
      // map points at theirs.
      Assert.DoesNotContain(Host.LoadContent().characterVariantDefs, d => d.cachedName == "Ixladex_TarredGip");
      Assert.Same(theirs, Content.defsByName["Ixladex_TarredGip"]);
    } finally {
      // Undoes the registration and reloads so the plugin's own TarredGip returns for later tests.
      Chainloader.PluginInfos.Remove("com.Nebby.NW");
      UnityEngine.Object.Destroy(theirs);
      Host.LoadContent();
    }
  }

  [Fact] public void TarredGeepSplitsIntoTarredGips() {
    var gip = Content.defsByName["Ixladex_TarredGip"];
    // The TarredGeep relation lists the TarredGip in both child places, so both halves of a split
    // are tarred gips.
    Assert.Contains((Content.defsByName["Ixladex_TarredGeep"], gip, gip), GupVariantHelper.relations);
  }

  [Fact] public void SpawnedVariantGetsStatsScaleItemsNameAndAI() {
    var colossal = Host.Spawn("Ixladex_ColossalBeetle");
    // Scale is read on the model transform's x, since a variant multiplies the whole local scale.
    Assert.Equal((600f, 15f, 30f, 2.5f), (colossal.maxHealth, colossal.damage, colossal.armor, colossal.modelLocator.modelTransform.localScale.x));
    Assert.Equal(3, colossal.master.inventory.items["ArmorPlate"]);
    Assert.Equal("Colossal", Language.GetString(colossal.baseNameToken));
    // Assert.All also passes on an empty list, so these lines check every skill driver that is
    // present, not that there are any.
    Assert.All(Host.Spawn("Ixladex_CorruptedBeetle").master.GetComponents<AISkillDriver>(), d => Assert.True(d.shouldSprint));
    Assert.All(Host.Spawn("Ixladex_PrimalBeetle").master.GetComponents<AISkillDriver>(), d => Assert.Equal(float.PositiveInfinity, d.maxUserHealthFraction));
    // Only the flag is checked; a unique variant is applied with no others on the same spawn.
    Assert.True(Content.defsByName["Ixladex_NeverdieBeetle"].isUnique);
  }

  [Fact] public void RampGoesOnTheModelButNotOnElites() {
    // Runs the model's material update, which the plugin hooks, and reads the first shared
    // material it leaves on the renderer.
    Material Updated(CharacterBody body) {
      var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
      model.UpdateMaterials();
      return model.GetComponent<Renderer>().sharedMaterial;
    }
    var ramp = (Texture2D)Updated(Host.Spawn("Ixladex_HavocBeetle")).properties["_EliteRamp"];
    // Colours are compared as text at three decimals, so tiny float differences in the ramp do not
    // fail the test.
    Assert.Equal(new Color(0.75f, 0.47f, 0.85f).ToString(), ramp.GetPixel(15, 0).ToString());
    var elite = Host.Spawn("Ixladex_HavocBeetle");
    // The same variant marked elite must keep the ramp property off its material.
    elite.isElite = true;
    Assert.False(Updated(elite).HasProperty("_EliteRamp"));
  }

  /// <summary>
  /// A minimum of Infinity with a maximum of 60 is a range no distance falls in, so Secondary can
  /// never be chosen; Special matches only at exactly 40.
  /// </summary>
  [Fact] public void StalkerNeverPicksSecondaryAndKeepsToItsRange() =>
    Assert.Equal(["Primary 0-15", "Secondary Infinity-60", "Utility 0-40", "Special 40-40"],
      Host.Spawn("Ixladex_Stalker").master.GetComponents<AISkillDriver>().Select(d => $"{d.skillSlot} {d.minDistance}-{d.maxDistance}"));

  [Fact] public void LaserNodeFiresAGolemLaserFromItsMouth() {
    var barnacle = Host.Spawn("Ixladex_LaserNodeVoidBarnacleBody");
    var locator = barnacle.modelLocator.modelTransform.GetComponent<ChildLocator>();
    // An unknown child name gives -1, while MuzzleLaser resolves to the MuzzleMouth child.
    Assert.Equal(("MuzzleMouth", -1), (locator.FindChild("MuzzleLaser").name, locator.FindChildIndex("Nope")));
    Assert.Equal("MuzzleMouth", barnacle.aimOriginTransform.name);
    // EnterState returns the machine: ChargeFire on this variant ends up as the golem's
    // ChargeLaser, while Idle passes through unchanged.
    Assert.IsType<EntityStates.GolemMonster.ChargeLaser>(Host.EnterState(barnacle, typeof(ChargeFire)).state);
    Assert.IsType<Idle>(Host.EnterState(barnacle, typeof(Idle)).state);
  }

  [Fact] public void SwiftImpactBurstsItsBand() {
    // Each band is paired with the name of the one projectile its dive impact fires; Runald's null
    // expects none, which SingleOrDefault gives as null.
    foreach (var (band, projectile) in new[] { ("Kjaro", "FireTornado(Clone)"), ("Singularity", "ElementalRingVoidBlackHole(Clone)"), ("Runald", null) }) {
      Assert.Equal(projectile, Fired(Run($"Ixladex_{band}ER_SwiftBody", typeof(ER.States.Swift.DiveImpact), 0)).SingleOrDefault()?.name);
    }
    // The slow is checked once, after all three runs.
    Assert.True(Player.HasBuff(Buffs.Slow80));
  }

  [Fact] public void MortarSwapsLiftsLobsAndSpreadsItsShotsAndGunnerSpeedsItsOwn() {
    var shots = Fired(Run("Ixladex_Mortar", typeof(ChargeFire), 30));
    // Three distinct rotations among the shots show the spread.
    Assert.Equal(3, shots.Select(s => s.transform.rotation).Distinct().Count());
    // Every shot is a swapped-in spit, lifted to height 2, with its lob speed rounded to two
    // decimals and a fuse of 5.
    Assert.All(shots, s => Assert.Equal(("BeetleQueenSpit(Clone)", 2f, 14.19f, 5f), (s.name, s.transform.position.y, MathF.Round(s.speed, 2), s.fuse)));
    var gunner = Host.Spawn("Ixladex_Gunner");
    // A fireball fired through the manager with the gunner as owner gets the gunner's own
    // projectile speed, 80.
    ProjectileManager.instance.FireProjectile(Fireball, Vector3.zero, Quaternion.identity, gunner.gameObject, 1, 0, false);
    Assert.Equal(80, Fired(gunner).Single().speed);
  }

  [Fact] public void ExplosionsAndHitsSpawnTheImpactProjectileOncePerInterval() {
    var mortar = Run("Ixladex_Mortar", typeof(ChargeFire), 30);
    var spits = Fired(mortar).Select(s => s.GetComponent<ProjectileExplosion>()).ToArray();
    // Both detonations happen at the same Time.time, so only the first spawns the impact
    // projectile: 6 is the three shots plus the three spits of one impact.
    spits[0].DetonateServer();
    spits[1].DetonateServer();
    Assert.Equal(6, Fired(mortar).Length); // the impact projectile is itself swapped to three spits
    // Moving time on by 1 opens the next interval. 10 is those 6, plus the fireball itself (its
    // owner is the mortar), plus three spits from its hit on the player.
    Time.time += 1;
    var fireball = UnityEngine.Object.Instantiate(Fireball).GetComponent<ProjectileController>();
    fireball.owner = mortar.gameObject;
    fireball.GetComponent<ProjectileSingleTargetImpact>().OnProjectileImpact(new() { collider = Player.GetComponent<Collider>() });
    Assert.Equal(10, Fired(mortar).Length);
  }

  [Fact] public void GunnerFiresTintedVolleysAtThePlayerEveryInterval() {
    var gunner = Host.Spawn("Ixladex_Gunner");
    // Fifty ticks are enough for exactly one volley of three.
    Host.Tick(gunner, 50);
    var volley = Fired(gunner);
    Assert.Equal(3, volley.Length);
    // A dot product above 0.95 between each projectile's forward and the direction to the player
    // keeps its aim within about 18 degrees.
    Assert.All(volley, p => Assert.True(Vector3.Dot(p.transform.rotation * Vector3.forward, (Player.corePosition - p.transform.position).normalized) > 0.95f));
    // The tint is read from the light on each projectile's ghost.
    Assert.All(volley, p => Assert.Equal(new Color(0.3f, 0.9f, 0.5f), p.ghost.GetComponent<Light>().color));
  }

  [Fact] public void HitsGiveDotsAndTarAndRidingGivesDots() {
    // The four buffs come from three sources together: a gunner hit, a tarred gip hit and a leech
    // infesting for 30 ticks.
    Hit(Host.Spawn("Ixladex_Gunner"), Player);
    Hit(Host.Spawn("Ixladex_TarredGip"), Player);
    Run("Ixladex_Leech", typeof(Infest), 30);
    Assert.All(new[] { Buffs.OnFire, Buffs.Bleeding, Buffs.ClayGoo, Buffs.Blight }, buff => Assert.True(Player.HasBuff(buff)));
  }

  [Fact] public void BleedWithMaxStacksOneIsLeftAsIs() {
    var gunner = Host.Spawn("Ixladex_Gunner");
    Hit(gunner, Player);
    // The player is checked 3.5 s after the first hit and 1.5 s after the second: by then bleeding
    // is gone while burning remains.
    Time.time += 2;
    Hit(gunner, Player);
    Time.time += 1.5f;
    Assert.Equal((false, true), (Player.HasBuff(Buffs.Bleeding), Player.HasBuff(Buffs.OnFire)));
  }

  [Fact] public void LethalHitGivesNoDotsOrTar() {
    foreach (var attacker in new[] { "Ixladex_Gunner", "Ixladex_TarredGip" }) {
      var victim = Host.Spawn("Ixladex_HavocBeetle");
      // 1e6 damage kills the fresh victim outright, and it must end with no buffs at all.
      Hit(Host.Spawn(attacker), victim, 1e6f);
      Assert.Empty(victim.activeBuffs);
    }
  }

  [Fact] public void LeechBlastsThePlayerWhenItDies() {
    var health = Player.healthComponent.health;
    // The player's health drops only by the blast, 24, since the player deals the kill and nothing
    // else hits.
    Hit(Player, Host.Spawn("Ixladex_Leech"), 1e6f);
    Assert.Equal(health - 24, Player.healthComponent.health);
  }

  [Fact] public void StalkerThrowsShurikensWhileCloaked() {
    // Fired counts only the stalker's projectiles, so three show it kept throwing while in Hide.
    Assert.Equal(3, Fired(Run("Ixladex_Stalker", typeof(Hide), 200)).Length);
  }

  [Fact] public void OverseerFiresAWiderBeamAndEachScaleGetsItsOwn() {
    var overseer = Host.Spawn("Ixladex_Overseer");
    var output = Output(() => {
      Host.EnterState(overseer, typeof(FireLaser));
      // The width is checked right after entry, before any tick, on the single line renderer under
      // the body.
      Assert.Equal(2, overseer.GetComponentsInChildren<LineRenderer>().Single().widthMultiplier);
      Host.Tick(overseer, 60);
    });
    // The beam's hit is reported on the console, so its radius is read from the captured output.
    Assert.Contains("radius 2 hits CommandoBody", output);
    var wider = Host.Spawn("Ixladex_Overseer");
    wider.GetComponent<AttackTweaks>().attack = new() { beamScale = 3 }; // no catalogue entry has another scale
    Host.EnterState(wider, typeof(FireLaser));
    Assert.Equal(3, wider.GetComponentsInChildren<LineRenderer>().Single().widthMultiplier);
  }

  [Fact] public void LeechBlindsAndFogsThePlayerUnderItsDome() {
    var leech = Host.Spawn("Ixladex_Leech");
    var health = Player.healthComponent.health;
    Host.Tick(leech, 1);
    Assert.True(Player.HasBuff(DLC1Content.Buffs.Blinded) && Player.HasBuff(Buffs.VoidFogMild));
    // One tick costs 2000 × 0.025 × 0.5 = 25 health, compared to three decimals.
    Assert.Equal(health - 2000 * 0.025f * 0.5f, Player.healthComponent.health, 3);
    // The dome is the only renderer with two materials; its x scale is 30.
    Assert.Equal(30, leech.GetComponentsInChildren<Renderer>().Single(r => r.sharedMaterials.Length == 2).transform.localScale.x);
  }

  [Fact] public void OverseersGuardsSummonsAndSpawnsBecomeGunners() {
    var overseer = Host.Spawn("Ixladex_Overseer");
    // Counts every live body with the gunner name token, so gunners from earlier tests are in
    // before and only the difference is checked.
    int Gunners() => CharacterBody.readOnlyInstancesList.Count(b => b.baseNameToken == "IXLADEX_VARIANT_GUNNER");
    var before = Gunners();
    // SendMessage runs Start on the overseer's components, which must add two guards as gunners.
    overseer.gameObject.SendMessage("Start");
    Assert.Equal(before + 2, Gunners());
    var beetle = MasterCatalog.FindMasterPrefab("BeetleMaster");
    // A summon and a spawn card, both with the overseer as summoner, add one gunner each, for
    // before + 4.
    new MasterSummon { masterPrefab = beetle, summonerBodyObject = overseer.gameObject }.Perform();
    new SpawnCard { prefab = beetle }.DoSpawn(Vector3.zero, new() { summonerBodyObject = overseer.gameObject });
    Assert.Equal(before + 4, Gunners());
  }

  [Fact] public void ScorcherBreathesFireFromItsMouth() {
    var scorcher = Host.Spawn("Ixladex_Scorcher");
    var health = Player.healthComponent.health;
    // ChargeFire on the scorcher becomes the plugin's Flamethrower state, the one the content pack
    // registers.
    var machine = Host.EnterState(scorcher, typeof(ChargeFire));
    Assert.IsType<AlriFen.Flamethrower>(machine.state);
    Assert.Equal("MuzzleMouth", scorcher.GetComponentsInChildren<ScaleParticleSystemDuration>().Single().transform.parent.name);
    var output = Output(() => Host.Tick(scorcher, 110));
    // 110 ticks of breath cost the player 8 × 4.5 = 36 health, within three decimals.
    Assert.Equal(health - 8 * 4.5f, Player.healthComponent.health, 3);
    Assert.True(Player.HasBuff(Buffs.OnFire));
    // When the breath ends it plays its end sound and removes its effect again.
    Assert.Contains("sound Play_mage_R_end", output);
    Assert.Empty(scorcher.GetComponentsInChildren<ScaleParticleSystemDuration>());
  }

  [Fact] public void SecondVariantMergesIntoTheFirst() {
    var gunner = Host.Spawn("Ixladex_Gunner");
    // Applies a leech def and then a gunner def to an existing gunner; neither is unique, so both
    // run in order.
    VAPIUtils.TransformSpawnedInstanceIntoVariant(new() {
      spawnedInstance = gunner.master.gameObject, preassignedVariantDefs = [Content.defsByName["Ixladex_Leech"], Content.defsByName["Ixladex_Gunner"]]
    });
    var attack = gunner.GetComponent<AttackTweaks>().attack;
    // The merged attack keeps the leech's fog radius alongside the gunner's projectile speed and
    // extra fireball, with 3 dots in all.
    Assert.Equal((15f, 80f, "RoR2/Base/Lemurian/Fireball.prefab"), (attack.fogRadius, attack.projectileSpeed, attack.extraProjectile));
    Assert.Equal(3, attack.dots.Length);
  }
}
