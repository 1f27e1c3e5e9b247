// The rules and branches the features rest on: how tiers combine, the curves, the colours, the
// harmless defaults and the copy record.
using forcerad;
using UnityEngine;
using Xunit;
using static ForceRadiance;

/// <summary>
/// Pins down the rules under the features: how the game tier, the mod's extra tiers and idol
/// bonuses combine; how the glow tier is chosen or equalized; the damage and puppet curves; and the
/// Providence and drone nerfs. It also picks the palette entries above tier 6, checks that default
/// settings change nothing, and follows the copy record through retargeting and respawns. Each test
/// builds a fresh scene in the constructor and compares modifiers with Curve, the game's formula
/// for the default 1.5 buff modifier.
/// </summary>
public class RuleTests
{
    public RuleTests() => Host.NewScene();

    /// <summary>The game's curve for a tier with the default 1.5 buff modifier.</summary>
    static float Curve(float tier) => tier > 1 ? 1.5f * (0.75f + tier / 4f) : 1 + tier * 0.5f;

    [Theory]
    [InlineData(ConfigManager.TierBehaviorOptions.Speed, 3f)]
    [InlineData(ConfigManager.TierBehaviorOptions.Health, 1f)]
    [InlineData(ConfigManager.TierBehaviorOptions.Damage, 2f)]
    [InlineData(ConfigManager.TierBehaviorOptions.Highest, 3f)]
    [InlineData(ConfigManager.TierBehaviorOptions.Average, 2f)]
    [InlineData(ConfigManager.TierBehaviorOptions.AverageTwo, 2.5f)]
    public void TierBehaviorPicksTheGlowTierAndEqualizeSetsAllStats(ConfigManager.TierBehaviorOptions option, float tier)
    {
        // Stat tiers are speed 2 + 1 = 3, health 1 and damage 1 + 1 = 2. Highest gives 3, Average
        // gives (3 + 1 + 2) / 3 = 2 and AverageTwo gives the top two, (3 + 2) / 2 = 2.5.
        ConfigManager.ExtraRadiance.value = 1;
        ConfigManager.ExtraSpeed.value = 2;
        ConfigManager.ExtraDamage.value = 1;
        ConfigManager.TierBehavior.value = option;
        var eid = Host.Spawn(EnemyType.Stalker);
        Assert.Equal(tier, newRadiance[eid], 4);
        // TierBehavior only picks the glow tier; each stat still uses its own tier.
        Assert.Equal(Curve(3), eid.totalSpeedModifier, 4);
        Assert.Equal(Curve(1), eid.totalHealthModifier, 4);

        // With equalizing on, every stat is set to the tier that the option picks, so Highest then
        // returns that same tier as the glow.
        ConfigManager.TierBehavior.value = ConfigManager.TierBehaviorOptions.Highest;
        ConfigManager.EqualizeRadiance.value = true;
        ConfigManager.EqualizeOptions.value = option;
        eid = Host.Spawn(EnemyType.Stalker);
        Assert.Equal(tier, newRadiance[eid], 4);
        Assert.Equal(Curve(tier), eid.totalSpeedModifier, 4);
        Assert.Equal(Curve(tier), eid.totalHealthModifier, 4);
    }

    [Fact]
    public void AdditiveAddsTheGameTierAndOtherwiseTakesTheHigher()
    {
        ConfigManager.ExtraRadiance.value = 2;
        var eid = Host.Spawn(EnemyType.Stalker, start: false);
        eid.speedBuff = true;
        eid.radianceTier = 3;
        eid.Start();
        // Additive mode sums the values: game tier 3 + ExtraRadiance 2 = 5.
        Assert.Equal(5f, newRadiance[eid]);

        // A buffed enemy at game tier 0 counts as tier 1 for its buffed stat.
        var low = Host.Spawn(EnemyType.Stalker, start: false);
        low.damageBuff = true;
        low.Start();
        Assert.Equal(1f, startingRadiance[low].damage);
        Assert.Equal(0f, startingRadiance[low].speed);

        ConfigManager.AdditiveRadiance.value = false;
        eid.UpdateBuffs();
        // Without additive, each stat takes the higher value: speed max(3, 2) = 3 for the glow,
        // and health max(0, 2) = 2.
        Assert.Equal(3f, newRadiance[eid]);
        Assert.Equal(Curve(2), eid.totalHealthModifier, 4);
    }

    [Theory]
    [InlineData(true, false, 5f, 2f)]
    [InlineData(true, true, 3f, 2f)]
    [InlineData(false, false, 4f, 1f)]
    public void IdolBonusIsAddedCappedOrTakenAsTheHigher(bool additive, bool capped, float speed, float health)
    {
        // The idol bonus is speed 4, health 1. Added to the own 1 it gives 5 and 2; with capping,
        // speed stops at 3; taking the higher gives 4 and 1.
        ConfigManager.ExtraRadiance.value = 1;
        ConfigManager.AdditiveIdols.value = additive;
        ConfigManager.CapBonuses.value = capped;
        var eid = Host.Spawn(EnemyType.Stalker, start: false);
        extraIdolRadiance[eid] = new Radiance(4, 1, 0);
        eid.Start();
        Assert.Equal(Curve(speed), eid.totalSpeedModifier, 4);
        Assert.Equal(Curve(health), eid.totalHealthModifier, 4);
    }

    [Fact]
    public void DamageScalesUpToTheMaxTierAndLowModifiersCountAsDefault()
    {
        ConfigManager.ScalingDamage.value = true;
        // Tier 5 is halfway to max tier 10 and gives 2, halfway between 1 and 3; tier 20 is past
        // the max and stays at 3.
        ConfigManager.MaxDamageMultiplier.value = 3;
        ConfigManager.MaxDamageTier.value = 10;
        ConfigManager.ExtraRadiance.value = 5;
        Assert.Equal(2f, Host.Spawn(EnemyType.Stalker).totalDamageModifier, 4);
        ConfigManager.ExtraRadiance.value = 20;
        Assert.Equal(3f, Host.Spawn(EnemyType.Stalker).totalDamageModifier, 4);

        ConfigManager.ScalingDamage.value = false;
        ConfigManager.ExtraRadiance.value = 2;
        var weak = Host.Spawn(EnemyType.Stalker, start: false);
        // A damage modifier of 1 is treated as the default 1.5, so tier 2 yields 1.5.
        weak.damageBuffModifier = 1f;
        weak.Start();
        Assert.Equal(1.5f, weak.totalDamageModifier, 4);
    }

    [Fact]
    public void NothingChangesAtTheDefaults()
    {
        var eid = Host.Spawn(EnemyType.Stalker, start: false);
        eid.healthBuff = true;
        eid.Start();
        // At the defaults, a health-buffed enemy gets only the game's own tier 1 value, 1 + 0.5 =
        // 1.5.
        Assert.Equal((1f, 1.5f, 1f), (eid.totalSpeedModifier, eid.totalHealthModifier, eid.totalDamageModifier));

        AssistController.Instance.majorEnabled = true;
        AssistController.Instance.gameSpeed = 0.8f;
        TimeController.Instance.Update();
        // The assist's 0.8 speed passes through unchanged.
        Assert.Equal(0.8f, Time.timeScale, 4);

        var title = new GameObject("Title").AddComponent<DifficultyTitle>();
        title.txt2 = title.gameObject.AddComponent<TMPro.TMP_Text>();
        title.difficulty = "harmless";
        title.Check();
        Assert.Equal("--HARMLESS--", title.txt2.text);
        var presence = new GameObject("Presence").AddComponent<PresenceController>();
        presence.diffNames = new[] { "Harmless" };
        presence.Start();
        Assert.Equal("Harmless", presence.diffNames[0]);

        var wave = new GameObject("Wave");
        var next = wave.AddComponent<ActivateNextWave>();
        next.enemyCount = 2;
        // With the multiplier at 1, the wave count stays 2, no copy is made, and the marker counts
        // as one dead enemy.
        next.Awake();
        Host.Spawn(EnemyType.Stalker, wave.transform);
        Assert.Equal(2, next.enemyCount);
        Assert.Single(wave.GetComponentsInChildren<EnemyIdentifier>(true));
        var marker = new GameObject("Marker");
        marker.transform.SetParent(wave.transform, false);
        marker.AddComponent<DeathMarker>();
        Assert.Equal(1, next.deadEnemies);
    }

    [Fact]
    public void GameSpeedMultipliesTheAssistSpeed()
    {
        ConfigManager.GameSpeed.value = 2;
        AssistController.Instance.majorEnabled = true;
        AssistController.Instance.gameSpeed = 0.8f;
        TimeController.Instance.Update();
        // 0.8 assist speed × GameSpeed 2 = 1.6.
        Assert.Equal(1.6f, Time.timeScale, 4);
    }

    [Fact]
    public void ProvidenceAndDroneNerfsAndWingColours()
    {
        ConfigManager.ExtraRadiance.value = 1;
        ConfigManager.NerfProvs.value = true;
        ConfigManager.ProvSpeed.value = 2;
        ConfigManager.NerfDrones.value = true;
        ConfigManager.DroneHealth.value = 1.2f;
        ConfigManager.VisibilityLevel.value = 0.5f;
        var prov = Host.Spawn(EnemyType.Providence);
        Assert.Equal(2f, prov.totalSpeedModifier, 4);
        Assert.Equal(1.25f, prov.totalHealthModifier, 4);
        Transform wings = prov.transform.Find("Providence");
        // With VisibilityLevel 0.5, the wings are tinted halfway from white toward the tier 1
        // palette colours, primary on the first wing and secondary on the second.
        Host.Near(Color.Lerp(new Color(1, 1, 1), ConfigManager.Color1[1].value, 0.5f),
            wings.Find("Primary Wings").GetComponent<SkinnedMeshRenderer>().material.color);
        Host.Near(Color.Lerp(new Color(1, 1, 1), ConfigManager.Color2[1].value, 0.5f),
            wings.Find("SecondaryWings").GetComponent<SkinnedMeshRenderer>().material.color);
        Assert.Equal(1.2f, Host.Spawn(EnemyType.Drone).totalHealthModifier, 4);

        ConfigManager.VisibleProvs.value = false;
        var plain = Host.Spawn(EnemyType.Providence);
        // With VisibleProvs off, the wings stay white.
        Host.Near(new Color(1, 1, 1), plain.transform.Find("Providence").Find("Primary Wings").GetComponent<SkinnedMeshRenderer>().material.color);
    }

    [Theory]
    [InlineData(ConfigManager.SixPlusOptions.Default, 7.5f, 5, 5)]
    [InlineData(ConfigManager.SixPlusOptions.Rainbow, 7.5f, 5, 2)]
    [InlineData(ConfigManager.SixPlusOptions.Loop, 7.5f, 1, 2)]
    [InlineData(ConfigManager.SixPlusOptions.Default, 0.25f, -1, 0)]
    public void SixPlusAndLowTiersPickThePaletteEntries(ConfigManager.SixPlusOptions option, float tier, int from, int to)
    {
        ConfigManager.SixPlus.value = option;
        ConfigManager.ExtraRadiance.value = tier;
        Color start = from < 0 ? new Color(0, 0, 0, 0) : ConfigManager.Color1[from].value;
        Color expected = Color.Lerp(start, ConfigManager.Color1[to].value, 0.5f);

        var prov = Host.Spawn(EnemyType.Providence);
        Host.Near(expected, prov.transform.Find("Providence").Find("Primary Wings").GetComponent<SkinnedMeshRenderer>().material.color);

        var rank = new GameObject("Rank").AddComponent<FinalRank>();
        rank.extraInfo = rank.gameObject.AddComponent<TMPro.TMP_Text>();
        rank.SetInfo(1, true);
        // The end screen's R uses the same blended colour as the wings.
        Assert.Contains(string.Format("<color=#{0}>R</color>", ColorUtility.ToHtmlStringRGB(expected)), rank.extraInfo.text);
    }

    [Fact]
    public void PuppetsAreHalvedAndRampUpDuringSpawn()
    {
        ConfigManager.ExtraRadiance.value = 2;
        var puppet = Host.Spawn(EnemyType.Stalker, start: false);
        puppet.puppet = true;
        puppet.Start();
        Assert.Equal(Curve(2) / 2, puppet.totalHealthModifier, 4);
        // At spawn the puppet has half the health multiplier and 1 percent of its speed.
        Assert.Equal(Curve(2) * 0.01f, puppet.totalSpeedModifier, 4);

        puppet.puppetSpawnTimer = 0.9f;
        puppet.UpdateBuffs();
        Assert.Equal(Curve(2) / 2, puppet.totalHealthModifier, 4);
        // At timer 0.9, the speed factor is Lerp(0.01, 0.45, 0.9) = 0.406, and health stays
        // halved.
        Assert.Equal(Curve(2) * Mathf.Lerp(0.01f, 0.45f, 0.9f), puppet.totalSpeedModifier, 4);
    }

    static EnemyIdentifier WithIdol(EnemyIdentifier eid)
    {
        // The link is set in both directions, so the copies made at Start carry idols that can be
        // retargeted.
        var idol = eid.gameObject.AddComponent<Idol>();
        idol.eid = eid;
        eid.idol = idol;
        return eid;
    }

    [Fact]
    public void RetargetingAnOriginalIdolRetargetsItsCopies()
    {
        ConfigManager.EnemyMultiplier.value = 3;
        var owner = WithIdol(Host.Spawn(EnemyType.Stalker, start: false));
        owner.Start();
        var target = Host.Spawn(EnemyType.Drone);
        // Retargeting the original points copy i's idol at the target's copy i.
        owner.idol.ChangeTarget(target);

        for (int i = 0; i < 2; i++)
            Assert.Same(EnemyMultiplier.clones[target.GetInstanceID()][i], EnemyMultiplier.clones[owner.GetInstanceID()][i].idol.target);

        var copy = EnemyMultiplier.clones[owner.GetInstanceID()][0];
        // Retargeting through a copy leaves the index 1 pairing in place.
        copy.idol.ChangeTarget(target);
        Assert.Same(EnemyMultiplier.clones[target.GetInstanceID()][1], EnemyMultiplier.clones[owner.GetInstanceID()][1].idol.target);

        // A target that is a copy or was never multiplied leaves the copies' targets alone.
        var puppet = Host.Spawn(EnemyType.Drone, start: false);
        puppet.puppet = true;
        puppet.Start();
        owner.idol.ChangeTarget(puppet);
        owner.idol.ChangeTarget(EnemyMultiplier.clones[target.GetInstanceID()][0]);
        Assert.Same(EnemyMultiplier.clones[target.GetInstanceID()][1], EnemyMultiplier.clones[owner.GetInstanceID()][1].idol.target);
    }

    [Fact]
    public void CopiesSkipPuppetsAndMustardElites()
    {
        ConfigManager.EnemyMultiplier.value = 3;
        var room = new GameObject("Room");
        Host.Spawn(EnemyType.MustardElite, room.transform);
        var puppet = Host.Spawn(EnemyType.Stalker, room.transform, start: false);
        puppet.puppet = true;
        puppet.Start();
        // Neither the MustardElite nor the puppet gets copies, so the record stays empty.
        Assert.Equal(2, room.GetComponentsInChildren<EnemyIdentifier>(true).Length);
        Assert.Empty(EnemyMultiplier.clones);
    }

    [Fact]
    public void RespawnedOriginalsAndCopiesKeepTheRecord()
    {
        ConfigManager.EnemyMultiplier.value = 2;
        var original = Host.Spawn(EnemyType.Stalker);
        var copy = EnemyMultiplier.clones[original.GetInstanceID()][0];

        // An original copied by a respawner takes over the original's role.
        var reborn = Object.Instantiate(original.gameObject, null).GetComponent<EnemyIdentifier>();
        reborn.Start();
        // The reborn enemy takes over the original's list, and each copy's first entry now points
        // to it; its name ends in "duplicated" plus its id.
        Assert.Same(reborn, EnemyMultiplier.clones[copy.GetInstanceID()][0]);
        Assert.Equal(EnemyMultiplier.clones[original.GetInstanceID()], EnemyMultiplier.clones[reborn.GetInstanceID()]);
        Assert.EndsWith("duplicated" + reborn.GetInstanceID(), reborn.gameObject.name);

        // A copy copied by a respawner joins its original's copies.
        var second = Object.Instantiate(copy.gameObject, null).GetComponent<EnemyIdentifier>();
        second.Start();
        // The copy of a copy points back to the reborn original and joins its list; its name ends
        // in "_iid:" plus its id.
        Assert.Same(reborn, EnemyMultiplier.clones[second.GetInstanceID()][0]);
        Assert.Contains(second, EnemyMultiplier.clones[reborn.GetInstanceID()]);
        Assert.EndsWith("_iid:" + second.GetInstanceID(), second.gameObject.name);
    }
}
