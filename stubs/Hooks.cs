// Stand-in for MMHOOK's generated On.* hooks: each hook is a delegate that subscribers add to with +=,
// and the stand-in game's method runs through every subscriber, the last added outermost, around its own body.
using System;
using System.Linq;
using EntityState = EntityStates.EntityState;
using FireLaserState = EntityStates.MajorConstruct.Weapon.FireLaser;
using HideState = EntityStates.Assassin2.Hide;
using Projectiles = RoR2.Projectile;

namespace On {
  static class H {
    static T[] Subscribers<T>(Delegate hooks) => hooks?.GetInvocationList().Cast<T>().ToArray() ?? [];
    internal static Action<S> A<S>(Action<Action<S>, S> hooks, Action<S> orig) =>
      Subscribers<Action<Action<S>, S>>(hooks).Aggregate(orig, (inner, hook) => self => hook(inner, self));
    internal static Action<S, T> A<S, T>(Action<Action<S, T>, S, T> hooks, Action<S, T> orig) =>
      Subscribers<Action<Action<S, T>, S, T>>(hooks).Aggregate(orig, (inner, hook) => (self, arg) => hook(inner, self, arg));
    internal static Func<S, T, R> F<S, T, R>(Func<Func<S, T, R>, S, T, R> hooks, Func<S, T, R> orig) =>
      Subscribers<Func<Func<S, T, R>, S, T, R>>(hooks).Aggregate(orig, (inner, hook) => (self, arg) => hook(inner, self, arg));
  }
  /// <summary>
  /// Each hook here is a public delegate field that can be read or assigned outright; in MMHOOK it
  /// is an event that only takes += and -=.
  /// </summary>
  public static class ChildLocator {
    public static Func<Func<global::ChildLocator, string, int>, global::ChildLocator, string, int> FindChildIndex_string;
  }
}

namespace On.RoR2 {
  public static class EntityStateMachine {
    public static Action<Action<global::RoR2.EntityStateMachine, EntityState>, global::RoR2.EntityStateMachine, EntityState> SetState;
  }
  public static class HealthComponent {
    public static Action<Action<global::RoR2.HealthComponent, global::RoR2.DamageInfo>, global::RoR2.HealthComponent, global::RoR2.DamageInfo> TakeDamage;
  }
  public static class CharacterModel {
    public static Action<Action<global::RoR2.CharacterModel>, global::RoR2.CharacterModel> UpdateMaterials;
  }
}

namespace On.RoR2.Projectile {
  public static class ProjectileExplosion {
    public static Action<Action<Projectiles.ProjectileExplosion>, Projectiles.ProjectileExplosion> DetonateServer;
  }
  public static class ProjectileSingleTargetImpact {
    public static Action<Action<Projectiles.ProjectileSingleTargetImpact, Projectiles.ProjectileImpactInfo>, Projectiles.ProjectileSingleTargetImpact,
      Projectiles.ProjectileImpactInfo> OnProjectileImpact;
  }
  public static class ProjectileController {
    public static Action<Action<Projectiles.ProjectileController>, Projectiles.ProjectileController> Start;
  }
  public static class ProjectileManager {
    public static Action<Action<Projectiles.ProjectileManager, Projectiles.FireProjectileInfo>, Projectiles.ProjectileManager,
      Projectiles.FireProjectileInfo> FireProjectile_FireProjectileInfo;
  }
}

namespace On.EntityStates.Assassin2 {
  public static class Hide {
    public static Action<Action<HideState>, HideState> FixedUpdate;
  }
}

namespace On.EntityStates.MajorConstruct.Weapon {
  public static class FireLaser {
    public static Action<Action<FireLaserState>, FireLaserState> OnEnter;
    public static Action<Action<FireLaserState, global::RoR2.BulletAttack>, FireLaserState, global::RoR2.BulletAttack> ModifyBullet;
  }
}
