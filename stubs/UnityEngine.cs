/*
 * Stand-in for the game engine (UnityEngine, UnityEngine.Rendering and TMPro): only the members the
 * mod and its host call. Objects keep Unity's null rules (a destroyed object compares equal to
 * null), AddComponent and SetActive send Awake and OnEnable, and Instantiate copies a whole object
 * tree, pointing references inside it at the copies. Start, Update and the other per-frame
 * messages run when the host calls them, as a frame would. There is no GPU: textures hold their
 * pixels in memory and a CommandBuffer records what it is asked to draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Here the object counts as destroyed at once and a component leaves its list straight
        /// away, with no OnDisable or OnDestroy; Unity destroys at the end of the frame and, for a
        /// GameObject, also destroys its components and children, which are left alive here.
        /// </summary>
        public static void Destroy(Object o)
        {
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
        }

        /// <summary>Copies a GameObject with its components and children under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original as GameObject, map);
            foreach (Component c in map.Values.OfType<Component>())
            {
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                        else if (v is Array a) f.SetValue(c, a.Clone());
                    }
            }
            copy.transform.SetParent(parent, false);
            copy.Activate();
            return copy as T;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.Copy();
            map[source] = go;
            go.components = source.components.Select(c =>
            {
                var cc = (Component)c.Copy();
                cc.gameObject = go;
                map[c] = cc;
                return cc;
            }).ToList();
            go.transform.children = new List<Transform>();
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId;
            if (o is Component c) c.awoken = false;
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning an object off sends no OnDisable here, unlike Unity, which sends it to each
        /// enabled component that goes inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was) Activate();
        }

        /// <summary>Sends Awake (once) and OnEnable to every component that has just become active.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList())
            {
                if (!c.awoken)
                {
                    c.awoken = true;
                    c.Send("Awake");
                }
                c.Send("OnEnable");
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.awoken = true;
                c.Send("Awake");
                c.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awoken;

        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.TryGetComponent(out T found)) return found;
            return default;
        }

        /// <summary>Calls the named parameterless method, public or not, as the engine sends messages.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the named method now: the stand-in keeps no clock, so the delay is not waited.</summary>
        public void Invoke(string methodName, float time) => Send(methodName);
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 position;
        public Quaternion rotation;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        /// <summary>
        /// worldPositionStays is ignored and no messages are sent; in Unity a true value keeps the
        /// world position, and a move that makes the object inactive sends OnDisable.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => string.Format("{0:X2}{1:X2}{2:X2}", Byte(c.r), Byte(c.g), Byte(c.b));
        static int Byte(float v) => (int)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(params float[] values) => values.Min();
        public static float Max(params float[] values) => values.Max();
    }

    public static class Time
    {
        public static float timeScale = 1f;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Color color = new Color(1, 1, 1);

        public Material(Material source = null)
        {
            if (source == null) return;
            properties = new Dictionary<string, object>(source.properties);
            color = source.color;
        }

        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) ? (float)v : 0f;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? (Texture)v : null;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        public void SetFloat(int id, float value) => floats[id] = value;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(pixels, (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, pixels, (y + j) * width + x, blockWidth);
        }

        /// <summary>Uploads the pixels to the GPU in the engine; there is none here.</summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes into the texture, resizing it; false when they do not decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                // Pixels are stored top row first as decoded, while Unity's LoadImage puts the
                // image's bottom row at row 0.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.width = image.Width;
            tex.height = image.Height;
            tex.pixels = new Color[image.Width * image.Height];
            for (int i = 0; i < tex.pixels.Length; i++)
                tex.pixels[i] = new Color(image.Data[i * 4] / 255f, image.Data[i * 4 + 1] / 255f, image.Data[i * 4 + 2] / 255f, image.Data[i * 4 + 3] / 255f);
            return true;
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Each renderer starts with one material of its own and both getters hand back the stored
        /// objects; in Unity, materials and material give instantiated copies for this renderer.
        /// </summary>
        public Material[] materials = { new Material() };
        public Material material => materials[0];

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.floats = new Dictionary<int, float>(block.floats);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.floats = new Dictionary<int, float>(properties.floats);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public int subMeshCount = 1;
    }

    public class Camera : Behaviour { }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Records the draws it is given, in order, in place of sending them to a GPU.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<(Renderer renderer, Material material, int submeshIndex)> draws = new List<(Renderer, Material, int)>();

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => draws.Add((renderer, material, submeshIndex));
    }
}

namespace TMPro
{
    /// <summary>
    /// TextMeshPro's TMP_Text is abstract, so Unity could not add it as a component; here it is a
    /// plain component holding its text.
    /// </summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
