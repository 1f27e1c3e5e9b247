// One test a feature, each through the plugin as the loader starts it and the game's own calls.
using System.Collections;
using System.Linq;
using forcerad;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static ForceRadiance;

/// <summary>
/// Checks each feature of the mod end to end: every test starts from a fresh scene, sets
/// ConfigManager values, drives the game's own objects (enemies, idols, titles, end screens, waves)
/// and reads the results from the ForceRadiance tables, EnemyMultiplier.clones or the game fields
/// the mod writes. Settings must be in place before the Start or Setup call that reads them, which
/// is why several enemies are spawned with start: false, given game buffs and then started by hand.
/// Stat checks use the game's curve for tiers above 1, 1.5 × (0.75 + tier / 4).
/// </summary>
public class FeatureTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with default settings, new
    /// managers and emptied tables.
    /// </summary>
    public FeatureTests() => Host.NewScene();

    /// <summary>
    /// True only when the edit warning shows and all five controls are disabled at once; a single
    /// control left interactable counts as unlocked.
    /// </summary>
    static bool Locked() =>
        !ConfigManager.EditWarning.hidden && !ConfigManager.ExtraRadiance.interactable && !ConfigManager.AdditiveRadiance.interactable
        && !ConfigManager.ExtraDifficultyPanel.interactable && !ConfigManager.IdolsPanel.interactable && !ConfigManager.BalanceTweaksPanel.interactable;

    [Fact]
    public void StartBuildsSettingsAndAppliesEveryPatch()
    {
        Assert.NotNull(ConfigManager.config);
        // Twenty methods in total carry patches once the plugin has started, and UpdateBuffs is
        // one that has the forcerad owner.
        Assert.Equal(20, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("forcerad", Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyIdentifier), "UpdateBuffs")).Owners);
    }

    [Fact]
    public void SpawnAddsExtraRadiance()
    {
        // Speed tier 4 is the buff's counted tier 1, plus 2 from ExtraRadiance, plus 1 from
        // ExtraSpeed. Health has no buff, so its tier is 2.
        ConfigManager.ExtraRadiance.value = 2;
        ConfigManager.ExtraSpeed.value = 1;
        var eid = Host.Spawn(EnemyType.Stalker, start: false);
        eid.speedBuff = true;
        eid.Start();

        // The glow tier is 4, the same as the speed tier. The modifiers follow the curve: speed
        // 1.5 × (0.75 + 1) = 2.625 and health 1.5 × (0.75 + 0.5) = 1.875, while damage stays at
        // 1.5.
        Assert.Equal(4f, newRadiance[eid]);
        Assert.Equal(1.5f * (0.75f + 4 / 4f), eid.totalSpeedModifier, 4);
        Assert.Equal(1.5f * (0.75f + 2 / 4f), eid.totalHealthModifier, 4);
        Assert.Equal(1.5f, eid.totalDamageModifier, 4);
    }

    /// <summary>
    /// Builds the smallest EnemySimplifier that can glow: a two-submesh mesh whose submesh 1 is
    /// excluded from radiance, so only submesh 0 should be drawn.
    /// </summary>
    static (EnemySimplifier, SkinnedMeshRenderer) Glowing(EnemyIdentifier eid)
    {
        var rend = eid.gameObject.AddComponent<SkinnedMeshRenderer>();
        rend.sharedMesh = new Mesh { subMeshCount = 2 };
        var simplifier = eid.gameObject.AddComponent<EnemySimplifier>();
        simplifier.eid = eid;
        simplifier.enemyRootTransform = eid.transform;
        simplifier.player = new GameObject("Player");
        simplifier.oman = new GameObject("Options").AddComponent<OptionsManager>();
        simplifier.meshrenderer = rend;
        simplifier.matList = new[] { new Material() };
        simplifier.materialDict[EnemySimplifier.MaterialState.Original] = simplifier.matList[0];
        simplifier.radiantSubmeshesToIgnore.Add(1);
        return (simplifier, rend);
    }

    [Fact]
    public void GlowIsRecolouredForTheTier()
    {
        ConfigManager.ExtraRadiance.value = 2;
        ConfigManager.CustomColors.value = true;
        var (simplifier, rend) = Glowing(Host.Spawn(EnemyType.Stalker));
        simplifier.SetOutline(true);

        DoubleRender glow = simplifier.radianceEffect;
        // With CustomColors on, the effect gets a material of its own rather than the shared
        // radiantBuff, and that material's buff texture holds tier 2's secondary colour.
        Assert.NotSame(PostProcessV2_Handler.Instance.radiantBuff, glow.radiantMat);
        var tex = (Texture2D)glow.radiantMat.GetTexture("_BuffTex");
        Host.Near(ConfigManager.Color2[2].value, tex.GetPixels(0, 0, 1, 1, 0)[0]);
        // The single draw is renderer, material and submesh 0, which shows that the ignored
        // submesh 1 was skipped.
        Assert.Equal((rend, glow.radiantMat, 0), Assert.Single(glow.cb.draws));
    }

    [Fact]
    public void GlowKeepsTheGameColoursWithoutCustomColors()
    {
        ConfigManager.ExtraRadiance.value = 2;
        var (simplifier, _) = Glowing(Host.Spawn(EnemyType.Stalker));
        simplifier.SetOutline(true);
        // Without CustomColors the effect reuses the game's shared material itself.
        Assert.Same(PostProcessV2_Handler.Instance.radiantBuff, simplifier.radianceEffect.radiantMat);

        // A new tier removes the effect on one pass and builds it again on the next.
        ConfigManager.Baseline.value = 0;
        newRadiance[simplifier.eid] = 3;
        simplifier.SetOutline(false);
        Assert.True(simplifier.radianceEffect == null);
        simplifier.SetOutline(false);
        Assert.Equal(3f, currentRadiance[simplifier.eid]);
        Assert.True(simplifier.radianceEffect != null);
    }

    [Fact]
    public void DifficultyTitleAndPresenceNamesShowTheSettings()
    {
        ConfigManager.ExtraRadiance.value = 2;
        ConfigManager.ForceSand.value = true;
        ConfigManager.GameSpeed.value = 1.5f;
        var title = new GameObject("Title").AddComponent<DifficultyTitle>();
        title.txt2 = title.gameObject.AddComponent<TMPro.TMP_Text>();
        title.difficulty = "violent";
        title.Check();
        // The title carries +2 for the tier, S for forced sand and x1.5 for the game speed.
        Assert.Equal("--VIOLENT+2S x1.5 --", title.txt2.text);

        var presence = new GameObject("Presence").AddComponent<PresenceController>();
        presence.diffNames = new[] { "Easy", "Hard" };
        presence.Start();
        Assert.Equal(new[] { "Easy +2S x1.5", "Hard +2S x1.5" }, presence.diffNames);
    }

    [Fact]
    public void EndScreenListsTheSettingsAndUnlocks()
    {
        ConfigManager.ExtraRadiance.value = 2;
        ConfigManager.ExtraSpeed.value = 1;
        ConfigManager.GameSpeed.value = 2;
        ConfigManager.ForceSand.value = true;
        StatsManager.Instance.StartTimer();
        var rank = new GameObject("Rank").AddComponent<FinalRank>();
        rank.extraInfo = rank.gameObject.AddComponent<TMPro.TMP_Text>();
        rank.SetInfo(0, false);

        string text = rank.extraInfo.text;
        // The game's own bonus lines come first, and the mod's coloured lines follow them.
        Assert.StartsWith("+ NO RESTARTS (+500 PTS)\n+ NO DAMAGE (+5000 PTS)\n+ <color=#", text);
        // The R takes the tier's primary colour and the 2 takes its secondary colour, both from
        // palette entry 2.
        Assert.Contains(string.Format("<color=#{0}>R</color>", ColorUtility.ToHtmlStringRGB(ConfigManager.Color1[2].value)), text);
        Assert.Contains(string.Format("<color=#{0}>2</color>\r\n", ColorUtility.ToHtmlStringRGB(ConfigManager.Color2[2].value)), text);
        Assert.Contains("<color=#55ccff>SPD +1</color> <color=#44ee66>HP +0</color>", text);
        Assert.EndsWith("GAMESPEED x2</color>\r\n+ <color=#f9dd75>SANDED</color>\r\n", text);
        // After the end screen is shown, the settings are unlocked again even though the timer was
        // started.
        Assert.True(ConfigManager.EditWarning.hidden && ConfigManager.IdolsPanel.interactable);
    }

    [Fact]
    public void SettingsLockWhileTheTimerRunsWithoutCheats()
    {
        Assert.False(Locked());
        // A running timer locks the settings, turning cheats on unlocks them, and they lock again
        // only once cheats are off and a scene has loaded.
        StatsManager.Instance.StartTimer();
        Assert.True(Locked());
        new GameObject("Cheats").AddComponent<CheatsController>().ActivateCheats();
        Assert.False(Locked());
        AssistController.Instance.cheatsEnabled = false;
        SceneHelper.OnSceneLoaded();
        Assert.True(Locked());
    }

    [Fact]
    public void GameSpeedSetsTheTimeScale()
    {
        ConfigManager.GameSpeed.value = 2;
        TimeController.Instance.timeScaleModifier = 0.5f;
        TimeController.Instance.Update();
        // Time.timeScale is the 0.5 modifier times GameSpeed 2, while the controller's own
        // timeScale reads 2.
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(2f, TimeController.Instance.timeScale);
    }

    [Fact]
    public void ForcedSandSandsAllButPuppets()
    {
        ConfigManager.ForceSand.value = true;
        // The puppet flag has to be set before Start, because the sand decision is made there.
        var puppet = Host.Spawn(EnemyType.Stalker, start: false);
        puppet.puppet = true;
        puppet.Start();
        Assert.True(Host.Spawn(EnemyType.Stalker).sandified);
        Assert.False(puppet.sandified);
    }

    /// <summary>
    /// Makes the idol out of a spawned enemy so that it has entries of its own; the name parameter
    /// lets a test give it a name the mod skips, as "Idol exclude" does below.
    /// </summary>
    static Idol IdolOn(EnemyIdentifier target, string name = "Idol")
    {
        var eid = Host.Spawn(EnemyType.Stalker);
        eid.gameObject.name = name;
        var idol = eid.gameObject.AddComponent<Idol>();
        idol.eid = eid;
        idol.target = target;
        idol.beam = eid.gameObject.AddComponent<LineRenderer>();
        return idol;
    }

    [Fact]
    public void IdolDeathMovesItsTierToTheTarget()
    {
        ConfigManager.ExtraRadiance.value = 2;
        var target = Host.Spawn(EnemyType.Stalker);
        var idol = IdolOn(target);
        idol.Death();

        // When the idol dies, its own entry is dropped and its ExtraRadiance 2 reaches the target
        // as a health bonus, so the target's glow rises from 2 to 4.
        Assert.True(idol.dead && idol.eid.dead);
        Assert.False(extraRadiance.ContainsKey(idol.eid));
        Assert.Equal(2f, extraIdolRadiance[target].health);
        Assert.Equal(4f, newRadiance[target]);

        var untouched = Host.Spawn(EnemyType.Stalker);
        var excluded = IdolOn(untouched, "Idol exclude");
        excluded.Death();
        Assert.True(excluded.dead);
        // The excluded idol still dies but hands no bonus to its target.
        Assert.False(extraIdolRadiance.ContainsKey(untouched));
    }

    [Fact]
    public void IdolWithExtraHitsSurvivesAndBleeds()
    {
        ConfigManager.ExtraRadiance.value = 2;
        ConfigManager.ExtraHits.value = true;
        var target = Host.Spawn(EnemyType.Stalker);
        var idol = IdolOn(target);
        var zone = new GameObject("Zone").AddComponent<GoreZone>();
        zone.goreZone = zone.transform;
        // The idol sits under the GoreZone, so the blood it spawns can be found among the zone's
        // children.
        idol.transform.SetParent(zone.transform, false);
        idol.eid.health = 999;
        idol.Death();

        // With ExtraHits the first Death call costs one tier instead of killing: the idol's extra
        // health falls from 2 to 1, and the target's idol bonus falls to health 1 and speed 2/3.
        Assert.False(idol.dead || idol.eid.dead);
        Assert.Equal(2000f / 3, idol.eid.health, 2);
        Assert.Equal(1f, extraRadiance[idol.eid].health);
        Assert.Equal(1f, extraIdolRadiance[target].health);
        Assert.Equal(2f / 3, extraIdolRadiance[target].speed, 4);
        var gore = zone.gameObject.GetComponentsInChildren<Bloodsplatter>(true);
        Assert.Equal(3, gore.Length);
        Assert.All(gore, g => Assert.True(g.ready && g.gameObject.activeInHierarchy));

        // Game tiers pay for the share the mod's tier lacks, so this idol falls on the second hit.
        ConfigManager.ExtraRadiance.value = 0;
        var buffed = IdolOn(target);
        buffed.transform.SetParent(zone.transform, false);
        buffed.eid.speedBuff = buffed.eid.healthBuff = buffed.eid.damageBuff = true;
        // Game tier 1 on all three stats, with ExtraRadiance 0, leaves starting speed and damage
        // at 0.5 each, and the idol survives one hit before dying on the second.
        buffed.eid.radianceTier = 1;
        buffed.eid.health = 999;
        buffed.Death();
        Assert.False(buffed.dead);
        Assert.Equal(0.5f, startingRadiance[buffed.eid].speed);
        Assert.Equal(0.5f, startingRadiance[buffed.eid].damage);
        buffed.Death();
        Assert.True(buffed.dead);
    }

    [Fact]
    public void DeathcatcherHandsItsTierToPuppets()
    {
        ConfigManager.ExtraRadiance.value = 2;
        var room = new GameObject("Room");
        var catcherEid = Host.Spawn(EnemyType.Stalker, room.transform, start: false);
        catcherEid.speedBuff = true;
        catcherEid.radianceTier = 3;
        catcherEid.Start();
        var catcher = catcherEid.gameObject.AddComponent<Deathcatcher>();
        catcher.eid = catcherEid;
        var dead = Host.Spawn(EnemyType.Drone, start: false);
        var caught = new CaughtEnemy { position = new Vector3(1, 2, 3), savedEnemy = new SavedEnemy { Spawnable = new SpawnableObject { gameObject = dead.gameObject } } };
        catcher.deadCaughtEnemies.Add(caught);

        IEnumerator respawn = catcher.RespawnPuppets();
        // Running the coroutine to its end with MoveNext ignores its yields, so the puppet exists
        // once the loop finishes.
        while (respawn.MoveNext()) { }

        var puppet = caught.puppet.GetComponent<EnemyIdentifier>();
        Assert.True(puppet.puppet);
        Assert.Same(room.transform, puppet.transform.parent);
        // Speed tier 5 is the catcher's game tier 3 plus ExtraRadiance 2, and the puppet receives
        // it as both its speed tier and its glow tier. It is also placed under the catcher's room.
        Assert.Equal(5f, extraRadiance[puppet].speed);
        Assert.Equal(5f, newRadiance[puppet]);

        // While it spawns, a puppet is held nearly still and has half the health multiplier.
        puppet.UpdateBuffs();
        // Speed 1.5 × (0.75 + 1.25) × 0.01 = 0.03; health 1.5 × (0.75 + 0.5) / 2 = 0.9375.
        Assert.Equal(1.5f * (0.75f + 5 / 4f) * 0.01f, puppet.totalSpeedModifier, 4);
        Assert.Equal(1.5f * (0.75f + 2 / 4f) / 2, puppet.totalHealthModifier, 4);
    }

    [Fact]
    public void DeathAndSceneLoadDropTheEntries()
    {
        ConfigManager.ExtraRadiance.value = 1;
        var dying = Host.Spawn(EnemyType.Stalker);
        var other = Host.Spawn(EnemyType.Stalker);
        dying.ProcessDeath();
        // Death removes the dying enemy from all three tables but leaves the other enemy's entries
        // untouched.
        Assert.False(extraRadiance.ContainsKey(dying) || startingRadiance.ContainsKey(dying) || newRadiance.ContainsKey(dying));
        Assert.True(extraRadiance.ContainsKey(other));

        ConfigManager.EnemyMultiplier.value = 2;
        Host.Spawn(EnemyType.Stalker);
        Assert.NotEmpty(EnemyMultiplier.clones);
        // A scene load clears every table and the copy record.
        SceneHelper.OnSceneLoaded();
        Assert.Empty(extraRadiance);
        Assert.Empty(newRadiance);
        Assert.Empty(EnemyMultiplier.clones);
    }

    [Fact]
    public void EnemyMultiplierCopiesEnemiesAndScalesTheWave()
    {
        ConfigManager.EnemyMultiplier.value = 3;
        var wave = new GameObject("Wave");
        // The wave starts inactive, so activating it is what triggers the count change and the
        // copying.
        wave.SetActive(false);
        var next = wave.AddComponent<ActivateNextWave>();
        next.enemyCount = 3;
        var door = wave.AddComponent<Door>();
        next.doors = new[] { door };
        var original = Host.Spawn(EnemyType.Stalker, wave.transform, start: false);
        Host.Spawn(EnemyType.Drone, wave.transform, start: false);
        var markerHolder = new GameObject("Markers");
        markerHolder.transform.SetParent(wave.transform, false);
        var marker = new GameObject("Marker");
        marker.SetActive(false);
        marker.transform.SetParent(markerHolder.transform, false);
        marker.AddComponent<DeathMarker>();
        wave.SetActive(true);
        // Activation raises the wave's enemyCount from 3 to 10009.
        Assert.Equal(10009, next.enemyCount);

        foreach (var eid in wave.GetComponentsInChildren<EnemyIdentifier>(true)) eid.Start();
        // The second Start pass copies nothing more: two originals times three gives six enemies
        // in all.
        foreach (var eid in wave.GetComponentsInChildren<EnemyIdentifier>(true)) eid.Start();
        Assert.Equal(6, wave.GetComponentsInChildren<EnemyIdentifier>(true).Length);
        var copies = EnemyMultiplier.clones[original.GetInstanceID()];
        Assert.Equal(2, copies.Count);
        // The record maps each original to its two copies, and maps every copy to a list whose
        // first entry is the original.
        Assert.All(copies, c => Assert.Same(original, EnemyMultiplier.clones[c.GetInstanceID()][0]));

        // Three deaths, even with the marker active, do not activate the wave; only all six deaths
        // activate it and unlock the door.
        for (int i = 0; i < 3; i++) next.AddDeadEnemy();
        marker.SetActive(true);
        next.FixedUpdate();
        Assert.False(next.activated);
        for (int i = 0; i < 3; i++) next.AddDeadEnemy();
        next.FixedUpdate();
        Assert.True(next.activated);
        Assert.False(door.locked);
    }
}
