/*
 * Multiplies each eligible enemy when it starts by spawning extra copies, and records in the
 * shared clones dictionary which copies belong to which original, in both directions. That record
 * is rebuilt when a recorded enemy object is itself copied, and it is later used to point each
 * copy's idol at the matching copy of the original's idol target. The wave patches scale each
 * wave's kill target by the multiplier, tag it by adding 10000, and read it back with % 10000. A
 * custom wave check and death marker handling use that stored target in place of the game's own.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace forcerad {
	class EnemyMultiplier {
		/// <summary>
		/// Keyed by enemy instance ID. An original's key maps to its copies in spawn order, and a
		/// copy's key maps to a list whose first entry is its original.
		/// </summary>
		public static Dictionary<int, List<EnemyIdentifier>> clones = new Dictionary<int, List<EnemyIdentifier>>();

		[HarmonyPatch(typeof(EnemyIdentifier))]
		[HarmonyPatch("Start")]
		class CloneEnemies {
			/// <summary>
			/// Copies made here run Start too, but their names contain "duplicate" and their IDs
			/// are already keys, so they fall through both branches.
			/// </summary>
			static void Prefix(ref EnemyIdentifier __instance) {
				if (ConfigManager.EnemyMultiplier.value > 1 && !__instance.puppet && __instance.enemyType != EnemyType.MustardElite) {
					//don't bother trying to bypass lethal damage risk/limiting, since all clones have to exist simultaneously and clone checks will fail pretty fast anyhow

					if (!__instance.gameObject.name.Contains("duplicate")) {
						//original (to be cloned) enemy, clone
						clones.Add(__instance.GetInstanceID(), new List<EnemyIdentifier>());

						// Makes multiplier minus one copies, so a multiplier of 3 gives the
						// original plus two copies.
						for (int i = 0; i < ConfigManager.EnemyMultiplier.value - 1; i++) {
							GameObject clone = GameObject.Instantiate(__instance.gameObject, __instance.transform.parent);
							// The copy takes the name the original has before the rename below, so
							// no copy name contains "duplicated".
							clone.name = __instance.gameObject.name + string.Format("duplicate{0}", i);
							clone.transform.position = __instance.transform.position;
							// Mindflayer copies are stacked upward by 2 units each, at +2 for the
							// first and +4 for the second.
							if (__instance.enemyType == EnemyType.Mindflayer)
								clone.transform.position += new Vector3(0, (i + 1) * 2, 0);
							if (clone.TryGetComponent(out EnemyIdentifier eid)) {
								clone.name += string.Format("_iid:{0}", eid.GetInstanceID());
								//the index here refers to the ORIGINAL! clones are always put behind the reference to the original instance.
								//if you use the original instance to get the clones, you need the first clone in the list. if you use the clone itself, you have to get its first entry to find the original.
								clones[__instance.GetInstanceID()].Add(eid);
								//direction: child -> parent instead of parent -> child
								clones.Add(eid.GetInstanceID(), new List<EnemyIdentifier> { __instance });
							}
						}
						// Tags the original with its own ID, for example "Enemyduplicated123". A
						// later copy of this object carries the tag, and the first respawn branch
						// parses the old ID back out of it.
						__instance.gameObject.name = __instance.gameObject.name + "duplicated" + __instance.GetInstanceID().ToString();

					} else if (!clones.ContainsKey(__instance.GetInstanceID())) {
						//if clone and no dictionary entry, copied from other clone (several following commands reference the old id by finding it in the name, then change the name to the new id)
						//1. instant respawner which copies itself
						if (__instance.gameObject.name.Contains("duplicated")) {
							// Everything after "duplicated" is the old ID, so "Enemyduplicated123"
							// gives 123.
							int oldid = int.Parse(__instance.gameObject.name.Split("duplicated")[1]);
							foreach (EnemyIdentifier clone in clones[oldid]) {
								// Points each copy's back-reference at the new object, which takes
								// over the original's role. The new ID takes over the old copy list.
								clones[clone.GetInstanceID()][0] = __instance;
								Console.WriteLine("clone " + clone.gameObject.name + " dictionary rewritten");
							}
							clones.Add(__instance.GetInstanceID(), new List<EnemyIdentifier>(clones[oldid]));
							// Cuts the name at the old ID and appends the new one, so
							// "Enemyduplicated123" becomes "Enemyduplicated456".
							__instance.gameObject.name = __instance.gameObject.name.Split(oldid.ToString())[0] + __instance.GetInstanceID().ToString();
							Console.WriteLine(string.Format("copied {0} clones from {1} to {2}", clones[oldid].Count, oldid, __instance.gameObject.name));
						} else {
							//2. instant respawner respawns its clone (not its original), so dictionary can be assumed to exist but is inverted
							int oldid = int.Parse(__instance.gameObject.name.Split("_iid:")[1]);
							//rename object to exclude true iid; _iid: added to make sure this doesn't evaluate false
							__instance.gameObject.name = __instance.gameObject.name.Split(oldid.ToString())[0] + __instance.GetInstanceID().ToString();
							// Here the object was copied from a copy, so the old ID's entry holds
							// only the original, and the new object joins that original's copy
							// list.
							EnemyIdentifier original = clones[oldid][0];
							clones[original.GetInstanceID()].Add(__instance);
							clones.Add(__instance.GetInstanceID(), new List<EnemyIdentifier> { original });
							Console.WriteLine(string.Format("copied clone {0} to parent {1}, oldid {2}", __instance.gameObject.name, original.gameObject.name, oldid));
						}
					}
				}
			}
		}

		[HarmonyPatch(typeof(Idol))]
		[HarmonyPatch("ChangeTarget")]
		class IdolTarget {
			/// <summary>
			/// Only originals carry "duplicated" in their names, so copies return early and only an
			/// original's retarget is handed down to its copies.
			/// </summary>
			static void Postfix(Idol __instance, ref EnemyIdentifier ___eid, ref EnemyIdentifier ___target) {
				//prevent clones from changing
				if (___eid == null || !___eid.name.Contains("duplicated")) return;

				//if owner of idol is in clone dictionary, and idol has target that is an original in it...
				if (clones.ContainsKey(___eid.GetInstanceID()) && ___target != null && ___target.name.Contains("duplicated") && clones.ContainsKey(___target.GetInstanceID())) {
					Console.WriteLine(___eid.gameObject.name + " switching targets");
					Console.WriteLine($"has {clones[___eid.GetInstanceID()].Count} clones");

					//change the idol target on all clones
					for (int i = 0; i < Mathf.Min(clones[___eid.GetInstanceID()].Count, clones[___target.GetInstanceID()].Count); i++) {
						// Pairs copies by index: the owner's i-th copy is pointed at the target's
						// i-th copy, as far as the shorter list goes. This relies on both lists
						// being in the same spawn order.
						var clone = clones[___target.GetInstanceID()][i];
						if (clone != null && !clone.dead) {
							Console.WriteLine("clone found: " + clone.gameObject.name);
							clones[___eid.GetInstanceID()][i].idol.ChangeOverrideTarget(clone);
						}
					}
				}
			}
		}

		[HarmonyPatch(typeof(ActivateNextWave))]
		[HarmonyPatch("Awake")]
		class ExtraEnemies {
			static void Postfix(ref ActivateNextWave __instance) {
				if (ConfigManager.EnemyMultiplier.value > 1) {
					// A count of 10000 or more is already tagged, so a wave is scaled only once.
					// The enemy and death marker tallies below are used only for logging.
					if (__instance.enemyCount < 10000) {
						int enemies = 0;
						int deathmarkers = 0;
						foreach (var child in __instance.gameObject.GetComponentsInChildren<EnemyIdentifier>(true)) {
							enemies++;
							Console.WriteLine(child.enemyType);
						}
						foreach (var child in __instance.gameObject.GetComponentsInChildren<DeathMarker>(true)) {
							deathmarkers++;
							Console.WriteLine(child.gameObject.name);
						}
						Console.WriteLine($"wave {__instance.name} has {__instance.enemyCount} kills, {enemies} enemies and {deathmarkers} deathmarkers");

						// With a count of 5, a multiplier of 3 and one MaliciousFace, this gives
						// 15, the face subtraction gives 13, and the tag gives 10013.
						__instance.enemyCount *= ConfigManager.EnemyMultiplier.value;

						// Each MaliciousFace or Deathcatcher takes back the multiplier minus one
						// kills it added, so it counts once.
						foreach (var child in __instance.gameObject.GetComponentsInChildren<MaliciousFace>(true))
							__instance.enemyCount -= ConfigManager.EnemyMultiplier.value - 1;

						foreach (var child in __instance.gameObject.GetComponentsInChildren<Deathcatcher>(true))
							__instance.enemyCount -= ConfigManager.EnemyMultiplier.value - 1;

						// Tags the count as scaled. Every later read strips the tag with % 10000.
						__instance.enemyCount += 10000;
					}
				}
			}
		}

		[HarmonyPatch(typeof(ActivateNextWave))]
		[HarmonyPatch("AddDeadEnemy")]
		class LogDeadEnemies {
			/// <summary>
			/// Logs the untagged kill target alongside the dead count.
			/// </summary>
			static void Postfix(ref ActivateNextWave __instance) {
				if (ConfigManager.EnemyMultiplier.value > 1)
					Console.WriteLine($"{__instance.name} dead enemies: {__instance.deadEnemies} enemy count: {__instance.enemyCount % 10000}");
			}
		}

		[HarmonyPatch(typeof(DeathMarker))]
		[HarmonyPatch("OnEnable")]
		class FixDeathmarkers {
			//use prefix to override their function (fix bug), but replicate behaviour from ActivateNextWave.Fix with slight differences
			static bool Prefix(ref DeathMarker __instance) {
				// Returning false skips the game's own OnEnable. The first time, this adds the
				// multiplier's worth of kills to the nearest ActivateNextWave above.
				if (ConfigManager.EnemyMultiplier.value <= 1) return true;
				//fixed deathmarkers. rewrites this class a bit since it was only supposed to work when deathmarkers are immediately parented to antenna, which caused a softlock.
				if (!__instance.activated) {
					__instance.activated = true;
					for (int i = 0; i < ConfigManager.EnemyMultiplier.value; i++)
						__instance.GetComponentInParent<ActivateNextWave>().AddDeadEnemy();
				}
				return false;
			}
		}

		[HarmonyPatch(typeof(ActivateNextWave))]
		[HarmonyPatch("FixedUpdate")]
		class Fix {
			/// <summary>
			/// Replaces the game's FixedUpdate whenever the multiplier is above 1. It compares dead
			/// enemies with the untagged target and sets activated so that it fires once.
			/// </summary>
			static bool Prefix(ref ActivateNextWave __instance) {
				if (ConfigManager.EnemyMultiplier.value <= 1) return true;

				if (__instance.deadEnemies < 0) {
					__instance.deadEnemies = 0;
				}
				if (__instance.activated || __instance.deadEnemies < __instance.enemyCount % 10000) {
					return false;
				}
				__instance.activated = true;
				if (!__instance.lastWave) {
					if (__instance.toActivate.Length != 0) {
						foreach (GameObject gameObject in __instance.toActivate) {
							if (gameObject != null) {
								gameObject.SetActive(true);
							}
						}
					}
					if (__instance.doors.Length != 0) {
						foreach (Door door in __instance.doors) {
							if (door != null) {
								door.Unlock();
							}
						}
					}
					// The next step is delayed by 1 second unless noActivationDelay is set. The
					// last wave calls EndWaves instead, and slows time unless forEnemies is set.
					__instance.Invoke("SpawnEnemy", (!__instance.noActivationDelay) ? 1 : 0);
				} else {
					__instance.Invoke("EndWaves", (!__instance.noActivationDelay) ? 1 : 0);
					if (!__instance.forEnemies) {
						MonoSingleton<TimeController>.Instance.SlowDown(0.15f);
					}
				}
				return false;
			}
		}
	}
}
