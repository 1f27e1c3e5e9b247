// Plays the game's and the mod loader's part for one level: starts the plugin, loads a scene,
// spawns enemies, kills an idol and an enemy, shows the end screen, and prints what the mod did.
// Settings come from Name=value arguments, e.g. ExtraRadiance=2 EnemyMultiplier=2 GameSpeed=1.5
using System;
using System.Linq;
using forcerad;
using UnityEngine;
using static ForceRadiance;

// Adding the plugin to an active object runs its Awake at once, which builds the settings, so the
// argument loop below can find their fields.
new GameObject("BepInEx").AddComponent<Plugin>();
foreach (string arg in args)
{
    // The limit of 2 keeps any later '=' inside the value; the name before it must match a public
    // static field of ConfigManager exactly.
    string[] pair = arg.Split('=', 2);
    object field = typeof(ConfigManager).GetField(pair[0]).GetValue(null);
    var value = field.GetType().GetField("value");
    // Enum settings are parsed by member name and the rest converted with the invariant culture,
    // so GameSpeed=1.5 gives 1.5f whatever the system locale.
    value.SetValue(field, value.FieldType.IsEnum ? Enum.Parse(value.FieldType, pair[1])
        : Convert.ChangeType(pair[1], value.FieldType, System.Globalization.CultureInfo.InvariantCulture));
}

// The managers exist before the scene loads and before any enemy spawns, so their Instance
// properties are already set when those steps run.
var managers = new GameObject("Managers");
managers.AddComponent<StatsManager>();
managers.AddComponent<AssistController>();
managers.AddComponent<TimeController>();
managers.AddComponent<BloodsplatterManager>();
SceneHelper.OnSceneLoaded();

var title = new GameObject("Title").AddComponent<DifficultyTitle>();
title.txt2 = title.gameObject.AddComponent<TMPro.TMP_Text>();
title.difficulty = "violent";
title.Check();
Console.WriteLine($"Difficulty title: {title.txt2.text}");

var level = new GameObject("Level");
// Each enemy sits under Level so the count below finds it, and Start is called by hand because
// nothing here runs frames.
EnemyIdentifier Spawn(EnemyType type, bool buffed)
{
    var go = new GameObject(type.ToString());
    go.transform.SetParent(level.transform, false);
    var eid = go.AddComponent<EnemyIdentifier>();
    eid.enemyType = type;
    eid.speedBuff = eid.healthBuff = eid.damageBuff = buffed;
    eid.Start();
    return eid;
}
var stalker = Spawn(EnemyType.Stalker, false);
var drone = Spawn(EnemyType.Drone, true);
var mindflayer = Spawn(EnemyType.Mindflayer, false);
// The idol is itself a stalker enemy, renamed, with the mindflayer as its target.
var idolEid = Spawn(EnemyType.Stalker, false);
idolEid.gameObject.name = "Idol";
var idol = idolEid.gameObject.AddComponent<Idol>();
idol.eid = idolEid;
idol.target = mindflayer;
idol.beam = idolEid.gameObject.AddComponent<LineRenderer>();
StatsManager.Instance.StartTimer();
Console.WriteLine($"Settings editable during the level: {ConfigManager.ExtraRadiance.interactable}");

// The idol dies first, then the drone, and one Update by hand then applies the time scale.
idol.Death();
drone.ProcessDeath();
TimeController.Instance.Update();

foreach (var eid in new[] { stalker, drone, mindflayer })
    Console.WriteLine($"{eid.enemyType}: speed x{eid.totalSpeedModifier:0.###}, health x{eid.totalHealthModifier:0.###}, "
        + $"damage x{eid.totalDamageModifier:0.###}, tier {(newRadiance.TryGetValue(eid, out float tier) ? tier.ToString() : "none")}");
// Inactive objects are counted too, and copies of the stalker are looked up by its instance ID.
Console.WriteLine($"Enemies in the level: {level.GetComponentsInChildren<EnemyIdentifier>(true).Length}, "
    + $"copies of the stalker: {(EnemyMultiplier.clones.TryGetValue(stalker.GetInstanceID(), out var copies) ? copies.Count : 0)}");
Console.WriteLine($"Time scale: {Time.timeScale}");

var rank = new GameObject("Rank").AddComponent<FinalRank>();
rank.extraInfo = rank.gameObject.AddComponent<TMPro.TMP_Text>();
rank.SetInfo(0, false);
Console.WriteLine("End screen:");
Console.WriteLine(rank.extraInfo.text);
