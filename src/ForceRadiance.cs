/*
 * Harmony patches that raise every enemy's buff tier by configured amounts, turn that tier into
 * speed, health and damage multipliers, and draw a tier-colored glow. Per-enemy state lives in
 * static dictionaries keyed by EnemyIdentifier: the UpdateBuffs prefix combines the mod's extra
 * tier, the game's own tier and any idol bonus into multipliers, and stores the chosen tier in
 * newRadiance. The SetOutline replacement compares newRadiance with currentRadiance and rebuilds
 * the DoubleRender effect, passing a negative value that the DoubleRender prefix reads as a
 * request to recolor the glow texture. Idol deaths and Deathcatcher respawns move tier between
 * enemies, ProcessDeath drops an enemy's entries, and scene load replaces all the dictionaries.
 * Config editing is locked while the level timer runs without cheats and unlocked again once the
 * end screen is shown.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Fields;

/// <summary>
/// Holds the shared per-enemy dictionaries and the nested Harmony patch classes, so each patch
/// reads and writes the same static state directly.
/// </summary>
public class ForceRadiance
{
    /// <summary>
    /// Mutable per-stat tier amounts. Instances sit in the dictionaries by reference and are edited
    /// in place, for example when IdolDeath subtracts from an enemy's extraRadiance entry.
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
    /// Tier added by the mod per stat. UpdateBuffs seeds it from config the first time it sees an
    /// enemy, and IdolDeath and RadiantRespawn change it later. Several patches index it directly,
    /// so they depend on UpdateBuffs having run for that enemy first.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> extraRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    /// <summary>
    /// Tier an enemy gained from idols that died while targeting it. UpdateBuffs adds it to the
    /// totals, or takes the maximum, depending on AdditiveIdols.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> extraIdolRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    /// <summary>
    /// The game's own radianceTier, copied per stat but only for stats whose buff flag or request
    /// counter was set. The other stats stay at 0.
    /// </summary>
    public static Dictionary<EnemyIdentifier, Radiance> startingRadiance = new Dictionary<EnemyIdentifier, Radiance>();
    /// <summary>
    /// Tier that the enemy's current glow was built for. SetOutline compares it with newRadiance to
    /// decide when to rebuild the effect.
    /// </summary>
    public static Dictionary<EnemyIdentifier, float> currentRadiance = new Dictionary<EnemyIdentifier, float>();
    /// <summary>
    /// Latest single tier computed for each enemy by UpdateBuffs or RadiantRespawn. It is read by
    /// SetOutline for the glow and its colors.
    /// </summary>
    public static Dictionary<EnemyIdentifier, float> newRadiance = new Dictionary<EnemyIdentifier, float>();

    /// <summary>
    /// Runs before every scene load and swaps in empty dictionaries, so entries for enemies of the
    /// previous scene, including ones that never reached ProcessDeath, do not carry over.
    /// </summary>
    [HarmonyPatch(typeof(SceneHelper))]
    [HarmonyPatch("OnSceneLoaded")]
    class ClearDicts
    {
        static void Prefix()
        {
            extraRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            extraIdolRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            startingRadiance = new Dictionary<EnemyIdentifier, Radiance>();
            currentRadiance = new Dictionary<EnemyIdentifier, float>();
            newRadiance = new Dictionary<EnemyIdentifier, float>();

            // The clones map of EnemyMultiplier is reset at the same point, so it starts empty for
            // each scene like the dictionaries above.
            forcerad.EnemyMultiplier.clones = new Dictionary<int, List<EnemyIdentifier>>();



            // Lock rule shared with ActivateConfig and DisableConfig: editing is disabled only
            // when a StatsManager exists, its timer is running and cheats are not enabled. A
            // missing AssistController counts as cheats off.
            StatsManager sman = MonoSingleton<StatsManager>.Instance;
            AssistController assistController = MonoSingleton<AssistController>.Instance;
            bool enableConfig = true;
            // Example: on a level with the timer running and no cheats, enableConfig becomes
            // false. The warning is then shown, because hidden is set to false, and the five
            // entries become read-only.
            if (sman != null && sman.timer && (assistController == null || assistController.cheatsEnabled == false)) enableConfig = false;
            forcerad.ConfigManager.EditWarning.hidden = enableConfig;
            forcerad.ConfigManager.ExtraRadiance.interactable = enableConfig;
            forcerad.ConfigManager.AdditiveRadiance.interactable = enableConfig;
            forcerad.ConfigManager.ExtraDifficultyPanel.interactable = enableConfig;
            forcerad.ConfigManager.IdolsPanel.interactable = enableConfig;
            forcerad.ConfigManager.BalanceTweaksPanel.interactable = enableConfig;
        }
    }

    [HarmonyPatch(typeof(DifficultyTitle))]
    [HarmonyPatch("Check")]
    public class AddNumber
    {
        /// <summary>
        /// Appends a short code for the active settings to the difficulty title after the game's
        /// Check has set it.
        /// </summary>
        static void Postfix(TMP_Text ___txt2)
        {
            // The code is built as follows: "+" for additive or "T" for non-additive, then the
            // tier, then "S" if sand is forced, then "xN" for game speed above 1. Example:
            // additive tier 2, sand on, speed 1.5 gives "+2S x1.5 ". Sand alone gives "+S ".
            string configText = "";
            if (forcerad.ConfigManager.ExtraRadiance.value > 0)
            {
                configText += forcerad.ConfigManager.AdditiveRadiance.value ? "+" : "T";
                configText += forcerad.ConfigManager.ExtraRadiance.value.ToString();
                if (forcerad.ConfigManager.ForceSand.value) configText += "S ";
                else configText += " ";
            }
            else if (forcerad.ConfigManager.ForceSand.value) configText += "+S ";
            if (forcerad.ConfigManager.GameSpeed.value > 1) configText += string.Format("x{0} ", forcerad.ConfigManager.GameSpeed.value);

            // When the title is wrapped in "--", every "--" is removed and the result is wrapped
            // again with the code inside. Example: "--VIOLENT--" splits into "", "VIOLENT" and "",
            // and becomes "--VIOLENT+2S --".
            if (___txt2.text.Contains("--"))
            {
                string[] split = ___txt2.text.Split("--");
                string secondHalf = "";
                for (int i = 0; i < split.Length; i++)
                {
                    secondHalf += split[i];
                }
                ___txt2.text = "--" + secondHalf + configText + "--";
            }
            else if (configText != "") ___txt2.text += " " + configText;
        }
    }

    [HarmonyPatch(typeof(PresenceController))]
    [HarmonyPatch("Start")]
    class AddPresenceNumber
    {
        /// <summary>
        /// Runs before PresenceController.Start and appends the same settings code to each entry of
        /// diffNames, with spaces instead of trailing space, e.g. " T3S x2".
        /// </summary>
        static void Prefix(PresenceController __instance)
        {
            string configText = " ";
            if (forcerad.ConfigManager.ExtraRadiance.value > 0)
            {
                configText += forcerad.ConfigManager.AdditiveRadiance.value ? "+" : "T";
                configText += forcerad.ConfigManager.ExtraRadiance.value.ToString();
                if (forcerad.ConfigManager.ForceSand.value) configText += "S";
            }
            else if (forcerad.ConfigManager.ForceSand.value) configText += "+S";
            if (forcerad.ConfigManager.GameSpeed.value > 1) configText += string.Format(" x{0}", forcerad.ConfigManager.GameSpeed.value);
            // The loop visits every difficulty name from the last to the first.
            for (int i = __instance.diffNames.Length - 1; i >= 0; i--)
            {
                // configText keeps its initial single space when no setting is active, and in that
                // case the names are left unchanged.
                if (configText != " ") __instance.diffNames[i] += configText;
            }

            
        }
    }

    [HarmonyPatch(typeof(FinalRank))]
    [HarmonyPatch("SetInfo")]
    class EndCard
    {
        /// <summary>
        /// After the game fills the end screen's extra info, rebuilds that text and appends colored
        /// lines for each active setting.
        /// </summary>
        static void Postfix(ref FinalRank __instance)
        {
            // Joining the pieces back with " (" removes the line break and indent before each
            // parenthesized part. Example: "A\n  (B)" becomes "A (B)".
            string[] extraSplit = __instance.extraInfo.text.Split("\n  (");
            __instance.extraInfo.text = "";
            for (int i = 0; i < extraSplit.Length; i++)
            {
                __instance.extraInfo.text += extraSplit[i];
                if (i < extraSplit.Length - 1) __instance.extraInfo.text += " (";
            }
            if (forcerad.ConfigManager.ExtraRadiance.value > 0)
            {
                __instance.extraInfo.text += "+ ";
                string letters = "RADIANCE TIER ";
                letters += forcerad.ConfigManager.AdditiveRadiance.value ? "+" : "";
                letters += forcerad.ConfigManager.ExtraRadiance.value.ToString();
                var chars = letters.ToCharArray();
                // The tier is worked in hundredths: promotion is the tier times 100, firstColor is
                // its whole tier and progress is the fraction toward the next palette entry.
                // Example: tier 2.5 gives promotion 250, firstColor 2 and progress 0.5.
                float promotion = forcerad.ConfigManager.ExtraRadiance.value * 100;
                int firstColor = Mathf.FloorToInt(promotion / 100);
                float progress = (promotion % 100) / 100;

                // first radiance point: left color for first half of tier, then right color
                // every radiance point inbetween: both colors, lerped between both at tier level
                // every radiance point after: right color for first half of tier +1, then left color of next tier
                if (firstColor == 0)
                {
                    // Below tier 1 the scale runs in half steps. Tier 0.75 gives progress 25/50 =
                    // 0.5 with firstColor floor(1.5)-1 = 0. Tier 0.3 gives progress 0.6 with
                    // firstColor -1, so the text fades in from transparent toward palette entry 0.
                    progress = (promotion % 50) / 50;
                    firstColor = Mathf.FloorToInt((promotion / 50)) - 1;
                }
                int secondColor;
                // Rainbow lets secondColor go past 5, and the "% 6" below wraps it back into the
                // palette. Loop wraps both indices. Any other option clamps both indices to 5, so
                // high tiers stay on the last entry.
                if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Rainbow)
                    secondColor = firstColor + 1;
                else if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Loop)
                {
                    secondColor = (firstColor + 1) % 6;
                    firstColor %= 6;
                }
                else
                    secondColor = Mathf.Min(5, firstColor + 1);
                // Clamping here keeps the Color1 and Color2 lookups within six entries for
                // Rainbow, whose firstColor is not wrapped. Example: Rainbow tier 7.5 gives
                // firstColor 5 and secondColor 8 % 6 = 2.
                firstColor = Mathf.Min(5, firstColor);

                // Each palette entry is a pair. Color1 is the start of the tier's gradient and
                // Color2 is its end.
                Color mainColor1 = forcerad.ConfigManager.Color1[secondColor % 6].value;
                Color mainColor2 = forcerad.ConfigManager.Color2[secondColor % 6].value;
                Color subColor1 = forcerad.ConfigManager.Color1[Mathf.Max(0, firstColor)].value;
                Color subColor2 = forcerad.ConfigManager.Color2[Mathf.Max(0, firstColor)].value;
                // A negative firstColor only comes from the half-step case for tiers under 0.5.
                // Transparent black is the starting color there instead of a palette entry.
                if (firstColor < 0)
                {
                    subColor1 = new Color(0, 0, 0, 0);
                    subColor2 = new Color(0, 0, 0, 0);
                }

                // The two ends of the text gradient move from the lower tier's pair to the upper
                // tier's pair by progress. At 2.5 they sit halfway between entries 2 and 3.
                Color finalColor1 = Color.Lerp(subColor1, mainColor1, progress);
                Color finalColor2 = Color.Lerp(subColor2, mainColor2, progress);

                for (int i = 0; i < chars.Length; i++)
                {
                    // Letter i gets position i/(n-1), so the first letter takes finalColor1 and
                    // the last takes finalColor2. The label is at least 15 characters long, so n-1
                    // is never zero.
                    Color finalLetterColor = Color.Lerp(finalColor1, finalColor2, (float)i / (chars.Length - 1));
                    // ToHtmlStringRGB drops alpha, so the transparent start used for low tiers
                    // shows here as black blended toward the palette color.
                    string hex = ColorUtility.ToHtmlStringRGB(finalLetterColor);
                    __instance.extraInfo.text += string.Format("<color=#{0}>{1}</color>", hex, chars[i]);
                }

                __instance.extraInfo.text += "\r\n";
            }
            // The per-stat bonuses get their own line when any of them is above zero, showing the
            // raw config values and not the combined tiers.
            if (forcerad.ConfigManager.ExtraSpeed.value > 0 || forcerad.ConfigManager.ExtraHealth.value > 0 || forcerad.ConfigManager.ExtraDamage.value > 0)
            {
                __instance.extraInfo.text += string.Format("+ EXTRA RADIANCE:\n  (" +
                    "<color=#55ccff>SPD +{0}</color> <color=#44ee66>HP +{1}</color> <color=#ee4444>DMG +{2}</color>)\r\n",
                    forcerad.ConfigManager.ExtraSpeed.value,
                    forcerad.ConfigManager.ExtraHealth.value,
                    forcerad.ConfigManager.ExtraDamage.value);
            }
            if (forcerad.ConfigManager.GameSpeed.value > 1) __instance.extraInfo.text += string.Format("+ <color=#7de8f2>GAMESPEED x{0}</color>\r\n", forcerad.ConfigManager.GameSpeed.value);
            if (forcerad.ConfigManager.ForceSand.value) __instance.extraInfo.text += "+ <color=#f9dd75>SANDED</color>\r\n";

            // Once the end screen is shown, editing is unlocked whatever the timer and cheat
            // state, until the next scene load or timer start checks the rule again.
            forcerad.ConfigManager.EditWarning.hidden = true;
            forcerad.ConfigManager.ExtraRadiance.interactable = true;
            forcerad.ConfigManager.AdditiveRadiance.interactable = true;
            forcerad.ConfigManager.ExtraDifficultyPanel.interactable = true;
            forcerad.ConfigManager.IdolsPanel.interactable = true;
            forcerad.ConfigManager.BalanceTweaksPanel.interactable = true;
        }
    }


    [HarmonyPatch(typeof(CheatsController))]
    [HarmonyPatch("ActivateCheats")]
    class ActivateConfig
    {
        /// <summary>
        /// Runs after cheats are activated. It applies the same lock rule, so turning cheats on
        /// mid-level unlocks the config.
        /// </summary>
        static void Postfix()
        {
            StatsManager sman = MonoSingleton<StatsManager>.Instance;
            AssistController assistController = MonoSingleton<AssistController>.Instance;
            bool enableConfig = true;
            if (sman != null && sman.timer && (assistController == null || assistController.cheatsEnabled == false)) enableConfig = false;
            forcerad.ConfigManager.EditWarning.hidden = enableConfig;
            forcerad.ConfigManager.ExtraRadiance.interactable = enableConfig;
            forcerad.ConfigManager.AdditiveRadiance.interactable = enableConfig;
            forcerad.ConfigManager.ExtraDifficultyPanel.interactable = enableConfig;
            forcerad.ConfigManager.IdolsPanel.interactable = enableConfig;
            forcerad.ConfigManager.BalanceTweaksPanel.interactable = enableConfig;
        }
    }

    [HarmonyPatch(typeof(StatsManager))]
    [HarmonyPatch("StartTimer")]
    class DisableConfig
    {
        /// <summary>
        /// Runs after the level timer starts. It applies the same lock rule, using the patched
        /// StatsManager itself in place of the singleton lookup.
        /// </summary>
        static void Postfix(StatsManager __instance)
        {
            AssistController assistController = MonoSingleton<AssistController>.Instance;
            bool enableConfig = true;
            if (__instance != null && __instance.timer && (assistController == null || assistController.cheatsEnabled == false)) enableConfig = false;
            forcerad.ConfigManager.EditWarning.hidden = enableConfig;
            forcerad.ConfigManager.ExtraRadiance.interactable = enableConfig;
            forcerad.ConfigManager.AdditiveRadiance.interactable = enableConfig;
            forcerad.ConfigManager.ExtraDifficultyPanel.interactable = enableConfig;
            forcerad.ConfigManager.IdolsPanel.interactable = enableConfig;
            forcerad.ConfigManager.BalanceTweaksPanel.interactable = enableConfig;
        }
    }

    [HarmonyPatch(typeof(TimeController))]
    [HarmonyPatch("Update")]
    class SpeedHack
    {
        /// <summary>
        /// At GameSpeed 1 or below, the game's Update runs unchanged. Above 1, this prefix returns
        /// false, so it replaces TimeController.Update entirely for as long as the setting stays
        /// above 1.
        /// </summary>
        static bool Prefix(TimeController __instance)
        {
            if (forcerad.ConfigManager.GameSpeed.value <= 1) return true;
            if (__instance.controlTimeScale)
            {
                // With major assists on, the assist game speed is multiplied by the setting.
                // Example: assist speed 0.8 with GameSpeed 2 gives timeScale 1.6, and
                // Time.timeScale becomes 1.6 times timeScaleModifier.
                if (MonoSingleton<AssistController>.Instance.majorEnabled)
                {
                    // The write happens only when the target differs from the current timeScale,
                    // so an unchanged frame leaves Time.timeScale alone.
                    if (__instance.timeScale != MonoSingleton<AssistController>.Instance.gameSpeed * forcerad.ConfigManager.GameSpeed.value)
                    {
                        __instance.timeScale = MonoSingleton<AssistController>.Instance.gameSpeed * forcerad.ConfigManager.GameSpeed.value;
                        Time.timeScale = __instance.timeScale * __instance.timeScaleModifier;
                    }
                }
                else
                {
                    if (__instance.timeScale != forcerad.ConfigManager.GameSpeed.value)
                    {
                        __instance.timeScale = forcerad.ConfigManager.GameSpeed.value;
                        Time.timeScale = __instance.timeScale * __instance.timeScaleModifier;
                    }
                }
            }
            // Returning false here also skips the rest of the game's Update, including the frames
            // where controlTimeScale is false and nothing is written.
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier))]
    [HarmonyPatch("Start")]
    class Start
    {
        /// <summary>
        /// After an enemy starts, applies the mod's buffs and forced sand. Inactive objects are
        /// skipped, so they only get this treatment if Start runs again while active.
        /// </summary>
        static void Postfix(ref EnemyIdentifier __instance)
        {
            if (__instance == null || !__instance.gameObject.activeInHierarchy) return;

            // UpdateBuffs is called only when the four settings add up to more than zero. With all
            // of them at zero, no dictionary entry is created here and the game's own buff
            // handling is left alone.
            if (!__instance.dead && forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraHealth.value + forcerad.ConfigManager.ExtraSpeed.value + forcerad.ConfigManager.ExtraDamage.value > 0)
            {
                __instance.UpdateBuffs();
            }
            // Puppets are never sandified here, even when ForceSand is on.
            if (!__instance.puppet && forcerad.ConfigManager.ForceSand.value) __instance.Sandify();
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier))]
    [HarmonyPatch("UpdateBuffs")]
    class UpdateBuffs
    {
        /// <summary>
        /// A void prefix, so the game's UpdateBuffs still runs after it. It computes the mod's
        /// total speed, health and damage modifiers and the enemy's glow tier.
        /// </summary>
        static void Prefix(ref EnemyIdentifier __instance, ref bool ___puppet, float ___puppetSpawnTimer)
        {
            // Non-puppets recompute on every call. A puppet does the full computation only once,
            // when it has no extraRadiance entry yet, and after that only the spawn-timer block
            // below touches it.
            if (!___puppet || !extraRadiance.ContainsKey(__instance))
            {
                // Each stat's extra tier is the global extra tier plus that stat's own bonus.
                // Example: ExtraRadiance 2 and ExtraSpeed 1 give extraSpeed 3.
                float extraSpeed = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraSpeed.value;
                float extraHealth = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraHealth.value;
                float extraDamage = forcerad.ConfigManager.ExtraRadiance.value + forcerad.ConfigManager.ExtraDamage.value;

                // A stat counts as buffed by the game if its flag is set or another source has
                // requested that buff.
                bool canUseSpeed = __instance.speedBuff || __instance.speedBuffRequests > 0;
                bool canUseHealth = __instance.healthBuff || __instance.healthBuffRequests > 0;
                bool canUseDamage = __instance.damageBuff || __instance.damageBuffRequests > 0;

                float totalSpeed;
                float totalHealth;
                float totalDamage;
                float totalRadiance;

                // Seeded only on the first call. Later calls keep whatever the entry holds, so
                // config changes made after an enemy spawned do not reach it, while edits from
                // IdolDeath and RadiantRespawn do.
                if (!extraRadiance.ContainsKey(__instance))
                {
                    extraRadiance.Add(__instance, new Radiance(extraSpeed, extraHealth, extraDamage));
                }
                if (!startingRadiance.ContainsKey(__instance))
                {
                    startingRadiance.Add(__instance, new Radiance(0, 0, 0));
                }

                // An enemy buffed by the game but at tier 0 is raised to tier 1, so that the buff
                // counts as one tier in startingRadiance.
                if ((canUseSpeed || canUseHealth || canUseDamage) && __instance.radianceTier == 0)
                {
                    __instance.radianceTier = 1;
                }
                // The entry is replaced with a new object each time, holding the game tier only
                // for buffed stats. When radianceTier is -1, as IdolDeath sets it, this block is
                // skipped and the edited startingRadiance values are kept.
                if (__instance.radianceTier > 0)
                {
                    startingRadiance[__instance] = new Radiance(0, 0, 0);
                    if (canUseSpeed)
                    {
                        startingRadiance[__instance].speed = __instance.radianceTier;
                    }
                    if (canUseHealth)
                    {
                        startingRadiance[__instance].health = __instance.radianceTier;
                    }
                    if (canUseDamage)
                    {
                        startingRadiance[__instance].damage = __instance.radianceTier;
                    }
                }

                // The totals are reset to 1 before being multiplied below, so repeated calls do
                // not compound.
                __instance.totalSpeedModifier = 1f;
                __instance.totalHealthModifier = 1f;
                __instance.totalDamageModifier = 1f;

                totalSpeed = extraRadiance[__instance].speed;
                totalHealth = extraRadiance[__instance].health;
                totalDamage = extraRadiance[__instance].damage;

                // Additive mode sums the mod's tier and the game's tier; otherwise the larger of
                // the two is used. Example: extra 2 with game tier 1 gives 3 additive, or 2
                // otherwise.
                totalSpeed = forcerad.ConfigManager.AdditiveRadiance.value
                    ? totalSpeed + startingRadiance[__instance].speed : Mathf.Max(totalSpeed, startingRadiance[__instance].speed);

                totalHealth = forcerad.ConfigManager.AdditiveRadiance.value
                    ? totalHealth + startingRadiance[__instance].health : Mathf.Max(totalHealth, startingRadiance[__instance].health);

                totalDamage = forcerad.ConfigManager.AdditiveRadiance.value
                    ? totalDamage + startingRadiance[__instance].damage : Mathf.Max(totalDamage, startingRadiance[__instance].damage);

                // The idol bonus is added in additive mode, capped per stat by MaxXBonus when
                // CapBonuses is on, and otherwise taken as a maximum. Example: idol speed 4 with
                // cap 2 adds 2.
                if (extraIdolRadiance.ContainsKey(__instance))
                {
                    if (forcerad.ConfigManager.AdditiveIdols.value)
                    {
                        totalSpeed += forcerad.ConfigManager.CapBonuses.value
                            ? Mathf.Min(forcerad.ConfigManager.MaxSpeedBonus.value, extraIdolRadiance[__instance].speed) : extraIdolRadiance[__instance].speed;
                        totalHealth += forcerad.ConfigManager.CapBonuses.value
                            ? Mathf.Min(forcerad.ConfigManager.MaxHealthBonus.value, extraIdolRadiance[__instance].health) : extraIdolRadiance[__instance].health;
                        totalDamage += forcerad.ConfigManager.CapBonuses.value
                            ? Mathf.Min(forcerad.ConfigManager.MaxDamageBonus.value, extraIdolRadiance[__instance].damage) : extraIdolRadiance[__instance].damage;
                    }
                    else
                    {
                        totalSpeed = Mathf.Max(totalSpeed, extraIdolRadiance[__instance].speed);
                        totalHealth = Mathf.Max(totalHealth, extraIdolRadiance[__instance].health);
                        totalDamage = Mathf.Max(totalDamage, extraIdolRadiance[__instance].damage);
                    }
                }

                float tier;
                // Equalizing collapses the three totals into one value picked by EqualizeOptions,
                // which is then used for all three stats. AverageTwo averages the two largest:
                // totals 3, 1 and 2 give (6 - 1) / 2 = 2.5.
                if (forcerad.ConfigManager.EqualizeRadiance.value)
                {
                    switch (forcerad.ConfigManager.EqualizeOptions.value)
                    {
                        case forcerad.ConfigManager.TierBehaviorOptions.Speed:
                            tier = totalSpeed;
                            break;
                        case forcerad.ConfigManager.TierBehaviorOptions.Health:
                            tier = totalHealth;
                            break;
                        case forcerad.ConfigManager.TierBehaviorOptions.Damage:
                            tier = totalDamage;
                            break;
                        case forcerad.ConfigManager.TierBehaviorOptions.Highest:
                            tier = Mathf.Max(totalSpeed, totalHealth, totalDamage);
                            break;
                        case forcerad.ConfigManager.TierBehaviorOptions.Average:
                            tier = (totalSpeed + totalHealth + totalDamage) / 3.0f;
                            break;
                        case forcerad.ConfigManager.TierBehaviorOptions.AverageTwo:
                            tier = (totalSpeed + totalHealth + totalDamage - Mathf.Min(totalSpeed, totalHealth, totalDamage)) / 2.0f;
                            break;
                        default:
                            tier = Mathf.Max(totalSpeed, totalHealth, totalDamage);
                            break;
                    }
                    
                    totalSpeed = tier;
                    totalHealth = totalSpeed;
                    totalDamage = totalSpeed;
                }
                // TierBehavior picks the single tier used for the glow and the Providence wing
                // colors. After equalizing, all three totals are equal, so every option gives the
                // same result.
                switch (forcerad.ConfigManager.TierBehavior.value)
                {
                    case forcerad.ConfigManager.TierBehaviorOptions.Speed:
                        tier = totalSpeed;
                        break;
                    case forcerad.ConfigManager.TierBehaviorOptions.Health:
                        tier = totalHealth;
                        break;
                    case forcerad.ConfigManager.TierBehaviorOptions.Damage:
                        tier = totalDamage;
                        break;
                    case forcerad.ConfigManager.TierBehaviorOptions.Highest:
                        tier = Mathf.Max(totalSpeed, totalHealth, totalDamage);
                        break;
                    case forcerad.ConfigManager.TierBehaviorOptions.Average:
                        tier = (totalSpeed + totalHealth + totalDamage) / 3.0f;
                        break;
                    case forcerad.ConfigManager.TierBehaviorOptions.AverageTwo:
                        tier = (totalSpeed + totalHealth + totalDamage - Mathf.Min(totalSpeed, totalHealth, totalDamage)) / 2.0f;
                        break;
                    default:
                        tier = Mathf.Max(totalSpeed, totalHealth, totalDamage);
                        break;
                }

                totalRadiance = tier;
                
                // A Providence with any tier can have its buff modifiers replaced by the
                // configured values, and its wings tinted. This is done before the multipliers
                // below read those modifiers.
                if (__instance.enemyType == EnemyType.Providence && totalRadiance > 0)
                {
                    if (forcerad.ConfigManager.NerfProvs.value)
                    {
                        __instance.speedBuffModifier = forcerad.ConfigManager.ProvSpeed.value;
                        __instance.healthBuffModifier = forcerad.ConfigManager.ProvHealth.value;
                    }
                    // ProvColors takes the tier in hundredths, e.g. 2.5 is passed as 250.
                    if (forcerad.ConfigManager.VisibleProvs.value) ProvColors(ref __instance, totalRadiance * 100);
                }
                else if (__instance.enemyType == EnemyType.Drone)
                {
                    if (forcerad.ConfigManager.NerfDrones.value)
                    {
                        __instance.speedBuffModifier = forcerad.ConfigManager.DroneSpeed.value;
                        __instance.healthBuffModifier = forcerad.ConfigManager.DroneHealth.value;
                    }
                }

                // Records the tier for SetOutline, which rebuilds the glow when this value differs
                // from currentRadiance.
                if (!newRadiance.ContainsKey(__instance))
                    newRadiance.Add(__instance, totalRadiance);
                else
                    newRadiance[__instance] = totalRadiance;

                // Above tier 1 the multiplier grows by a quarter of the buff modifier per tier; at
                // tier 1 or below it rises linearly from 1. Example with modifier 1.5: tier 3
                // gives 1.5 × 1.5 = 2.25, and tier 0.5 gives 1.25. Both forms give 1.5 at tier 1.
                if (totalSpeed > 0) __instance.totalSpeedModifier *= totalSpeed > 1 ? __instance.speedBuffModifier * (0.75f + totalSpeed / 4f) : 1 + totalSpeed * (__instance.speedBuffModifier - 1f);
                if (totalHealth > 0) __instance.totalHealthModifier *= totalHealth > 1 ? __instance.healthBuffModifier * (0.75f + totalHealth / 4f) : 1 + totalHealth * (__instance.healthBuffModifier - 1f);

                // A damage modifier of 1 or below is treated as 1.5. In scaling mode the
                // multiplier moves from 1 to 1 + extraModifier as totalDamage approaches
                // MaxDamageTier. Mathf.Lerp clamps, so it stops growing past that tier. Example:
                // 1.5, max multiplier 3, max tier 10 and damage tier 5 give extraModifier 2 and a
                // multiplier of 2.
                float tempDamage = __instance.damageBuffModifier <= 1f ? 1.5f : __instance.damageBuffModifier;
                float extraModifier = (tempDamage - 1f) * (forcerad.ConfigManager.MaxDamageMultiplier.value - 1f) * 2f;
                if (forcerad.ConfigManager.ScalingDamage.value)
                    __instance.totalDamageModifier *= Mathf.Lerp(1f, 1 + extraModifier, totalDamage / forcerad.ConfigManager.MaxDamageTier.value);
                else if (totalDamage > 0) __instance.totalDamageModifier *= tempDamage;
            }

            // Puppets, other than ThroneProjectile, get their multipliers reworked during their
            // first second of spawn time.
            if (___puppet && __instance.enemyType != EnemyType.ThroneProjectile && ___puppetSpawnTimer < 1)
            {
                // At exactly zero spawn time, the health and damage multipliers are rebuilt from
                // the stored tiers, using the configured Providence or Drone modifiers when those
                // are on.
                if (___puppetSpawnTimer == 0)
                {
                    if (__instance.enemyType == EnemyType.Providence && forcerad.ConfigManager.NerfProvs.value)
                    {
                        __instance.speedBuffModifier = forcerad.ConfigManager.ProvSpeed.value;
                        __instance.healthBuffModifier = forcerad.ConfigManager.ProvHealth.value;
                    }
                    else if (__instance.enemyType == EnemyType.Drone && forcerad.ConfigManager.NerfDrones.value)
                    {
                        __instance.speedBuffModifier = forcerad.ConfigManager.DroneSpeed.value;
                        __instance.healthBuffModifier = forcerad.ConfigManager.DroneHealth.value;
                    }
                    __instance.totalHealthModifier = 1f;
                    __instance.totalDamageModifier = 1f;

                    // The extraRadiance entry exists here: a puppet without one took the branch
                    // above, which adds it in the same call.
                    float totalHealth = extraRadiance[__instance].health;
                    float totalDamage = extraRadiance[__instance].damage;

                    if (startingRadiance.ContainsKey(__instance))
                    {
                        totalHealth = forcerad.ConfigManager.AdditiveRadiance.value
                            ? totalHealth + startingRadiance[__instance].health : Mathf.Max(totalHealth, startingRadiance[__instance].health);
                        totalDamage = forcerad.ConfigManager.AdditiveRadiance.value
                            ? totalDamage + startingRadiance[__instance].damage : Mathf.Max(totalDamage, startingRadiance[__instance].damage);
                    }

                    __instance.totalHealthModifier *= totalHealth > 1 ? __instance.healthBuffModifier * (0.75f + totalHealth / 4f) : 1f + totalHealth * (__instance.healthBuffModifier - 1f);
                    // Puppets get half the health multiplier that the same tier gives a normal
                    // enemy.
                    __instance.totalHealthModifier /= 2;

                    float tempDamage = __instance.damageBuffModifier <= 1f ? 1.5f : __instance.damageBuffModifier;
                    float extraModifier = (tempDamage - 1f) * (forcerad.ConfigManager.MaxDamageMultiplier.value - 1f) * 2f;
                    if (forcerad.ConfigManager.ScalingDamage.value)
                        __instance.totalDamageModifier *= Mathf.Lerp(1f, 1 + extraModifier, totalDamage / forcerad.ConfigManager.MaxDamageTier.value);
                    else if (totalDamage > 0) __instance.totalDamageModifier *= tempDamage;
                }

                __instance.totalSpeedModifier = 1f;
                float totalSpeed = extraRadiance[__instance].speed;
                if (startingRadiance.ContainsKey(__instance))
                    totalSpeed = forcerad.ConfigManager.AdditiveRadiance.value
                        ? totalSpeed + startingRadiance[__instance].speed : Mathf.Max(totalSpeed, startingRadiance[__instance].speed);

                // The speed multiplier is rebuilt on every call while spawn time is under 1, using
                // the same curve as for other enemies, so the ramp below is never applied twice.
                __instance.totalSpeedModifier *= totalSpeed > 1 ? __instance.speedBuffModifier * (0.75f + totalSpeed / 4f) : 1f + totalSpeed * (__instance.speedBuffModifier - 1f);

                // The ramp holds the puppet nearly still, then speeds it up toward the end of its
                // spawn time. At timer 0 the factor is 0.01, at 0.5 it is 0.02, and at 0.9 it is
                // 0.01 + (0.45 - 0.01) × 0.9 ≈ 0.41.
                __instance.totalSpeedModifier *= Mathf.Lerp(0.01f, Mathf.Max(0.01f, ___puppetSpawnTimer - 0.75f) * 3, ___puppetSpawnTimer);
            }
        }

        /// <summary>
        /// Tints a Providence's two wing materials using the same palette scheme as the end screen,
        /// with the tier given in hundredths.
        /// </summary>
        static void ProvColors(ref EnemyIdentifier __instance, float totalRadiance)
        {
            // The tier is measured from Baseline. Example: tier 3 (300) with Baseline 1 leaves
            // 200, so firstColor is 2 and progress is 0.
            totalRadiance -= forcerad.ConfigManager.Baseline.value * 100f;
            int firstColor = Mathf.FloorToInt(totalRadiance / 100);
            float progress = (totalRadiance % 100) / 100;

            // first radiance point: left color for first half of tier, then right color
            // every radiance point inbetween: both colors, lerped between both at tier level
            // every radiance point after: right color for first half of tier +1, then left color of next tier
            if (firstColor == 0)
            {
                progress = (totalRadiance % 50) / 50;
                firstColor = Mathf.FloorToInt((totalRadiance / 50)) - 1;
            }
            int secondColor;
            if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Rainbow)
                secondColor = firstColor + 1;
            else if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Loop)
            {
                secondColor = (firstColor + 1) % 6;
                firstColor %= 6;
            }
            else
                secondColor = Mathf.Min(5, firstColor + 1);
            firstColor = Mathf.Min(5, firstColor);

            Color mainColor1 = forcerad.ConfigManager.Color1[secondColor % 6].value;
            Color mainColor2 = forcerad.ConfigManager.Color2[secondColor % 6].value;
            Color subColor1 = forcerad.ConfigManager.Color1[Mathf.Max(0, firstColor)].value;
            Color subColor2 = forcerad.ConfigManager.Color2[Mathf.Max(0, firstColor)].value;
            if (firstColor < 0)
            {
                subColor1 = new Color(0, 0, 0, 0);
                subColor2 = new Color(0, 0, 0, 0);
            }

            Color finalColor1 = Color.Lerp(subColor1, mainColor1, progress);
            Color finalColor2 = Color.Lerp(subColor2, mainColor2, progress);

            GameObject pwObj = __instance.transform.Find("Providence").gameObject;
            if (pwObj == null) return;
            GameObject wingObj1 = pwObj.transform.Find("Primary Wings").gameObject;
            if (wingObj1 == null) return;
            // Reading material gives the renderer its own material instance, so only this enemy's
            // wings change. VisibilityLevel blends from white at 0 to the full tier color at 1.
            wingObj1.GetComponent<SkinnedMeshRenderer>().material.color = Color.Lerp(new Color(1, 1, 1), finalColor1, forcerad.ConfigManager.VisibilityLevel.value);

            // The secondary wings take the other end of the gradient, finalColor2.
            GameObject wingObj2 = pwObj.transform.Find("SecondaryWings").gameObject;
            if (wingObj2 == null) return;
            wingObj2.GetComponent<SkinnedMeshRenderer>().material.color = Color.Lerp(new Color(1, 1, 1), finalColor2, forcerad.ConfigManager.VisibilityLevel.value);
        }
    }

    [HarmonyPatch(typeof(EnemySimplifier))]
    [HarmonyPatch("SetOutline")]
    class SetOutline
    {
        /// <summary>
        /// Replaces EnemySimplifier.SetOutline entirely (it returns false). It redoes the game's
        /// material, sand, blessing and outline updates through the private fields passed in, then
        /// manages the radiance glow from newRadiance.
        /// </summary>
        static bool Prefix(ref EnemySimplifier __instance, ref bool forceUpdate, ref bool ___playerDistCheck,
            ref GameObject ___player, ref OptionsManager ___oman, ref bool ___hasSimplifiedMaterial,
            ref EnemySimplifier.MaterialState ___currentState, ref bool ___hasEnragedSimplified, 
            ref EnemySimplifier.MaterialState ___lastState, ref bool ___lastSandified, ref bool ___lastBlessed,
            ref Dictionary<EnemySimplifier.MaterialState, Material> ___materialDict, 
            ref Renderer ___meshrenderer, ref int ___shouldBeOutlined, ref int ___lastOutlineState,
            ref MaterialPropertyBlock ___propBlock, int ___HasSandBuff, int ___NewSanded,
            int ___Blessed, int ___Outline, int ___ForceOutline)
        {
            // Far enemies count as simplified. playerDistCheck is true past the
            // simplified-distance setting and drives both the material choice and the outline.
            ___playerDistCheck = Vector3.Distance(__instance.enemyRootTransform.position, ___player.transform.position) > ___oman.simplifiedDistance;
            if (!__instance.enemyScriptHandlesEnrage)
            {
                if (___oman.simplifyEnemies && ___hasSimplifiedMaterial && ___playerDistCheck && !___oman.outlinesOnly)
                {
                    ___currentState = ((__instance.enraged && ___hasEnragedSimplified) ? EnemySimplifier.MaterialState.SimplifiedEnrage : EnemySimplifier.MaterialState.Simplified);
                }
                else
                {
                    ___currentState = (__instance.enraged ? EnemySimplifier.MaterialState.OriginalEnrage : EnemySimplifier.MaterialState.Original);
                }
            }
            // The materials are refreshed when the material state, the sand state or the blessing
            // changes, or when forceUpdate is set. Stalkers never count as sanded here.
            bool stateChanged = ___currentState != ___lastState;
            bool sandified = false;
            bool blessed = false;
            if (__instance.eid && !__instance.eid.dead)
            {
                blessed = __instance.eid.blessed;
                if (__instance.eid.enemyType != EnemyType.Stalker && __instance.eid.sandified)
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
                // Slot 0 always takes the material for the current state. Slots 1 and 2 swap only
                // when their simplified materials exist, and they show the original only in the
                // plain Original state.
                __instance.matList[0] = ___materialDict[___currentState];
                if (__instance.simplifiedMaterial2 != null)
                {
                    __instance.matList[1] = ((___currentState == EnemySimplifier.MaterialState.Original) ?
                        __instance.originalMaterial2 : __instance.simplifiedMaterial2);
                }
                if (__instance.simplifiedMaterial3 != null)
                {
                    __instance.matList[2] = ((___currentState == EnemySimplifier.MaterialState.Original) ?
                        __instance.originalMaterial3 : __instance.simplifiedMaterial3);
                }
                ___meshrenderer.materials = __instance.matList;
            }
            ___shouldBeOutlined = (___oman.simplifyEnemies && ___playerDistCheck ? 1 : 0);
            bool outlineStateChanged = ___shouldBeOutlined != ___lastOutlineState;

            // On a forced update, the four blend and outline floats are reset on each material in
            // matList.
            if (forceUpdate)
            {
                foreach (Material material in __instance.matList)
                {
                    material.SetFloat("_BlendOp1", 0f);
                    material.SetFloat("_SrcBlend1", 1f);
                    material.SetFloat("_DstBlend1", 0f);
                    material.SetFloat("_ForceOutlineBehind", 0f);
                }
            }
            // The property block is rewritten only when the outline or material state changed, so
            // unchanged frames skip the GetPropertyBlock and SetPropertyBlock work.
            if (outlineStateChanged || stateChanged)
            {
                ___meshrenderer.GetPropertyBlock(___propBlock);
                ___propBlock.SetFloat(___HasSandBuff, sandified ? 1f : 0f);
                ___propBlock.SetFloat(___NewSanded, sandified ? 1f : 0f);
                ___propBlock.SetFloat(___Blessed, blessed ? 1f : 0f);
                ___propBlock.SetFloat(___Outline, ___shouldBeOutlined);
                ___propBlock.SetFloat(___ForceOutline, 0.5f);
                ___meshrenderer.SetPropertyBlock(___propBlock);
            }
            ___lastState = ___currentState;
            ___lastOutlineState = ___shouldBeOutlined;
            if (__instance.eid)
            {
                // Missing entries start at 0, so the lookups below do not throw, including for
                // enemies that UpdateBuffs never handled.
                if (!newRadiance.ContainsKey(__instance.eid)) newRadiance.Add(__instance.eid, 0);
                if (!currentRadiance.ContainsKey(__instance.eid)) currentRadiance.Add(__instance.eid, 0);
                // When the tier changes and an effect exists, the effect is removed and
                // currentRadiance is set to 0. With no effect present, currentRadiance takes the
                // new tier. The glow is therefore rebuilt over two passes.
                if (currentRadiance[__instance.eid] != newRadiance[__instance.eid])
                {
                    if (__instance.radianceEffect != null) currentRadiance[__instance.eid] = 0;
                    else currentRadiance[__instance.eid] = newRadiance[__instance.eid];
                    __instance.radianceEffect?.RemoveEffect();
                }
                // A DoubleRender is added only when the tier is above Baseline. With CustomColors
                // on, the tier is passed as negative hundredths (2.5 becomes -250), which the
                // DoubleRender prefix below reads as a color request.
                if (__instance.radianceEffect == null && currentRadiance[__instance.eid] - forcerad.ConfigManager.Baseline.value > 0)
                {
                    __instance.radianceEffect = ___meshrenderer.gameObject.AddComponent<DoubleRender>();
                    __instance.radianceEffect.subMeshesToIgnore = __instance.radiantSubmeshesToIgnore;
                    if (forcerad.ConfigManager.CustomColors.value) __instance.radianceEffect.SetOutline(Mathf.FloorToInt(-100 * (newRadiance[__instance.eid])));
                }
                else __instance.radianceEffect?.SetOutline(___oman.simplifyEnemies && ___playerDistCheck ? 1 : 0);
            }
            return false;
        }
    }
    [HarmonyPatch(typeof(DoubleRender))]
    [HarmonyPatch("SetOutline")]
    class DoubleRenderSetOutline
    {
        /// <summary>
        /// Intercepts DoubleRender.SetOutline only for negative arguments with CustomColors on.
        /// Zero and positive values go to the game's own method. It builds a recolored copy of the
        /// radiant buff material and a new command buffer.
        /// </summary>
        static bool Prefix(DoubleRender __instance, int showOultine,
            ref CameraController ___cc, ref Camera ___currentCam, ref CommandBuffer ___cb)
        {
            if (!forcerad.ConfigManager.CustomColors.value) return true;
            if (showOultine < 0) showOultine *= -1;
            else return true;
            // Decodes the tier sent by SetOutline. Example: -250 becomes 250, and with Baseline 1
            // it is reduced to 150.
            showOultine -= Mathf.FloorToInt(100 * forcerad.ConfigManager.Baseline.value);
            
            // A new Material is made so the recolored texture does not change the shared
            // radiantBuff material used by other enemies.
            Material material = new Material(MonoSingleton<PostProcessV2_Handler>.Instance.radiantBuff);
            Texture2D ogTex = (Texture2D)material.GetTexture("_BuffTex");

            Assembly asm = Assembly.GetExecutingAssembly();
            // If the embedded image is missing, stream is null. A using block accepts null, and
            // the code below still installs the uncolored material copy and rebuilds the command
            // buffer.
            var stream = asm.GetManifestResourceStream("forcerad.radiant.png");
            using (stream)
            {
                if (stream != null)
                {
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // LoadImage replaces the 2×2 placeholder with the decoded image at its own
                    // size.
                    Texture2D newTex = new Texture2D(2, 2);
                    // The pixels are only recolored for tiers above Baseline. At or below it, the
                    // texture copied from the game is kept as it is.
                    if (newTex.LoadImage(data) && showOultine > 0)
                    {
                        // The palette choice is the same as on the end screen. Example: 150 gives
                        // firstColor 1, secondColor 2 and progress 0.5.
                        int firstColor = Mathf.FloorToInt(showOultine / 100f);
                        float progress = (showOultine % 100) / 100f;

                        if (firstColor == 0)
                        {
                            progress = (showOultine % 50) / 50f;
                            firstColor = Mathf.FloorToInt((showOultine / 50f)) - 1;
                        }
                        int secondColor;
                        if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Rainbow)
                            secondColor = firstColor + 1;
                        else if (forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Loop)
                        {
                            secondColor = (firstColor + 1) % 6;
                            firstColor %= 6;
                        }
                        else
                            secondColor = Mathf.Min(5, firstColor + 1);
                        firstColor = Mathf.Min(5, firstColor);

                        Color mainColor1 = forcerad.ConfigManager.Color1[secondColor % 6].value;
                        Color mainColor2 = forcerad.ConfigManager.Color2[secondColor % 6].value;
                        Color subColor1 = forcerad.ConfigManager.Color1[Mathf.Max(0, firstColor)].value;
                        Color subColor2 = forcerad.ConfigManager.Color2[Mathf.Max(0, firstColor)].value;
                        if (firstColor < 0)
                        {
                            subColor1 = new Color(0, 0, 0, 0);
                            subColor2 = new Color(0, 0, 0, 0);
                        }

                        Color[] pixels = newTex.GetPixels(0, 0, newTex.width, newTex.height, 0);
                        // This reads the game's texture over the embedded image's rectangle, so
                        // the game texture must be readable and at least that large.
                        Color[] ogPixels = ogTex.GetPixels(0, 0, newTex.width, newTex.height, 0);
                        for (int i = 0; i < pixels.Length; i++)
                        {
                            // A pixel's brightness in the embedded image sets where it falls
                            // between a tier's Color1 and Color2. A mid-gray pixel takes the
                            // midpoint.
                            float lerpVal = (pixels[i].r + pixels[i].g + pixels[i].b) / 3;
                            // When SixPlus is Default and secondColor reaches 6, the upper color
                            // uses the game's own pixel. From 7 the lower one does too, so tiers
                            // past the palette fade into the default look.
                            Color lowColor = forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Default && secondColor >= 7 
                                ? ogPixels[i] : Color.Lerp(subColor1, subColor2, lerpVal);
                            Color highColor = forcerad.ConfigManager.SixPlus.value == forcerad.ConfigManager.SixPlusOptions.Default && secondColor >= 6 
                                ? ogPixels[i] : Color.Lerp(mainColor1, mainColor2, lerpVal);
                            // Each pixel blends from the lower tier's gradient to the upper tier's
                            // gradient by progress.
                            pixels[i] = Color.Lerp(lowColor, highColor, progress);
                        }
                        newTex.SetPixels(0, 0, newTex.width, newTex.height, pixels, 0);
                        // Apply uploads the edited pixels before the texture is assigned to the
                        // material.
                        newTex.Apply();
                        material.SetTexture("_BuffTex", newTex);
                    }
                }

                // The rest of this method rebuilds the draw commands. The renderer is drawn once
                // with the new material for each submesh that is not in subMeshesToIgnore.
                __instance.radiantMat = material;
                __instance.thisRend = __instance.GetComponent<Renderer>();
                ___cb = new CommandBuffer
                {
                    name = "BuffRender"
                };
                Mesh mesh = null;
                // Only skinned and ordinary mesh renderers provide a mesh. For any other renderer
                // the new command buffer is left empty.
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
                    for (int j = 0; j < mesh.subMeshCount; j++)
                    {
                        if (!__instance.subMeshesToIgnore.Contains(j))
                        {
                            ___cb.DrawRenderer(__instance.thisRend, __instance.radiantMat, j);
                        }
                    }
                }
                // Returning false skips the game's SetOutline. The return is inside the using
                // block, so the stream is disposed first.
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier))]
    [HarmonyPatch("UpdateModifiers")]
    class UpdateModifiers
    {
        /// <summary>
        /// Returning false skips the game's UpdateModifiers on every call, leaving the total speed,
        /// health and damage modifiers to the UpdateBuffs prefix above.
        /// </summary>
        static bool Prefix(EnemyIdentifier __instance)
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(Deathcatcher))]
    [HarmonyPatch("RespawnPuppets")]
    class RadiantRespawn
    {
        /// <summary>
        /// Replaces Deathcatcher.RespawnPuppets with a coroutine that also hands the catcher's tier
        /// on to each respawned puppet.
        /// </summary>
        static bool Prefix(Deathcatcher __instance, ref IEnumerator __result, ref List<CaughtEnemy> ___deadCaughtEnemies, ref EnemyIdentifier ___eid)
        {
            // Refreshing the catcher first makes sure it has extraRadiance and startingRadiance
            // entries before the coroutine indexes them.
            ___eid.UpdateBuffs();
            // Setting __result gives the caller this coroutine in place of the game's.
            __result = RespawnPuppets(__instance, ___deadCaughtEnemies, ___eid);
            return false;
        }

        static IEnumerator RespawnPuppets(Deathcatcher __instance, List<CaughtEnemy> ___deadCaughtEnemies, EnemyIdentifier ___eid)
        {
            // Nothing is respawned when the catcher is inactive or has no recorded dead enemies.
            if (!(__instance.active && ___deadCaughtEnemies != null) || ___deadCaughtEnemies.Count == 0)
            {
                yield break;
            }
            // Walking backwards lets RemoveAt drop null slots without skipping the next one.
            for (int i = ___deadCaughtEnemies.Count - 1; i >= 0; i--)
            {
                if (___deadCaughtEnemies[i] == null)
                {
                    ___deadCaughtEnemies.RemoveAt(i);
                }
                else if (___deadCaughtEnemies[i].puppet == null)
                {
                    SavedEnemy savedEnemy = ___deadCaughtEnemies[i].savedEnemy;
                    Sandbox.SpawnableInstance comp = savedEnemy.Spawnable.InstantiateSpawnable(savedEnemy, __instance.transform.parent);
                    comp.transform.position = ___deadCaughtEnemies[i].position;
                    comp.transform.rotation = ___deadCaughtEnemies[i].rotation;
                    comp.ApplyAlterOptions(new AlterOption[]
                    {
                        new AlterOption
                        {
                            targetKey = "puppeted",
                            useBool = true,
                            boolValue = true
                        }
                    });

                    // Tier is passed on only when the catcher has some mod-added tier. It is
                    // combined with the catcher's game tier, additively or as a maximum, the same
                    // way UpdateBuffs does.
                    if (extraRadiance[___eid].speed > 0 || extraRadiance[___eid].health > 0 || extraRadiance[___eid].damage > 0)
                    {
                        EnemyIdentifier newEID = comp.GetComponentInChildren<EnemyIdentifier>(true);

                        float speedRad = extraRadiance[___eid].speed;
                        float healthRad = extraRadiance[___eid].health;
                        float damageRad = extraRadiance[___eid].damage;

                        if (startingRadiance.ContainsKey(___eid))
                        {
                            speedRad = forcerad.ConfigManager.AdditiveRadiance.value
                                ? speedRad + startingRadiance[___eid].speed : Mathf.Max(speedRad, startingRadiance[___eid].speed);

                            healthRad = forcerad.ConfigManager.AdditiveRadiance.value
                                ? healthRad + startingRadiance[___eid].health : Mathf.Max(healthRad, startingRadiance[___eid].health);

                            damageRad = forcerad.ConfigManager.AdditiveRadiance.value
                                ? damageRad + startingRadiance[___eid].damage : Mathf.Max(damageRad, startingRadiance[___eid].damage);
                        }

                        if (newEID)
                        {
                            // These writes index the puppet's extraRadiance entry directly, so the
                            // puppet must already have one. Its later UpdateBuffs calls then read
                            // these values as its extra tier.
                            if (speedRad > 0) extraRadiance[newEID].speed = speedRad;
                            if (healthRad > 0) extraRadiance[newEID].health = healthRad;
                            if (damageRad > 0) extraRadiance[newEID].damage = damageRad;

                            // The tier is chosen as in UpdateBuffs, but without equalizing or idol
                            // bonuses, and it goes straight into newRadiance so the puppet's glow
                            // matches.
                            float tier;
                            switch (forcerad.ConfigManager.TierBehavior.value)
                            {
                                case forcerad.ConfigManager.TierBehaviorOptions.Speed:
                                    tier = speedRad;
                                    break;
                                case forcerad.ConfigManager.TierBehaviorOptions.Health:
                                    tier = healthRad;
                                    break;
                                case forcerad.ConfigManager.TierBehaviorOptions.Damage:
                                    tier = damageRad;
                                    break;
                                case forcerad.ConfigManager.TierBehaviorOptions.Highest:
                                    tier = Mathf.Max(speedRad, healthRad, damageRad);
                                    break;
                                case forcerad.ConfigManager.TierBehaviorOptions.Average:
                                    tier = (speedRad + healthRad + damageRad) / 3.0f;
                                    break;
                                case forcerad.ConfigManager.TierBehaviorOptions.AverageTwo:
                                    tier = (speedRad + healthRad + damageRad - Mathf.Min(speedRad, healthRad, damageRad)) / 2.0f;
                                    break;
                                default:
                                    tier = Mathf.Max(speedRad, healthRad, damageRad);
                                    break;
                            }
                            newRadiance[newEID] = tier;
                        }
                    }


                    // The new object is handed to the caught-enemy record, and respawns are spaced
                    // 0.1 seconds apart.
                    ___deadCaughtEnemies[i].UpdatePuppet(comp.gameObject);
                    yield return new WaitForSeconds(0.1f);
                    continue;
                }
            }
            yield break;
        }
    }

    [HarmonyPatch(typeof(Idol))]
    [HarmonyPatch("Death")]
    class IdolDeath
    {
        /// <summary>
        /// Replaces idol death with spending the idol's tier. With ExtraHits and health tier left,
        /// the idol survives and hands part of its tier on. Otherwise it passes everything to its
        /// target (in additive mode) and dies normally.
        /// </summary>
        static bool Prefix(Idol __instance, EnemyIdentifier ___eid, EnemyIdentifier ___target, LineRenderer ___beam, ref bool ___dead)
        {
            // Idols whose object name ends in "exclude" die through the game's code unchanged.
            if (__instance.gameObject.name.EndsWith("exclude")) return true;
            
            // Refreshing first makes sure the idol's entries exist. The effective tiers are then
            // the mod's extra tier combined with the game's tier.
            ___eid.UpdateBuffs();
            float extraSpeed = extraRadiance[___eid].speed;
            float extraHealth = extraRadiance[___eid].health;
            float extraDamage = extraRadiance[___eid].damage;

            if (startingRadiance.ContainsKey(___eid))
            {
                extraSpeed = forcerad.ConfigManager.AdditiveRadiance.value
                    ? extraSpeed + startingRadiance[___eid].speed : Mathf.Max(extraSpeed, startingRadiance[___eid].speed);
                extraHealth = forcerad.ConfigManager.AdditiveRadiance.value
                    ? extraHealth + startingRadiance[___eid].health : Mathf.Max(extraHealth, startingRadiance[___eid].health);
                extraDamage = forcerad.ConfigManager.AdditiveRadiance.value
                    ? extraDamage + startingRadiance[___eid].damage : Mathf.Max(extraDamage, startingRadiance[___eid].damage);
            }

            ___eid.radianceTier = -1f; // so that ___eid.radianceTier doesn't get set again

            float startingHealth = ___eid.health;
            float healthAdd;

            // The target gets an empty idol entry before any bonus is added to it.
            if (___target != null && extraIdolRadiance.ContainsKey(___target) == false)
            {
                extraIdolRadiance.Add(___target, new Radiance(0, 0, 0));
            }

            // healthAdd is used as a divisor below. Example: extraHealth 2 at health 500 gives
            // 1000 × 3 / 500 = 6. At health exactly 999 it is extraHealth + 1 = 3.
            if (___eid.health == 999f) healthAdd = extraHealth + 1;
            else healthAdd = 1000 * (extraHealth + 1) / startingHealth;

            // Non-additive mode raises the target's idol bonus to at least the idol's tiers and
            // leaves the idol's own tiers untouched.
            if (!forcerad.ConfigManager.AdditiveIdols.value && ___target != null && (extraSpeed > 0 || extraDamage > 0 || extraHealth > 0))
            {
                // just takes the highest one
                if (extraSpeed > 0) extraIdolRadiance[___target].speed = Mathf.Max(extraSpeed, extraIdolRadiance[___target].speed);
                if (extraHealth > 0) extraIdolRadiance[___target].health = Mathf.Max(extraHealth, extraIdolRadiance[___target].health);
                if (extraDamage > 0) extraIdolRadiance[___target].damage = Mathf.Max(extraDamage, extraIdolRadiance[___target].damage);
                ___target.UpdateBuffs();
            }


            // Extra hits: each death moves a share of speed and damage (tier / healthAdd) to the
            // target in additive mode, and removes up to one health tier. This repeats until the
            // health tier reaches 0.
            if (forcerad.ConfigManager.ExtraHits.value && extraHealth > 0)
            {
                if (extraSpeed > 0 && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    float speedAdd = extraSpeed / healthAdd;
                    extraRadiance[___eid].speed -= speedAdd;
                    // A share larger than what is left drives extraRadiance below zero; that
                    // overflow comes off the game tier and the entry is set back to 0.
                    if (extraRadiance[___eid].speed < 0)
                    {
                        if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].speed += extraRadiance[___eid].speed;
                        extraRadiance[___eid].speed = 0;
                    }
                    if (___target != null) extraIdolRadiance[___target].speed += speedAdd;
                }
                if (extraDamage > 0 && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    float damageAdd = extraDamage / healthAdd;
                    extraRadiance[___eid].damage -= damageAdd;
                    if (extraRadiance[___eid].damage < 0)
                    {
                        if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].damage += extraRadiance[___eid].damage;
                        extraRadiance[___eid].damage = 0;
                    }
                    if (___target != null) extraIdolRadiance[___target].damage += damageAdd;
                }


                // Up to three head gore pieces are spawned at the beam as a hit effect. The loop
                // stops early when the pool returns none.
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
                    Bloodsplatter splatter;
                    if (gore.TryGetComponent<Bloodsplatter>(out splatter))
                    {
                        splatter.GetReady();
                    }
                }

                // Example from health 999 with extraHealth 2: healthAdd 3 sets health to about
                // 667. The next death gives healthAdd ≈ 3 with extraHealth 1, so health is about
                // 333. After that, extraHealth is 0 and the idol dies normally.
                ___eid.health = 1000 * (extraHealth / healthAdd);
                float healthSub = Mathf.Min(extraHealth, 1);
                extraRadiance[___eid].health -= healthSub;
                if (extraRadiance[___eid].health < 0)
                {
                    if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].health += extraRadiance[___eid].health;
                    extraRadiance[___eid].health = 0;
                }
                if (___target != null && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    extraIdolRadiance[___target].health += healthSub;
                    ___target.UpdateBuffs();
                }
                ___eid.UpdateBuffs();
                // Clearing the dead flag and returning false skips the game's Death, so the idol
                // stays up.
                ___dead = false;
                return false;
            }
            else
            {
                // In additive mode without extra hits, the idol's whole tier per stat moves to the
                // target, and the idol's own mod and game tiers are zeroed.
                if (___target != null && forcerad.ConfigManager.AdditiveIdols.value)
                {
                    if (extraSpeed > 0)
                    {
                        extraIdolRadiance[___target].speed += extraSpeed;
                        extraRadiance[___eid].speed = 0;
                        if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].speed = 0;
                    }
                    if (extraDamage > 0)
                    {
                        extraIdolRadiance[___target].damage += extraDamage;
                        extraRadiance[___eid].damage = 0;
                        if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].damage = 0;
                    }
                    if (extraHealth > 0)
                    {
                        extraIdolRadiance[___target].health += extraHealth;
                        extraRadiance[___eid].health = 0;
                        if (startingRadiance.ContainsKey(___eid)) startingRadiance[___eid].health = 0;
                    }
                    ___target.UpdateBuffs();
                }
                // The idol's buff flags are cleared before the game's Death runs.
                ___eid.speedBuff = false;
                ___eid.damageBuff = false;
                ___eid.healthBuff = false;
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier))]
    [HarmonyPatch("ProcessDeath")]
    class AnyDeath
    {
        /// <summary>
        /// Runs after the game processes a death and removes the enemy from all five dictionaries,
        /// so its tier and glow state are dropped.
        /// </summary>
        static void Postfix(EnemyIdentifier __instance)
        {
            if (extraRadiance.ContainsKey(__instance)) extraRadiance.Remove(__instance);
            if (startingRadiance.ContainsKey(__instance)) startingRadiance.Remove(__instance);
            if (extraIdolRadiance.ContainsKey(__instance)) extraIdolRadiance.Remove(__instance);
            if (newRadiance.ContainsKey(__instance)) newRadiance.Remove(__instance);
            if (currentRadiance.ContainsKey(__instance)) currentRadiance.Remove(__instance);
        }
    }
}
