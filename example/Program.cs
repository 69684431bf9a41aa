// Starts the plugin the way the game does, prints its variant pack, and fights each variant named.
// Usage: dotnet run --project example -- [--nw] [VARIANT ...]
using System;
using System.Linq;
using AlriFen;
using Example;
using RoR2;
using RoR2.CharacterAI;
using VariantDefs;

// --nw may appear anywhere among the arguments and makes the other variant plugin count as loaded.
var pack = Host.Start(args.Contains("--nw"));
Console.WriteLine($"Pack {Language.GetString(pack.nameToken)}: {Language.GetString(pack.descriptionToken)}");
// The icon's texture size and each variant's cachedName come from the loaded pack.
Console.WriteLine($"Icon {pack.icon.texture.width}x{pack.icon.texture.height}; {pack.characterVariantDefs.Count} variants: {string.Join(", ", pack.characterVariantDefs.Select(d => d.cachedName))}");
// Every argument other than --nw is taken as a variant name, in order.
var names = args.Where(a => a != "--nw").ToArray();
// Every name is checked before the first fight, so one unknown name stops the run with exit code
// 1.
if (names.FirstOrDefault(n => !Content.defsByName.ContainsKey(n)) is { } unknown) {
  Console.WriteLine($"Unknown variant {unknown}. Known variants: {string.Join(", ", Content.defsByName.Keys)}");
  return 1;
}
foreach (var name in names) {
  Console.WriteLine($"--- {name}{(Content.defsByName[name].isUnique ? " (unique)" : "")}");
  var body = Host.Spawn(name);
  var model = body.modelLocator.modelTransform;
  // The fight kills the body; its stats and items are printed afterwards.
  Host.Fight(body);
  Console.WriteLine($"{Language.GetString(body.baseNameToken)} {body.name}: health {body.maxHealth:0.#}, damage {body.damage:0.#}, attack speed {body.attackSpeed:0.##}, "
    + $"move speed {body.moveSpeed:0.##}, armor {body.armor:0.#}, scale {model.localScale.x:0.##}, ramp {(model.TryGetComponent<ColorRamp>(out var ramp) ? ramp.ramp.ToString() : "none")}");
  Console.WriteLine($"Items: {string.Join(", ", body.master.inventory.items.Select(i => $"{i.Key} x{i.Value}"))}");
  Console.WriteLine($"AI: {string.Join(", ", body.master.GetComponents<AISkillDriver>().Select(d => $"{d.skillSlot} {d.minDistance}-{d.maxDistance}{(d.shouldSprint ? " sprinting" : "")} under {d.maxUserHealthFraction} health"))}");
  // The same player fights every variant, so its health and buffs accumulate across the loop.
  Console.WriteLine($"Player health {Host.player.healthComponent.health:0.#}, buffs: {string.Join(", ", Host.player.activeBuffs.Select(b => b.name))}");
}
return 0;
