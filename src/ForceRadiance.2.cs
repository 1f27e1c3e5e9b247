/*
 * Adds configurable extra radiance to enemies through Harmony patches, keeping per-enemy speed,
 * health and damage tiers in static dictionaries keyed by EnemyIdentifier. The UpdateBuffs prefix
 * merges config tiers, the game's own radiance tier and bonuses passed on by dead idols, then
 * turns them into total stat modifiers and one glow value stored in newRadiance. The
 * EnemySimplifier.SetOutline replacement compares that glow value with currentRadiance and
 * attaches a DoubleRender. With custom colours on, the DoubleRender's SetOutline prefix decodes
 * the tier from a negative code and recolours the buff texture. Idol deaths and Deathcatcher
 * respawns move tiers between enemies, and the dictionaries are cleared on scene load and per
 * enemy on death.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using TMPro;
using UnityEngine;

using BepInEx;
using HarmonyLib;
using Logger = UnityEngine.Logger;
using UnityEngine.Rendering;
using Sandbox;
using UnityEngine.UI;

/// <summary>
/// Holds the shared per-enemy state as static fields and nests every Harmony patch class, so the
/// patches read and write that state directly rather than through an instance.
/// </summary>
public class ForceRadiance
{
    
    /// <summary>
    /// Config-granted tiers, created on an enemy's first UpdateBuffs and not rebuilt afterwards.
    /// Idol deaths lower the idol's own entry as it spends its bonus, and Deathcatcher respawns
    /// overwrite a puppet's positive stats here.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> extraRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    /// <summary>
    /// Bonus tiers an enemy has received from idols that protected it and died. UpdateBuffs adds
    /// these to its tiers or takes the larger value, depending on AdditiveIdols.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> extraIdolRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    /// <summary>
    /// Tiers taken from the game's own radianceTier. Each stat is set only while that stat's buff
    /// is active, and stays 0 otherwise.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> startingRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    
    /// <summary>
    /// Glow tier last applied to the enemy's DoubleRender by the SetOutline replacement. It is
    /// compared against newRadiance to detect when the effect must be rebuilt.
    /// </summary>
    public static Dictionary<EnemyIdentifier, float> currentRadiance = new Dictionary<EnemyIdentifier, float>();
    /// <summary>
    /// Latest combined tier, reduced to a single number by the TierBehavior setting and written by
    /// UpdateBuffs or by a Deathcatcher respawn.
    /// </summary>
    public static Dictionary<EnemyIdentifier, float> newRadiance = new Dictionary<EnemyIdentifier, float>();
    
    /// <summary>
    /// Mutable per-stat tier triple. Dictionary entries are edited in place, so a change made
    /// through one lookup is seen by every later read of the same key.
    /// </summary>
    public class Radiance
    {
        public float speed;
        public float health;
        public float damage;

        public Radiance(float speedRad, float healthRad, float damageRad)
        {
            speed = speedRad;
            health = healthRad;
            damage = damageRad;
        }
    }
    
    /// <summary>
    /// Runs before the game's scene-load handler and swaps in fresh dictionaries, so enemies from
    /// the previous scene leave no entries behind.
    /// </summary>
    [HarmonyPatch(typeof(SceneHelper), "OnSceneLoaded")]
    class ClearDicts
    {
        static void Prefix()
        {
            extraRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            extraIdolRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            startingRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            currentRadiance = new Dictionary<EnemyIdentifier, float>();
            newRadiance = new Dictionary<EnemyIdentifier, float>();
        }
    }
    
    /// <summary>
    /// Appends the extra radiance amount to the difficulty title once the game has set its text,
    /// and only when ExtraRadiance is above 0.
    /// </summary>
    [HarmonyPatch(typeof(DifficultyTitle), "Check")]
    public class AddNumber
    {
        static void Postfix(TMP_Text ___txt2)
        {
            if (forcerad.ConfigManager.ExtraRadiance.value > 0)
            {
                // A title wrapped in dashes is rebuilt so the suffix sits inside the dashes. "--
                // VIOLENT --" splits into "", " VIOLENT ", "", joins to " VIOLENT ", and becomes
                // "-- VIOLENT +2 --" for a value of 2.
                if (___txt2.text.Contains("--"))
                {
                    string[] split = ___txt2.text.Split("--");
                    string joined = "";
                    for (int i = 0; i < split.Length; i++)
                    {
                        joined += split[i];
                    }
                    
                    ___txt2.text = "--" + joined + "+" + forcerad.ConfigManager.ExtraRadiance.value.ToString() + " --";
                }
                else
                    ___txt2.text = ___txt2.text + " +" + forcerad.ConfigManager.ExtraRadiance.value.ToString();
                
            }
        }
    }
    
    /// <summary>
    /// Adds the same "+N" suffix to each difficulty name before PresenceController.Start reads the
    /// array.
    /// </summary>
    [HarmonyPatch(typeof(PresenceController), "Start")]
    class AddPresenceNumber
    {
        static void Prefix(PresenceController __instance)
        {
            if (forcerad.ConfigManager.ExtraRadiance.value > 0)
            {
                for (int i = __instance.diffNames.Length - 1; i >= 0; i--)
                {
                    // The ref local writes into the controller's own array element, so each run of
                    // Start appends another suffix to the same strings.
                    ref string s = ref __instance.diffNames[i];
                    s = s + " +" + forcerad.ConfigManager.ExtraRadiance.value.ToString();
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(ChapterSelectButton), "CheckScore")]
    class BetterPRanks
    {
        public static void Postfix(ChapterSelectButton __instance, Image ___rankButton)
        {
        }
    }
    
    /// <summary>
    /// Runs UpdateBuffs once for every living enemy right after its Start. This gives each enemy
    /// its extraRadiance and startingRadiance entries and its modifiers from the moment it spawns.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "Start")]
    class Start
    {
        static void Postfix(EnemyIdentifier __instance)
        {
            if (!__instance.dead)
                __instance.UpdateBuffs(false, true);
        }
    }
    
    /// <summary>
    /// Recomputes an enemy's radiance tiers and total stat modifiers before the game's own
    /// UpdateBuffs runs. The prefix returns void, so the original method still runs afterwards.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "UpdateBuffs")]
    class UpdateBuffs
    {
        /// <summary>
        /// Holds two blocks. The first does the full recompute for non-puppets on every call, and
        /// for puppets only on the call that creates their entry. The second handles puppets during
        /// their first second of spawning.
        /// </summary>
        static void Prefix(EnemyIdentifier __instance, bool ___puppet, float ___puppetSpawnTimer)
        {
            // A puppet that already has an entry skips the full recompute. Its modifiers are then
            // set only by the spawn block below.
            if (!___puppet || !extraRadiance.ContainsKey(__instance))
                {
                    // Each stat's config tier is the shared ExtraRadiance plus that stat's own
                    // extra. For example, ExtraRadiance 2 and ExtraSpeed 1 give a speed tier of 3.
                    float speedRad = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraSpeed.value;
                    float healthRad = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraHealth.value;
                    float damageRad = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraDamage.value;

                    // A stat counts as buffed if its flag is set or any buff requests are pending.
                    var hasSpeed = __instance.speedBuff || __instance.speedBuffRequests > 0;
                    var hasHealth = __instance.healthBuff || __instance.healthBuffRequests > 0;
                    var hasDamage = __instance.damageBuff || __instance.damageBuffRequests > 0;

                    // The config tier is stored only once per enemy, so later config changes do
                    // not reach an enemy that already has an entry.
                    if (!extraRadiance.ContainsKey(__instance))
                    {
                        extraRadiance.Add(__instance, new Radiance(speedRad, healthRad, damageRad));
                    }
                    
                    if (!startingRadiance.ContainsKey(__instance))
                    {
                        startingRadiance.Add(__instance, new Radiance(0.0f, 0.0f, 0.0f));
                    }
                    // An enemy buffed while at tier 0 is promoted to tier 1, so its buffed stats
                    // get a starting tier. A tier of -1, set on dying idols, is not promoted.
                    if( (hasSpeed || hasHealth || hasDamage) && __instance.radianceTier == 0)
                    {
                        __instance.radianceTier = 1;
                    }
                    if(__instance.radianceTier > 0)
                    {
                        {
                            // The starting tiers are rebuilt from scratch each call, so a buff
                            // that was removed drops that stat back to 0.
                            startingRadiance[__instance] = new Radiance(0.0f, 0.0f, 0.0f);
                        }
                        if (hasSpeed)
                        {
                            
                                startingRadiance[__instance].speed = __instance.radianceTier;
                            
                        }
                        if (hasHealth)
                        {
                            
                                startingRadiance[__instance].health = __instance.radianceTier;
                            
                        }
                        if (hasDamage)
                        {
                            
                                startingRadiance[__instance].damage = __instance.radianceTier;
                            
                        }
                    }
                    
                    // The totals are reset to 1 because the steps below multiply into them.
                    // Without the reset, repeated calls would compound the modifiers.
                    __instance.totalSpeedModifier = 1f;
                    __instance.totalHealthModifier = 1f;
                    __instance.totalDamageModifier = 1f;
                    
                    // For the ShopkeeperArm, NerfProvs replaces the per-tier buff modifiers before
                    // the formulas below use them.
                    if (__instance.enemyType == EnemyType.ShopkeeperArm)
                    {
                        if (forcerad.ConfigManager.NerfProvs.value)
                        {
                            __instance.speedBuffModifier = forcerad.ConfigManager.ProvSpeed.value;
                            __instance.healthBuffModifier = forcerad.ConfigManager.ProvHealth.value;
                        }
                    }

                    var speedTier = extraRadiance[__instance].speed;
                    var healthTier = extraRadiance[__instance].health;
                    var damageTier = extraRadiance[__instance].damage;
                    
                    if (startingRadiance.ContainsKey(__instance))
                    {
                        // Config and starting tiers are summed or max-combined. For example, extra
                        // 2 with starting 1 gives 3 when AdditiveRadiance is on and 2 when it is
                        // off.
                        speedTier = forcerad.ConfigManager.AdditiveRadiance.value ? speedTier + startingRadiance[__instance].speed : Mathf.Max(speedTier, startingRadiance[__instance].speed);
                        healthTier = forcerad.ConfigManager.AdditiveRadiance.value ? healthTier + startingRadiance[__instance].health : Mathf.Max(healthTier, startingRadiance[__instance].health);
                        damageTier = forcerad.ConfigManager.AdditiveRadiance.value ? damageTier + startingRadiance[__instance].damage : Mathf.Max(damageTier, startingRadiance[__instance].damage);
                    }
                    // Bonuses taken from dead idols are added in additive idol mode, each capped
                    // by its MaxBonus setting, and otherwise taken as the larger value.
                    if (extraIdolRadiance.ContainsKey(__instance) && forcerad.ConfigManager.AdditiveIdols.value)
                    {
                        speedTier += forcerad.ConfigManager.CapBonuses.value ? Mathf.Min(forcerad.ConfigManager.MaxSpeedBonus.value, extraIdolRadiance[__instance].speed) : extraIdolRadiance[__instance].speed;
                        healthTier += forcerad.ConfigManager.CapBonuses.value ? Mathf.Min(forcerad.ConfigManager.MaxHealthBonus.value, extraIdolRadiance[__instance].health) : extraIdolRadiance[__instance].health;
                        damageTier += forcerad.ConfigManager.CapBonuses.value ? Mathf.Min(forcerad.ConfigManager.MaxDamageBonus.value, extraIdolRadiance[__instance].damage) : extraIdolRadiance[__instance].damage;
                    }
                    else if (extraIdolRadiance.ContainsKey(__instance))
                    {
                        speedTier = Mathf.Max(speedTier, extraIdolRadiance[__instance].speed);
                        healthTier = Mathf.Max(healthTier, extraIdolRadiance[__instance].health);
                        damageTier = Mathf.Max(damageTier, extraIdolRadiance[__instance].damage);
                    }
                    
                    // Up to tier 1, the modifier rises linearly from 1 to the buff modifier. Above
                    // that it grows by a quarter of the buff modifier per tier, and both branches
                    // give the buff modifier at exactly 1. With a buff modifier of 1.5: tier 0.5
                    // gives 1.25, tier 1 gives 1.5, and tier 3 gives 1.5 × 1.5 = 2.25.
                    __instance.totalSpeedModifier *= speedTier > 1f ? __instance.speedBuffModifier * (0.75f + speedTier / 4f) : 1f + speedTier * (__instance.speedBuffModifier - 1f);
                    __instance.totalHealthModifier *= healthTier > 1f ? __instance.healthBuffModifier * (0.75f + healthTier / 4f) : 1f + healthTier * (__instance.healthBuffModifier - 1f);
                    // Sets the damage multiplier's ceiling. With a damage buff modifier of 1.5 and
                    // MaxDamageMultiplier 3, the value is 0.5 × 2 × 2 = 2, so the multiplier can
                    // reach 3.
                    float scaledMultiplierInStat = (__instance.damageBuffModifier - 1f) * (forcerad.ConfigManager.MaxDamageMultiplier.value - 1f) * 2f;
                    if (forcerad.ConfigManager.ScalingDamage.value)
                        __instance.totalDamageModifier *= Mathf.Lerp(1f, 1f + scaledMultiplierInStat, damageTier / (forcerad.ConfigManager.MaxDamageTier.value));
                    else if (damageTier > 0f)
                        __instance.totalDamageModifier *= __instance.damageBuffModifier;
                    
                    // Reduces three tiers to the single glow value. AverageTwo drops the smallest
                    // and averages the rest, so speed 3, health 1 and damage 2 give (6 - 1) / 2 =
                    // 2.5.
                    float totalRadiance = forcerad.ConfigManager.TierBehavior.value switch
                    {
                        forcerad.ConfigManager.TierBehaviorOptions.Speed => speedTier,
                        forcerad.ConfigManager.TierBehaviorOptions.Health => healthTier,
                        forcerad.ConfigManager.TierBehaviorOptions.Damage => damageTier,
                        forcerad.ConfigManager.TierBehaviorOptions.Highest => Mathf.Max(speedTier, healthTier, damageTier),
                        forcerad.ConfigManager.TierBehaviorOptions.Average => (speedTier + healthTier + damageTier) / 3,
                        forcerad.ConfigManager.TierBehaviorOptions.AverageTwo => (speedTier + healthTier + damageTier - Mathf.Min(speedTier, healthTier, damageTier)) / 2,
                        _ => Mathf.Max(speedTier, healthTier, damageTier)
                    };
                    
                    Console.WriteLine($"{__instance.enemyType} updated buffs: {speedTier}, {healthTier}, {damageTier}");
                    // Only newRadiance is written here. The SetOutline replacement later notices
                    // the change and rebuilds the glow.
                    if (!newRadiance.ContainsKey(__instance))
                        newRadiance.Add(__instance, totalRadiance);
                    else 
                        newRadiance[__instance] = totalRadiance;
                }
                
                // Puppets other than the Gutterman are ramped in during their first second, which
                // the spawn timer measures.
                if (___puppet && ___puppetSpawnTimer < 1f && __instance.enemyType != EnemyType.Gutterman)
                {
                    // Health and damage are set only on the call where the timer is exactly 0.
                    // Idol bonuses are not applied in this block.
                    if (___puppetSpawnTimer == 0f)
                    {
                        if (__instance.enemyType == EnemyType.ShopkeeperArm)
                        {
                            if (forcerad.ConfigManager.NerfProvs.value)
                            {
                                __instance.speedBuffModifier = forcerad.ConfigManager.ProvSpeed.value;
                                __instance.healthBuffModifier = forcerad.ConfigManager.ProvHealth.value;
                            }
                        }
                        __instance.totalHealthModifier = 1f;
                        __instance.totalDamageModifier = 1f;
                        
                        // The entry exists here because the first block always runs for a puppet
                        // that has no extraRadiance entry yet, and it adds one.
                        var healthTier = extraRadiance[__instance].health;
                        var damageTier = extraRadiance[__instance].damage;
                        if (startingRadiance.ContainsKey(__instance))
                        {
                            healthTier = forcerad.ConfigManager.AdditiveRadiance.value ? healthTier + startingRadiance[__instance].health : Mathf.Max(healthTier, startingRadiance[__instance].health);
                            damageTier = forcerad.ConfigManager.AdditiveRadiance.value ? damageTier + startingRadiance[__instance].damage : Mathf.Max(damageTier, startingRadiance[__instance].damage);
                        }
                        __instance.totalHealthModifier *= healthTier > 1f ? __instance.healthBuffModifier * (0.75f + healthTier / 4f) : 1f + healthTier * (__instance.healthBuffModifier - 1f);
                        // The puppet's radiance-scaled health modifier is halved after the tier
                        // formula is applied.
                        __instance.totalHealthModifier /= 2f;
                        float scaledMultiplierInStat = (__instance.damageBuffModifier - 1f) * (forcerad.ConfigManager.MaxDamageMultiplier.value - 1f) * 2f;
                        if (forcerad.ConfigManager.ScalingDamage.value)
                            __instance.totalDamageModifier *= Mathf.Lerp(1f, 1f + scaledMultiplierInStat, damageTier / (forcerad.ConfigManager.MaxDamageTier.value));
                        else if (damageTier > 0f)
                            __instance.totalDamageModifier *= __instance.damageBuffModifier;
                    }
                    // Speed is recomputed on every call while the timer is below 1, so it follows
                    // the ramp below.
                    __instance.totalSpeedModifier = 1f;
                    var speedTier = extraRadiance[__instance].speed;
                    if (startingRadiance.ContainsKey(__instance))
                        speedTier = forcerad.ConfigManager.AdditiveRadiance.value ? speedTier + startingRadiance[__instance].speed : Mathf.Max(speedTier, startingRadiance[__instance].speed);

                    __instance.totalSpeedModifier *= speedTier > 1f ? __instance.speedBuffModifier * (0.75f + speedTier / 4f) : 1f + speedTier * (__instance.speedBuffModifier - 1f);
                    
                    // Scales speed by a factor that stays near 0.01 until the timer passes 0.75.
                    // At timer 0.5 the factor is Lerp(0.01, 0.03, 0.5) = 0.02. At timer 0.9 it is
                    // Lerp(0.01, 0.45, 0.9) ≈ 0.41.
                    __instance.totalSpeedModifier *= Mathf.Lerp(0.01f, Mathf.Max(0.01f, ___puppetSpawnTimer - 0.75f) * 3f, ___puppetSpawnTimer);
            }
        }
    }
    
    /// <summary>
    /// Replaces EnemySimplifier.SetOutline so that the radiance glow can be driven from the tiers
    /// computed in UpdateBuffs.
    /// </summary>
    [HarmonyPatch(typeof(EnemySimplifier), "SetOutline")]
    class SetOutline
    {
        /// <summary>
        /// Sets the material state, swaps materials, updates the outline property block, then
        /// manages the radiance DoubleRender. It returns false, so the game's method does not run.
        /// </summary>
        static bool Prefix(ref EnemySimplifier __instance, ref bool forceUpdate, ref bool ___playerDistCheck, ref GameObject ___player, ref OptionsManager ___oman, ref bool ___hasSimplifiedMaterial, ref EnemySimplifier.MaterialState ___currentState, ref bool ___hasEnragedSimplified, ref EnemySimplifier.MaterialState ___lastState, ref bool ___lastSandified, ref bool ___lastBlessed, ref Dictionary<EnemySimplifier.MaterialState, Material> ___materialDict, ref Renderer ___meshrenderer, ref int ___shouldBeOutlined, ref int ___lastOutlineState, ref MaterialPropertyBlock ___propBlock,
            int ___HasSandBuff,
            int ___NewSanded,
            int ___Blessed,
            int ___Outline,
            int ___ForceOutline)
        {
            // True when the enemy is farther from the player than the simplified-distance option,
            // which enables simplified materials and outlines.
            ___playerDistCheck = Vector3.Distance(__instance.enemyRootTransform.position, ___player.transform.position) > ___oman.simplifiedDistance;
            // When the enemy's own script handles enrage, the current state is left as it is and
            // the material swap below is skipped.
            if (!__instance.enemyScriptHandlesEnrage)
            {
                if (___oman.simplifyEnemies && ___hasSimplifiedMaterial && ___playerDistCheck && !___oman.outlinesOnly)
                {
                    ___currentState = __instance.enraged && ___hasEnragedSimplified ? EnemySimplifier.MaterialState.SimplifiedEnraged : EnemySimplifier.MaterialState.Simplified;
                }
                else
                {
                    ___currentState = __instance.enraged ? EnemySimplifier.MaterialState.Enraged : EnemySimplifier.MaterialState.Default;
                }
            }
            // The materials and property block are rewritten only when the state, sand status or
            // blessed status changes, or when forceUpdate is set. Frames with no change therefore
            // cost no renderer writes.
            bool stateChanged = ___currentState != ___lastState;
            bool sandified = false;
            bool blessed = false;
            if (__instance.eid && !__instance.eid.dead)
            {
                blessed = __instance.eid.blessed;
                // A SwordsMachine is never treated as sandified here, even when its identifier
                // reports it.
                if (__instance.eid.enemyType != EnemyType.SwordsMachine && __instance.eid.sandified)
                {
                    sandified = true;
                }
            }
            if (sandified != ___lastSandified || blessed != ___lastBlessed)
            {
                stateChanged = true;
            }
            ___lastSandified = sandified;
            ___lastBlessed = blessed;
            if (forceUpdate)
            {
                stateChanged = true;
            }
            if (stateChanged && !__instance.enemyScriptHandlesEnrage)
            {
                // The main slot takes the state's material from the dictionary. The optional
                // second and third slots switch between original and simplified materials only.
                __instance.matList[0] = ___materialDict[___currentState];
                if (__instance.simplifiedMaterial2 != null)
                {
                    __instance.matList[1] = ___currentState == EnemySimplifier.MaterialState.Default ? __instance.originalMaterial2 : __instance.simplifiedMaterial2;
                }
                if (__instance.simplifiedMaterial3 != null)
                {
                    __instance.matList[2] = ___currentState == EnemySimplifier.MaterialState.Default ? __instance.originalMaterial3 : __instance.simplifiedMaterial3;
                }
                // The array is assigned back to the renderer because edits to matList alone are
                // not pushed to the mesh renderer.
                ___meshrenderer.materials = __instance.matList;
            }            
            // The outline is on only when simplifying is enabled and the player is beyond the
            // simplified distance.
            ___shouldBeOutlined = ___oman.simplifyEnemies && ___playerDistCheck ? 1 : 0;
            bool outlineStateChanged = ___shouldBeOutlined != ___lastOutlineState;
            if (forceUpdate)
            {
                // On forced updates, the blend and outline-behind properties are reset on every
                // material in the list.
                for (int i = 0; i < __instance.matList.Length; i++)
                {
                    __instance.matList[i].SetFloat("_BlendOp1", 0f);
                    __instance.matList[i].SetFloat("_SrcBlend1", 1f);
                    __instance.matList[i].SetFloat("_DstBlend1", 0);
                    __instance.matList[i].SetFloat("_ForceOutlineBehind", 0f);
                }
            }
            if (outlineStateChanged || stateChanged)
            {
                // The renderer's current block is read first, so values set elsewhere are kept
                // while these five are overwritten.
                ___meshrenderer.GetPropertyBlock(___propBlock);
                ___propBlock.SetFloat(___HasSandBuff, sandified ? 1 : 0);
                ___propBlock.SetFloat(___NewSanded, sandified ? 1 : 0);
                ___propBlock.SetFloat(___Blessed, blessed ? 1 : 0);
                ___propBlock.SetFloat(___Outline, ___shouldBeOutlined);
                ___propBlock.SetFloat(___ForceOutline, 0.5f);
                ___meshrenderer.SetPropertyBlock(___propBlock);
            }
            ___lastState = ___currentState;
            ___lastOutlineState = ___shouldBeOutlined;
            
            if (__instance.eid)
            {
                // Entries default to 0, so an enemy that UpdateBuffs never reached shows no glow.
                if(!newRadiance.ContainsKey(__instance.eid))
                    newRadiance.Add(__instance.eid, 0f);
                if(!currentRadiance.ContainsKey(__instance.eid))
                    currentRadiance.Add(__instance.eid, 0f);
                if (currentRadiance[__instance.eid] != newRadiance[__instance.eid])
                {
                    // On a change with an effect present, currentRadiance is zeroed and the effect
                    // is removed. With no effect present, currentRadiance takes the new value
                    // right away.
                    if (__instance.radianceEffect != null)
                        currentRadiance[__instance.eid] = 0;
                    else
                        currentRadiance[__instance.eid] = newRadiance[__instance.eid];
                    {
                        __instance.radianceEffect?.RemoveEffect();
                    }
                }
                // A DoubleRender is added only when none exists and the current tier is above
                // Baseline. With Baseline 1, tiers of 1 or less get no glow.
                if (__instance.radianceEffect == null && currentRadiance[__instance.eid] - forcerad.ConfigManager.Baseline.value > 0f)
                {
                    __instance.radianceEffect = ___meshrenderer.gameObject.AddComponent<DoubleRender>();
                    __instance.radianceEffect.subMeshesToIgnore = __instance.radiantSubmeshesToIgnore;
                    // With custom colours, the tier is passed as a negative outline code, such as
                    // -250 for tier 2.5, which the DoubleRender prefix recognises. Otherwise the
                    // else branch passes the usual 1 or 0 outline flag.
                    if(forcerad.ConfigManager.CustomColors.value)
                        __instance.radianceEffect.SetOutline(Mathf.FloorToInt(-100f * newRadiance[__instance.eid]));
                }
                else __instance.radianceEffect?.SetOutline(___oman.simplifyEnemies && ___playerDistCheck ? 1 : 0);
                
            }
            
            // Skips the game's SetOutline, whose work is reproduced above.
            return false;
        }
    }
    
    /// <summary>
    /// Intercepts DoubleRender.SetOutline to build a recoloured radiant material when it receives a
    /// negative tier code.
    /// </summary>
    [HarmonyPatch(typeof(DoubleRender), "SetOutline")]
    class DoubleRenderSetOutline
    {
        
        /// <summary>
        /// Plain outline flags and calls made with custom colours off fall through to the game's
        /// method. Only negative codes are handled here.
        /// </summary>
        static bool Prefix(DoubleRender __instance, int showOultine, ref CameraController ___cc, ref Camera ___currentCam, ref CommandBuffer ___cb)
        {
            if(!forcerad.ConfigManager.CustomColors.value)
                return true;
            if (!(showOultine < 0))
                return true;

            // Turns the code back into hundredths of a tier, then subtracts the baseline. For
            // example, -250 with Baseline 1 gives 250 - 100 = 150.
            showOultine *= -1;

            showOultine -= Mathf.FloorToInt(100f * forcerad.ConfigManager.Baseline.value);

            // A copy of the game's radiant material is made, so recolouring its texture does not
            // change the shared original.
            Material material = new Material(MonoSingleton<PostProcessV2_Handler>.Instance.radiantBuff);
            Texture2D ogTex = (Texture2D)material.GetTexture("_BuffTex");

            Assembly assembly = Assembly.GetExecutingAssembly();
            // The replacement texture is read from a resource embedded in this assembly. If the
            // resource is missing, the copied material keeps the game's texture.
            Stream stream = assembly.GetManifestResourceStream("forcerad.radiant.png");
            try
            {
                
                if(stream != null)
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The 2×2 size is a placeholder, since LoadImage resizes the texture to the
                    // image it decodes.
                    Texture2D newTex = new Texture2D(2, 2);
                    
                    // A value of 0 or less after the baseline is subtracted leaves the texture
                    // unchanged.
                    if (newTex.LoadImage(data) && showOultine > 0)
                    {
                        // Whole hundreds pick the colour pair and the remainder sets the blend
                        // toward the next pair. For example, 150 gives firstColor 1 and progress
                        // 0.5.
                        int firstColor = Mathf.FloorToInt(showOultine / 100f);
                        float progress = (showOultine % 100) / 100f;
                        // Below 100 the scale switches to steps of 50 so the first tier can fade
                        // in. 75 gives firstColor 0 and progress 0.5, while 30 gives firstColor -1
                        // and progress 0.6.
                        if (firstColor == 0)
                        {
                            progress = (showOultine % 50) / 50f;
                            firstColor = Mathf.FloorToInt(showOultine / 50f) - 1;
                        }
                        
                        // In Rainbow mode, secondColor is left unbounded and later wraps through
                        // the six pairs with % 6.
                        int secondColor = firstColor + 1;
                        if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Rainbow)
                        {
                            secondColor = firstColor + 1;
                        }
                        else if(forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Loop)
                        {
                            // Loop wraps both indices into the six pairs. For example, a value of
                            // 720 gives firstColor 7, so secondColor becomes 8 % 6 = 2 and
                            // firstColor becomes 1.
                            secondColor = ((firstColor+1) % 6);
                            firstColor = firstColor % 6;
                        }
                        else
                        {
                            // In the remaining mode, the upper index stops at the last pair. A
                            // value of 650 gives firstColor 6 and secondColor 5.
                            secondColor = Mathf.Min(5, firstColor + 1);
                        }

                        // The lower index is clamped only after secondColor was taken from the
                        // unclamped value. The colour reads below still wrap secondColor with % 6.
                        firstColor = Mathf.Min(5, firstColor);
                        
                        // This is set a bit differently to allow for different colors for new radiance vs default
                        Color mainColor1 = forcerad.ConfigManager.Color1[secondColor % 6].value;
                        Color mainColor2 = forcerad.ConfigManager.Color2[secondColor % 6].value;
                        Color subColor1 = forcerad.ConfigManager.Color1[Mathf.Max(0,firstColor)].value;
                        Color subColor2 = forcerad.ConfigManager.Color2[Mathf.Max(0,firstColor)].value;

                        // firstColor is negative only for values under 50. The lower colours are
                        // then transparent, so the glow fades in from nothing toward colour pair 0.
                        if (firstColor < 0)
                        {
                            subColor1 = new Color(0, 0, 0, 0);
                            subColor2 = new Color(0, 0, 0, 0);
                        }

                        // Pixels are read from mip level 0 across the whole replacement image.
                        Color[] pixels = newTex.GetPixels(0, 0, newTex.width, newTex.height, 0);
                        // The game texture is read using the replacement's width and height, so
                        // ogPixels[p] lines up pixel for pixel with pixels[p].
                        Color[] ogPixels = ogTex.GetPixels(0, 0, newTex.width, newTex.height, 0);
                        for (int p = 0; p < pixels.Length; p++)
                        {
                            // The grey level of each source pixel picks a point between Color1 and
                            // Color2, so dark areas take Color1 and bright areas take Color2.
                            float avg = (pixels[p].r + pixels[p].g + pixels[p].b) / 3f;
                            
                            // With SixPlus on Default, tiers past the configured pairs take the
                            // game's own buff texture pixel instead of a custom colour. The lower
                            // colour switches one step later than the upper one.
                            Color lowColor = forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Default && secondColor >= 7 ? ogPixels[p] : Color.Lerp(subColor1, subColor2, avg);
                            Color highColor = forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Default && secondColor >= 6 ? ogPixels[p] : Color.Lerp(mainColor1, mainColor2, avg);
                            // The progress value blends the lower tier's colour toward the upper
                            // one. A progress of 0.5 gives an equal mix of the two.
                            pixels[p] = Color.Lerp(lowColor, highColor, progress);
                        }
                        // Apply uploads the edited pixels to the GPU. Without it, SetPixels
                        // changes only the CPU-side copy.
                        newTex.SetPixels(0, 0, newTex.width, newTex.height, pixels, 0);
                        newTex.Apply();
                        material.SetTexture("_BuffTex", newTex);
                    }
		        }
                
                // The material is assigned even when no recolouring happened, so the glow then
                // uses the unchanged copy of the game's material.
                __instance.radiantMat = material;
                __instance.thisRend = __instance.GetComponent<Renderer>();

                // A new command buffer is built to draw each kept submesh with the radiant
                // material.
                ___cb = new CommandBuffer();
                ___cb.name = "BuffRender";
                
                Mesh mesh = null;
                
                // The mesh comes from the skinned renderer or from the MeshFilter next to a plain
                // renderer. Other renderer types leave the buffer empty.
                if (__instance.thisRend is SkinnedMeshRenderer)
                {
                    mesh = (__instance.thisRend as SkinnedMeshRenderer).sharedMesh;
                }
                else if (__instance.thisRend is MeshRenderer)
                {
                    mesh = __instance.thisRend.GetComponent<MeshFilter>().sharedMesh;
                }

                if (mesh != null)
                {
                    for (int i = 0; i < mesh.subMeshCount; i++)
                    {
                        // Submesh indices listed in subMeshesToIgnore are not drawn with the
                        // radiant material.
                        if (!__instance.subMeshesToIgnore.Contains(i))
                        {
                            ___cb.DrawRenderer(__instance.thisRend, __instance.radiantMat, i);
                        }
                    }
                }
                // Skips the game's SetOutline, because this prefix has already set the material
                // and command buffer.
                return false;
            }
            finally
            {
                // The finally block releases the resource stream on every path out of the try,
                // including exceptions.
                if (stream != null) stream.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Returning false skips the game's UpdateModifiers on every call.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.UpdateModifiers))]
    class UpdateModifiers
    {
        static bool Prefix(EnemyIdentifier __instance)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Replaces the Deathcatcher's respawn coroutine so that revived puppets inherit its radiance
    /// tiers.
    /// </summary>
    [HarmonyPatch(typeof(Deathcatcher), "RespawnPuppets")]
    class RadiantRespawn
    {
        /// <summary>
        /// UpdateBuffs runs first so the Deathcatcher has an extraRadiance entry before the
        /// coroutine reads it. The coroutine is then returned in place of the game's own.
        /// </summary>
        static bool Prefix(Deathcatcher __instance, ref IEnumerator __result, ref List<CaughtEnemy> ___deadCaughtEnemies, ref EnemyIdentifier ___eid)
        {
            ___eid.UpdateBuffs(false, true);
            __result = RespawnPuppets(__instance, ___deadCaughtEnemies, ___eid);
            return false;
        }
        
        private static IEnumerator RespawnPuppets(Deathcatcher __instance, List<CaughtEnemy> ___deadCaughtEnemies, EnemyIdentifier ___eid)
        {
            // An inactive Deathcatcher, or one with nothing caught, ends the coroutine at once.
            if (!__instance.active || ___deadCaughtEnemies == null || ___deadCaughtEnemies.Count == 0)
            {
                yield break;
            }
            // Walking backwards lets RemoveAt drop null entries without shifting the entries not
            // yet visited.
            for (int ind = ___deadCaughtEnemies.Count - 1; ind >= 0; ind--)
            {
                if (___deadCaughtEnemies[ind] == null)
                {
                    ___deadCaughtEnemies.RemoveAt(ind);
                }
                else if (___deadCaughtEnemies[ind].puppet == null)
                {
                    // Only caught enemies whose puppet is gone are respawned from their saved
                    // state at the stored position and rotation.
                    SavedEnemy savedEnemy = ___deadCaughtEnemies[ind].savedEnemy;
                    SpawnableInstance spawnableInstance = savedEnemy.Spawnable.InstantiateSpawnable(savedEnemy, __instance.transform.parent, true);
                    spawnableInstance.transform.position = ___deadCaughtEnemies[ind].position;
                    spawnableInstance.transform.rotation = ___deadCaughtEnemies[ind].rotation;
                    // The "puppeted" alter option marks the new instance as a puppet, which the
                    // UpdateBuffs prefix handles separately.
                    spawnableInstance.ApplyAlterOptions(new List<AlterOption>
                    {
                        new AlterOption
                        {
                            targetKey = "puppeted",
                            useBool = true,
                            boolValue = true
                        }
                    });
                    // Tiers are copied only when the Deathcatcher has some config tier above 0.
                    if (extraRadiance[___eid].speed > 0 || extraRadiance[___eid].health > 0 || extraRadiance[___eid].damage > 0)
                    {
                        EnemyIdentifier newEID = spawnableInstance.GetComponentInChildren<EnemyIdentifier>(true);
                        var speedRad = extraRadiance[___eid].speed;
                        var healthRad = extraRadiance[___eid].health;
                        var damageRad = extraRadiance[___eid].damage;
                        if (startingRadiance.ContainsKey(___eid))
                        {
                            // The copied tiers combine the Deathcatcher's config and starting
                            // tiers, in the same way as UpdateBuffs.
                            speedRad = forcerad.ConfigManager.AdditiveRadiance.value ? speedRad + startingRadiance[___eid].speed : Mathf.Max(speedRad, startingRadiance[___eid].speed);
                            healthRad = forcerad.ConfigManager.AdditiveRadiance.value ? healthRad + startingRadiance[___eid].health : Mathf.Max(healthRad, startingRadiance[___eid].health);
                            damageRad = forcerad.ConfigManager.AdditiveRadiance.value ? damageRad + startingRadiance[___eid].damage : Mathf.Max(damageRad, startingRadiance[___eid].damage);
                        }

                        if (newEID)
                        {
                            // Only positive stats overwrite the puppet's entry, so a stat at 0
                            // keeps whatever the puppet already had.
                            if (speedRad > 0)
                                extraRadiance[newEID].speed = speedRad;
                            if (healthRad > 0)
                                extraRadiance[newEID].health = healthRad;
                            if (damageRad > 0)
                                extraRadiance[newEID].damage = damageRad;

                            float totalRadiance = forcerad.ConfigManager.TierBehavior.value switch
                            {
                                forcerad.ConfigManager.TierBehaviorOptions.Speed => speedRad,
                                forcerad.ConfigManager.TierBehaviorOptions.Health => healthRad,
                                forcerad.ConfigManager.TierBehaviorOptions.Damage => damageRad,
                                forcerad.ConfigManager.TierBehaviorOptions.Highest => Mathf.Max(speedRad, healthRad, damageRad),
                                forcerad.ConfigManager.TierBehaviorOptions.Average => (speedRad + healthRad + damageRad) / 3,
                                forcerad.ConfigManager.TierBehaviorOptions.AverageTwo => (speedRad + healthRad + damageRad - Mathf.Min(speedRad, healthRad, damageRad)) / 2,
                                _ => Mathf.Max(speedRad, healthRad, damageRad)
                            };
                            // The glow value is set directly, so the puppet's outline reflects the
                            // inherited tier without waiting for another UpdateBuffs.
                            newRadiance[newEID] = totalRadiance;
                        }
                    }
                    // The caught entry is linked to the new puppet, so it is not respawned again.
                    // The 0.1 second wait spaces out the spawns.
                    ___deadCaughtEnemies[ind].UpdatePuppet(spawnableInstance.gameObject);
                    yield return new WaitForSeconds(0.1f);
                }
            }
            yield break;
        }
    }
    
    /// <summary>
    /// Reworks idol death so that the idol passes its radiance tiers to the enemy it protects, and
    /// can absorb extra deaths while it has health tiers left.
    /// </summary>
    [HarmonyPatch(typeof(Idol), "Death")]
    class IdolDeath
    {
        /// <summary>
        /// When ExtraHits applies, the prefix returns false and clears the dead flag, so the idol
        /// survives the hit. Otherwise it returns true and the game's Death runs.
        /// </summary>
        static bool Prefix(Idol __instance, EnemyIdentifier ___eid, EnemyIdentifier ___target, LineRenderer ___beam, ref bool ___dead)
        {
            // Idols whose object name ends in "exclude" skip all of this and die normally.
            if (__instance.gameObject.name.EndsWith("exclude"))
                return true;
            
            // UpdateBuffs runs first so the idol has extraRadiance and startingRadiance entries
            // before they are read below.
            ___eid.UpdateBuffs(false, true);
            Console.WriteLine("idol buffs:");
            Console.WriteLine($"tiers: S{extraRadiance[___eid].speed} H{extraRadiance[___eid].health} D{extraRadiance[___eid].damage}");
            if (startingRadiance.ContainsKey(___eid))
                Console.WriteLine($"starting: S{startingRadiance[___eid].speed} H{startingRadiance[___eid].health} D{startingRadiance[___eid].damage}");

            // The bonuses to pass on are the idol's combined tiers, calculated the same way as in
            // UpdateBuffs.
            var speedBonus = extraRadiance[___eid].speed;
            var healthBonus = extraRadiance[___eid].health;
            var damageBonus = extraRadiance[___eid].damage;
            
            if (startingRadiance.ContainsKey(___eid))
            {
                speedBonus = forcerad.ConfigManager.AdditiveRadiance.value ? speedBonus + startingRadiance[___eid].speed : Mathf.Max(speedBonus, startingRadiance[___eid].speed);
                healthBonus = forcerad.ConfigManager.AdditiveRadiance.value ? healthBonus + startingRadiance[___eid].health : Mathf.Max(healthBonus, startingRadiance[___eid].health);
                damageBonus = forcerad.ConfigManager.AdditiveRadiance.value ? damageBonus + startingRadiance[___eid].damage : Mathf.Max(damageBonus, startingRadiance[___eid].damage);
            }
            
            // With radianceTier at -1, later UpdateBuffs calls neither promote the idol to tier 1
            // nor rebuild its startingRadiance from buff flags.
            ___eid.radianceTier = -1f;
            float health = ___eid.health; 
            if (___target != null && !extraIdolRadiance.ContainsKey(___target))
            {
                extraIdolRadiance.Add(___target, new Radiance(0.0f, 0.0f, 0.0f));
            }
            
            // Measures how many remaining hits the bonus is spread over. With health 500 and
            // health bonus 2, healthBase is 1000 × 3 / 500 = 6. A health of exactly 999 gives
            // bonus + 1 directly, here 3.
            float healthBase;
            if (___eid.health == 999f)
                healthBase = healthBonus + 1f;
            else healthBase = 1000f * (healthBonus + 1) / health;
            
            // Without additive idols, the bonuses are raised onto the protected enemy's idol
            // bonus, keeping the larger value, rather than added to it.
            if (!forcerad.ConfigManager.AdditiveIdols.value && ___target != null && (speedBonus > 0 || damageBonus > 0 || healthBonus > 0))
            {
                // In this branch the target also gets a startingRadiance entry, and its idol
                // bonuses are raised before its buffs are recomputed.
                if (!startingRadiance.ContainsKey(___target))
                {
                    startingRadiance.Add(___target, new Radiance(0.0f, 0.0f, 0.0f));
                }

                if (speedBonus > 0)
                    extraIdolRadiance[___target].speed = Mathf.Max(speedBonus, extraIdolRadiance[___target].speed);
                if (healthBonus > 0)
                    extraIdolRadiance[___target].health = Mathf.Max(healthBonus, extraIdolRadiance[___target].health);
                if (damageBonus > 0)
                    extraIdolRadiance[___target].damage = Mathf.Max(damageBonus, extraIdolRadiance[___target].damage);
                
                ___target.UpdateBuffs(false, true);
            }
            
            // ExtraHits with a health tier left means the idol absorbs this death. It gives up
            // part of its bonus and is revived with reduced health.
            if (forcerad.ConfigManager.ExtraHits.value && healthBonus > 0)
            {
                if (speedBonus > 0 && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    // Speed moves in slices of the bonus. With a speed bonus of 3 and healthBase
                    // 6, the idol loses 0.5 and the target gains 0.5.
                    float speedAdd = speedBonus / healthBase;
                    extraRadiance[___eid].speed -= speedAdd;
                    // When the config tier goes below 0, the overflow is taken from the starting
                    // tier instead, and the config tier is clamped to 0.
                    if (extraRadiance[___eid].speed < 0)
                    {
                        if (startingRadiance.ContainsKey(___eid))
                            startingRadiance[___eid].speed += extraRadiance[___eid].speed;
                        extraRadiance[___eid].speed = 0;
                    }
                    if(___target != null)
                        extraIdolRadiance[___target].speed += speedAdd;
                }

                if (damageBonus > 0 && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    float damageAdd = damageBonus / healthBase;
                    extraRadiance[___eid].damage -= damageAdd;
                    if (extraRadiance[___eid].damage < 0)
                    {
                        if (startingRadiance.ContainsKey(___eid))
                            startingRadiance[___eid].damage += extraRadiance[___eid].damage;
                        extraRadiance[___eid].damage = 0;
                    }
                    if(___target != null)
                        extraIdolRadiance[___target].damage += damageAdd;
                }


            
                // Spawns up to three head gore pieces at the beam's position, stopping early if
                // the gore pool returns nothing.
                for (int i = 0; i < 3; i++)
                {
                    GoreZone goreZone = GoreZone.ResolveGoreZone(__instance.transform);
                    GameObject gore = MonoSingleton<BloodsplatterManager>.Instance.GetGore(GoreType.Head, ___eid, false);
                    if (!gore)
                    {
                        break;
                    }
                    gore.transform.position = ___beam.transform.position;
                    gore.transform.SetParent(goreZone.goreZone, true);
                    gore.SetActive(true);
                    Bloodsplatter component;
                    if (gore.TryGetComponent<Bloodsplatter>(out component))
                    {
                        component.GetReady();
                    }
                }
                
                // With health bonus 2 and healthBase 6, the idol comes back at 1000 × 2 / 6 ≈ 333
                // health.
                ___eid.health = 1000f * (healthBonus / healthBase);
                // Each absorbed death costs at most one health tier. With no starting tier, a
                // bonus of 2 absorbs two deaths, and the third death takes the normal path.
                float healthSub = Mathf.Min(healthBonus, 1f);
                extraRadiance[___eid].health -= healthSub;
                if (extraRadiance[___eid].health < 0)
                {
                    if (startingRadiance.ContainsKey(___eid))
                        startingRadiance[___eid].health += extraRadiance[___eid].health;
                    extraRadiance[___eid].health = 0;
                }
                if (___target != null && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    {
                        extraIdolRadiance[___target].health += healthSub;
                        ___target.UpdateBuffs(false, true);
                    }
                }
                ___eid.UpdateBuffs(false, true);
                // Clearing the dead flag and skipping the original Death keeps the idol alive
                // after this hit.
                ___dead = false;
                return false;
            }
            else
            {
                // With AdditiveIdols on, the idol's remaining bonuses are added to the target in
                // full. The idol's own tiers are then zeroed so they are not counted again.
                if (___target != null && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    if (speedBonus > 0)
                    {
                        extraIdolRadiance[___target].speed += speedBonus;
                        extraRadiance[___eid].speed = 0;
                        if (startingRadiance.ContainsKey(___eid))
                            startingRadiance[___eid].speed = 0;
                    }
                                
                    if (damageBonus > 0)
                    {
                        extraIdolRadiance[___target].damage += damageBonus;
                        extraRadiance[___eid].damage = 0;
                        if (startingRadiance.ContainsKey(___eid))
                            startingRadiance[___eid].damage = 0;
                    }

                    if (healthBonus > 0)
                    {
                        extraIdolRadiance[___target].health += healthBonus;
                        extraRadiance[___eid].health = 0;
                        if (startingRadiance.ContainsKey(___eid))
                            startingRadiance[___eid].health = 0;
                    }
                    ___target.UpdateBuffs(false, true);
                }

                // The idol's buff flags are cleared before the game's Death runs.
                ___eid.speedBuff = false;
                ___eid.damageBuff = false;
                ___eid.healthBuff = false;
                return true;
            }
            
        }
    }
    
    /// <summary>
    /// Logs the dying enemy's final modifiers and tiers, then removes its entries from all five
    /// dictionaries.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.ProcessDeath))]
    class AnyDeath
    {
        static void Postfix(EnemyIdentifier __instance)
        {
            Console.WriteLine($"{__instance.enemyType} died: S{__instance.totalSpeedModifier} H{__instance.totalHealthModifier} D{__instance.totalDamageModifier}");
            if (extraRadiance.ContainsKey(__instance))
                Console.WriteLine($"tiers: S{extraRadiance[__instance].speed} H{extraRadiance[__instance].health} D{extraRadiance[__instance].damage}");
            
            // Removing entries means a later UpdateBuffs on the same identifier starts from fresh
            // config and starting tiers.
            if(extraRadiance.ContainsKey(__instance))
                extraRadiance.Remove(__instance);
            if (startingRadiance.ContainsKey(__instance))
                Console.WriteLine($"starting: S{startingRadiance[__instance].speed} H{startingRadiance[__instance].health} D{startingRadiance[__instance].damage}");
            
            if (startingRadiance.ContainsKey(__instance))
                startingRadiance.Remove(__instance);
            
            if (extraIdolRadiance.ContainsKey(__instance))
                Console.WriteLine($"idols: S{extraIdolRadiance[__instance].speed} H{extraIdolRadiance[__instance].health} D{extraIdolRadiance[__instance].damage}");

            if (extraIdolRadiance.ContainsKey(__instance))
                extraIdolRadiance.Remove(__instance);
            if (newRadiance.ContainsKey(__instance))
                newRadiance.Remove(__instance);
            if (currentRadiance.ContainsKey(__instance))
                currentRadiance.Remove(__instance);
                
        }
    }
}
