/*
 * The mod's start: the mod loader adds this plugin to a GameObject, and its Awake builds the
 * settings and applies every Harmony patch in this assembly.
 */
using BepInEx;
using HarmonyLib;

namespace forcerad {
	[BepInPlugin("forcerad", "ForceRadiance", "1.0.0")]
	public class Plugin : BaseUnityPlugin {
		void Awake() {
			ConfigManager.Setup();
			new Harmony("forcerad").PatchAll(typeof(Plugin).Assembly);
		}
	}
}
