/*
 * The mod's settings, read by the patches as ConfigManager.X.value. Setup builds the settings menu
 * once when the plugin starts. The extra difficulty, idol and balance panels, with the extra tier
 * and additive fields on the root panel, are the entries that the patches lock while a level's
 * timer runs without cheats; EditWarning is shown while they are locked. The defaults leave the
 * game unchanged.
 */
using PluginConfig.API;
using PluginConfig.API.Fields;
using UnityEngine;

namespace forcerad {
	public class ConfigManager {
		/// <summary>
		/// How glow colors go on past the sixth tier: Default stays on the last color pair, Rainbow
		/// keeps stepping and wraps only the upper pair, Loop wraps both pairs.
		/// </summary>
		public enum SixPlusOptions { Default, Rainbow, Loop }
		/// <summary>Which stat's tier, or which mix of the three, stands for the enemy as a whole.</summary>
		public enum TierBehaviorOptions { Speed, Health, Damage, Highest, Average, AverageTwo }

		public static PluginConfigurator config;
		public static ConfigHeader EditWarning;
		public static ConfigPanel ExtraDifficultyPanel, IdolsPanel, BalanceTweaksPanel;

		public static FloatField ExtraRadiance, ExtraSpeed, ExtraHealth, ExtraDamage, GameSpeed;
		public static FloatField MaxSpeedBonus, MaxHealthBonus, MaxDamageBonus;
		public static FloatField ProvSpeed, ProvHealth, DroneSpeed, DroneHealth, MaxDamageMultiplier, MaxDamageTier;
		public static FloatField Baseline, VisibilityLevel;
		public static IntField EnemyMultiplier;
		public static BoolField AdditiveRadiance, ForceSand, EqualizeRadiance, AdditiveIdols, CapBonuses;
		public static BoolField NerfProvs, VisibleProvs, NerfDrones, ScalingDamage, CustomColors, ExtraHits;
		public static EnumField<SixPlusOptions> SixPlus;
		public static EnumField<TierBehaviorOptions> TierBehavior, EqualizeOptions;
		public static ColorField[] Color1 = new ColorField[6], Color2 = new ColorField[6];

		public static void Setup() {
			config = PluginConfigurator.Create("Force Radiance", "forcerad");
			ConfigPanel root = config.rootPanel;

			EditWarning = new ConfigHeader(root, "Locked while a level is running without cheats");
			ExtraRadiance = new FloatField(root, "Extra radiance tier", "extraRadiance", 0f);
			AdditiveRadiance = new BoolField(root, "Add to the game's own tier", "additiveRadiance", true);

			ExtraDifficultyPanel = new ConfigPanel(root, "Extra difficulty", "extraDifficulty");
			ExtraSpeed = new FloatField(ExtraDifficultyPanel, "Extra speed tier", "extraSpeed", 0f);
			ExtraHealth = new FloatField(ExtraDifficultyPanel, "Extra health tier", "extraHealth", 0f);
			ExtraDamage = new FloatField(ExtraDifficultyPanel, "Extra damage tier", "extraDamage", 0f);
			EqualizeRadiance = new BoolField(ExtraDifficultyPanel, "Equalize the three tiers", "equalizeRadiance", false);
			EqualizeOptions = new EnumField<TierBehaviorOptions>(ExtraDifficultyPanel, "Equalize to", "equalizeOptions", TierBehaviorOptions.Highest);
			GameSpeed = new FloatField(ExtraDifficultyPanel, "Game speed", "gameSpeed", 1f);
			ForceSand = new BoolField(ExtraDifficultyPanel, "Sand every enemy", "forceSand", false);
			EnemyMultiplier = new IntField(ExtraDifficultyPanel, "Enemy multiplier", "enemyMultiplier", 1);

			IdolsPanel = new ConfigPanel(root, "Idols", "idols");
			AdditiveIdols = new BoolField(IdolsPanel, "Dead idols add their tier to the target", "additiveIdols", true);
			CapBonuses = new BoolField(IdolsPanel, "Cap idol bonuses", "capBonuses", false);
			MaxSpeedBonus = new FloatField(IdolsPanel, "Max speed bonus", "maxSpeedBonus", 2f);
			MaxHealthBonus = new FloatField(IdolsPanel, "Max health bonus", "maxHealthBonus", 2f);
			MaxDamageBonus = new FloatField(IdolsPanel, "Max damage bonus", "maxDamageBonus", 2f);
			ExtraHits = new BoolField(IdolsPanel, "Idols take a hit per health tier", "extraHits", false);

			BalanceTweaksPanel = new ConfigPanel(root, "Balance tweaks", "balanceTweaks");
			NerfProvs = new BoolField(BalanceTweaksPanel, "Own Providence buff modifiers", "nerfProvs", false);
			ProvSpeed = new FloatField(BalanceTweaksPanel, "Providence speed modifier", "provSpeed", 1.25f);
			ProvHealth = new FloatField(BalanceTweaksPanel, "Providence health modifier", "provHealth", 1.25f);
			NerfDrones = new BoolField(BalanceTweaksPanel, "Own Drone buff modifiers", "nerfDrones", false);
			DroneSpeed = new FloatField(BalanceTweaksPanel, "Drone speed modifier", "droneSpeed", 1.25f);
			DroneHealth = new FloatField(BalanceTweaksPanel, "Drone health modifier", "droneHealth", 1.25f);
			ScalingDamage = new BoolField(BalanceTweaksPanel, "Damage scales with tier", "scalingDamage", false);
			MaxDamageMultiplier = new FloatField(BalanceTweaksPanel, "Max damage multiplier", "maxDamageMultiplier", 2f);
			MaxDamageTier = new FloatField(BalanceTweaksPanel, "Tier of the max damage multiplier", "maxDamageTier", 10f);

			VisibleProvs = new BoolField(root, "Tint Providence wings", "visibleProvs", true);
			VisibilityLevel = new FloatField(root, "Wing tint strength", "visibilityLevel", 1f);
			TierBehavior = new EnumField<TierBehaviorOptions>(root, "Glow tier", "tierBehavior", TierBehaviorOptions.Highest);
			Baseline = new FloatField(root, "Glow from tier", "baseline", 0f);
			CustomColors = new BoolField(root, "Custom glow colors", "customColors", false);
			SixPlus = new EnumField<SixPlusOptions>(root, "Colors past tier 6", "sixPlus", SixPlusOptions.Default);
			Color[] starts = { new Color(0.2f, 0.6f, 1f), new Color(0.2f, 1f, 0.4f), new Color(1f, 0.9f, 0.2f), new Color(1f, 0.5f, 0.1f), new Color(1f, 0.15f, 0.15f), new Color(0.7f, 0.2f, 1f) };
			Color[] ends = { new Color(0.6f, 0.9f, 1f), new Color(0.7f, 1f, 0.6f), new Color(1f, 1f, 0.7f), new Color(1f, 0.8f, 0.5f), new Color(1f, 0.6f, 0.6f), new Color(0.9f, 0.7f, 1f) };
			for (int i = 0; i < 6; i++) {
				Color1[i] = new ColorField(root, string.Format("Tier {0} first color", i + 1), string.Format("color1_{0}", i), starts[i]);
				Color2[i] = new ColorField(root, string.Format("Tier {0} second color", i + 1), string.Format("color2_{0}", i), ends[i]);
			}
		}
	}
}
