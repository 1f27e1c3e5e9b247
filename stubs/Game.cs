/*
 * Stand-in for the game's own classes that the mod patches or reads, written from the mod's calls
 * alone: the members it uses, the fields it injects by name, and plain bodies that do what the
 * method names say. The host (the example or a test) builds the scene and calls the per-frame
 * methods such as Start, Update and FixedUpdate, as the engine would.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    protected virtual void Awake() => Instance = (T)this;
}

public enum EnemyType { Drone, Mindflayer, MustardElite, Providence, Stalker, ThroneProjectile }

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public bool dead, puppet, sandified, blessed;
    public float puppetSpawnTimer;
    public float health = 10f;
    public float radianceTier;
    public bool speedBuff, healthBuff, damageBuff;
    public int speedBuffRequests, healthBuffRequests, damageBuffRequests;
    public float speedBuffModifier = 1.5f, healthBuffModifier = 1.5f, damageBuffModifier = 1.5f;
    public float totalSpeedModifier = 1f, totalHealthModifier = 1f, totalDamageModifier = 1f;
    public Idol idol;

    public void Start() => UpdateBuffs();

    public void UpdateBuffs() => UpdateModifiers();

    /// <summary>Turns the buff flags and requests into the total multipliers.</summary>
    public void UpdateModifiers()
    {
        // Here a buff total is just its modifier and radianceTier plays no part, while in the game
        // the radiance tier scales these totals.
        totalSpeedModifier = speedBuff || speedBuffRequests > 0 ? speedBuffModifier : 1f;
        totalHealthModifier = healthBuff || healthBuffRequests > 0 ? healthBuffModifier : 1f;
        totalDamageModifier = damageBuff || damageBuffRequests > 0 ? damageBuffModifier : 1f;
    }

    public void Sandify() => sandified = true;

    public void ProcessDeath() => dead = true;
}

public class Idol : MonoBehaviour
{
    public EnemyIdentifier eid, target;
    public LineRenderer beam;
    public bool dead;

    public void ChangeTarget(EnemyIdentifier newTarget) => target = newTarget;

    public void ChangeOverrideTarget(EnemyIdentifier newTarget) => ChangeTarget(newTarget);

    public void Death()
    {
        dead = true;
        eid.ProcessDeath();
    }
}

public class SceneHelper
{
    public static void OnSceneLoaded() { }
}

public class DifficultyTitle : MonoBehaviour
{
    public TMP_Text txt2;
    public string difficulty = "";

    public void Check() => txt2.text = "--" + difficulty.ToUpper() + "--";
}

public class PresenceController : MonoBehaviour
{
    public string[] diffNames = new string[0];

    public void Start() { }
}

public class FinalRank : MonoBehaviour
{
    public TMP_Text extraInfo;

    /// <summary>Fills the extra info with one line and a bonus note per challenge met.</summary>
    public void SetInfo(int restarts, bool damage)
    {
        extraInfo.text = "";
        if (restarts == 0) extraInfo.text += "+ NO RESTARTS\n  (+500 PTS)\n";
        if (!damage) extraInfo.text += "+ NO DAMAGE\n  (+5000 PTS)\n";
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public bool timer;

    public void StartTimer() => timer = true;
}

public class AssistController : MonoSingleton<AssistController>
{
    public bool cheatsEnabled, majorEnabled;
    public float gameSpeed = 1f;
}

public class CheatsController : MonoBehaviour
{
    public void ActivateCheats() => AssistController.Instance.cheatsEnabled = true;
}

public class TimeController : MonoSingleton<TimeController>
{
    public bool controlTimeScale = true;
    public float timeScale = 1f, timeScaleModifier = 1f;

    public void Update()
    {
        if (!controlTimeScale) return;
        timeScale = MonoSingleton<AssistController>.Instance.majorEnabled ? MonoSingleton<AssistController>.Instance.gameSpeed : 1f;
        Time.timeScale = timeScale * timeScaleModifier;
    }

    public void SlowDown(float amount) => Time.timeScale = amount;
}

public class OptionsManager : MonoBehaviour
{
    public float simplifiedDistance = 50f;
    public bool simplifyEnemies, outlinesOnly;
}

public class CameraController : MonoBehaviour { }

public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler>
{
    public Material radiantBuff;
}

public class EnemySimplifier : MonoBehaviour
{
    public enum MaterialState { Original, OriginalEnrage, Simplified, SimplifiedEnrage }

    public Transform enemyRootTransform;
    public bool enemyScriptHandlesEnrage, enraged;
    public EnemyIdentifier eid;
    public Material[] matList = new Material[0];
    public Material originalMaterial2, originalMaterial3, simplifiedMaterial2, simplifiedMaterial3;
    public DoubleRender radianceEffect;
    public List<int> radiantSubmeshesToIgnore = new List<int>();

    public bool playerDistCheck, hasSimplifiedMaterial, hasEnragedSimplified, lastSandified, lastBlessed;
    public GameObject player;
    public OptionsManager oman;
    public MaterialState currentState, lastState;
    public Dictionary<MaterialState, Material> materialDict = new Dictionary<MaterialState, Material>();
    public Renderer meshrenderer;
    public int shouldBeOutlined, lastOutlineState;
    public MaterialPropertyBlock propBlock = new MaterialPropertyBlock();
    public static readonly int HasSandBuff = 1, NewSanded = 2, Blessed = 3, Outline = 4, ForceOutline = 5;

    /// <summary>The mod replaces this whole method; here it only marks the outline.</summary>
    public void SetOutline(bool forceUpdate)
    {
        propBlock.SetFloat(Outline, shouldBeOutlined);
        meshrenderer.SetPropertyBlock(propBlock);
    }
}

public class DoubleRender : MonoBehaviour
{
    public List<int> subMeshesToIgnore = new List<int>();
    public Material radiantMat;
    public Renderer thisRend;
    public CameraController cc;
    public Camera currentCam;
    public CommandBuffer cb;

    /// <summary>Draws the renderer once more with the game's radiant material.</summary>
    void Awake()
    {
        radiantMat = MonoSingleton<PostProcessV2_Handler>.Instance.radiantBuff;
        thisRend = GetComponent<Renderer>();
        cb = new CommandBuffer { name = "BuffRender" };
        cb.DrawRenderer(thisRend, radiantMat, 0);
    }

    public void SetOutline(int showOultine) => radiantMat.SetFloat("_Outline", showOultine);

    public void RemoveEffect() => Destroy(this);
}

public class CaughtEnemy
{
    public GameObject puppet;
    public SavedEnemy savedEnemy;
    public Vector3 position;
    public Quaternion rotation;

    public void UpdatePuppet(GameObject newPuppet) => puppet = newPuppet;
}

public class SavedEnemy
{
    public SpawnableObject Spawnable;
}

public class SpawnableObject
{
    public GameObject gameObject;

    public Sandbox.SpawnableInstance InstantiateSpawnable(SavedEnemy savedEnemy, Transform parent)
    {
        GameObject copy = Object.Instantiate(gameObject, parent);
        return copy.GetComponent<Sandbox.SpawnableInstance>() ?? copy.AddComponent<Sandbox.SpawnableInstance>();
    }
}

public class AlterOption
{
    public string targetKey;
    public bool useBool, boolValue;
}

namespace Sandbox
{
    public class SpawnableInstance : MonoBehaviour
    {
        /// <summary>"puppeted" turns the enemy into a puppet, which refreshes its buffs.</summary>
        public void ApplyAlterOptions(AlterOption[] options)
        {
            foreach (AlterOption option in options)
            {
                if (option.targetKey != "puppeted" || !option.useBool) continue;
                EnemyIdentifier eid = GetComponentInChildren<EnemyIdentifier>(true);
                eid.puppet = option.boolValue;
                eid.UpdateBuffs();
            }
        }
    }
}

public class Deathcatcher : MonoBehaviour
{
    public bool active = true;
    public List<CaughtEnemy> deadCaughtEnemies = new List<CaughtEnemy>();
    public EnemyIdentifier eid;

    public IEnumerator RespawnPuppets()
    {
        foreach (CaughtEnemy caught in deadCaughtEnemies)
        {
            if (caught.puppet != null) continue;
            Sandbox.SpawnableInstance spawned = caught.savedEnemy.Spawnable.InstantiateSpawnable(caught.savedEnemy, transform.parent);
            spawned.ApplyAlterOptions(new[] { new AlterOption { targetKey = "puppeted", useBool = true, boolValue = true } });
            caught.UpdatePuppet(spawned.gameObject);
            yield return new WaitForSeconds(0.1f);
        }
    }
}

public enum GoreType { Head }

public class GoreZone : MonoBehaviour
{
    public Transform goreZone;

    /// <summary>The gore zone above the given object, or a new one when there is none.</summary>
    public static GoreZone ResolveGoreZone(Transform t)
    {
        GoreZone zone = t.GetComponentInParent<GoreZone>();
        if (zone != null) return zone;
        zone = new GameObject("GoreZone").AddComponent<GoreZone>();
        zone.goreZone = zone.transform;
        return zone;
    }
}

public class BloodsplatterManager : MonoSingleton<BloodsplatterManager>
{
    public GameObject GetGore(GoreType type, EnemyIdentifier eid, bool fromExplosion)
    {
        var gore = new GameObject(type + " gore");
        gore.SetActive(false);
        gore.AddComponent<Bloodsplatter>();
        return gore;
    }
}

public class Bloodsplatter : MonoBehaviour
{
    public bool ready;

    public void GetReady() => ready = true;
}

public class Door : MonoBehaviour
{
    public bool locked = true;

    public void Unlock() => locked = false;
}

public class MaliciousFace : MonoBehaviour { }

public class ActivateNextWave : MonoBehaviour
{
    public int enemyCount, deadEnemies;
    public bool activated, lastWave, noActivationDelay, forEnemies;
    public GameObject[] toActivate = new GameObject[0];
    public Door[] doors = new Door[0];

    public void Awake() { }

    public void AddDeadEnemy() => deadEnemies++;

    /// <summary>Once enough enemies are dead, opens the next wave or ends the waves.</summary>
    public void FixedUpdate()
    {
        if (activated || deadEnemies < enemyCount) return;
        activated = true;
        foreach (GameObject o in toActivate) o.SetActive(true);
        foreach (Door door in doors) door.Unlock();
        Invoke(lastWave ? "EndWaves" : "SpawnEnemy", noActivationDelay ? 0 : 1);
    }

    public void SpawnEnemy() { }

    public void EndWaves() { }
}

public class DeathMarker : MonoBehaviour
{
    public bool activated;

    /// <summary>Counts as one dead enemy for the wave that is its direct parent.</summary>
    public void OnEnable()
    {
        if (activated) return;
        activated = true;
        transform.parent.GetComponent<ActivateNextWave>().AddDeadEnemy();
    }
}
