// Plays the game's and the mod loader's part for the tests: starts the plugin once, as the loader
// would, and builds a fresh scene with the game's managers for each test.
using forcerad;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    static Host() => new GameObject("BepInEx").AddComponent<Plugin>();

    /// <summary>Settings back to their defaults, new managers, and a scene load.</summary>
    public static void NewScene()
    {
        ConfigManager.Setup();
        var managers = new GameObject("Managers");
        managers.AddComponent<StatsManager>();
        managers.AddComponent<AssistController>();
        managers.AddComponent<TimeController>();
        managers.AddComponent<BloodsplatterManager>();
        var buffTex = new Texture2D(8, 8);
        var radiantBuff = new Material();
        radiantBuff.SetTexture("_BuffTex", buffTex);
        managers.AddComponent<PostProcessV2_Handler>().radiantBuff = radiantBuff;
        Time.timeScale = 1f;
        SceneHelper.OnSceneLoaded();
    }

    /// <summary>An enemy under parent; a Providence gets the wings the mod tints.</summary>
    public static EnemyIdentifier Spawn(EnemyType type, Transform parent = null, bool start = true)
    {
        var go = new GameObject(type.ToString());
        go.transform.SetParent(parent, false);
        var eid = go.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        if (type == EnemyType.Providence)
        {
            var body = new GameObject("Providence");
            body.transform.SetParent(go.transform, false);
            foreach (string wing in new[] { "Primary Wings", "SecondaryWings" })
            {
                var w = new GameObject(wing);
                w.transform.SetParent(body.transform, false);
                w.AddComponent<SkinnedMeshRenderer>();
            }
        }
        if (start) eid.Start();
        return eid;
    }

    public static void Near(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 3);
        Assert.Equal(expected.g, actual.g, 3);
        Assert.Equal(expected.b, actual.b, 3);
    }
}
