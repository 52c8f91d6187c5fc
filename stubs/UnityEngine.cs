// Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain replacement with only
// the members that the mod, the start and the tests call. Objects live in memory, textures hold their
// pixels in arrays, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Destruction is immediate in this stub, so the object equals null at once; Unity destroys
        /// at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components) Destroy(component);
            }
            if (obj is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
        }

        // A copy of the GameObject with copies of its components; engine objects stay shared.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only GameObjects can be cloned in this stub, while Unity's Instantiate also clones
            // components, materials and ScriptableObjects.
            if (!(original is GameObject source) || !source) throw new ArgumentException("The Object to instantiate is null.");
            GameObject copy = new GameObject(source.name + "(Clone)");
            foreach (Component component in source.components.Where(c => c))
            {
                Component made = component.Copy();
                made.gameObject = copy;
                copy.components.Add(made);
            }
            return (T)(Object)copy;
        }

        // A destroyed object is equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // Calls Awake as the engine does; this is how BepInEx starts a plugin.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Only Awake is called in this stub; Unity also calls OnEnable and later Start, which
            // this stub never does.
            if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => GetComponentsInChildren<T>(true).FirstOrDefault();

        /// <summary>
        /// There is no hierarchy in this stub, so this is GetComponent and includeInactive is
        /// ignored.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.Where(c => c).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        // The copy made by Instantiate; a component with serializable data of its own copies that too.
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Texture mainTexture
        {
            get => properties.TryGetValue("_MainTex", out object texture) ? (Texture)texture : null;
            set => properties["_MainTex"] = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            properties.Clear();
            foreach (KeyValuePair<string, object> property in mat.properties) properties.Add(property.Key, property.Value);
        }

        public bool HasProperty(string name) => properties.ContainsKey(name);

        public Color GetColor(string name) => properties.TryGetValue(name, out object color) ? (Color)color : default;

        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public enum TextureFormat { RGBA32 }

    public enum RenderTextureFormat { ARGB32 }

    public enum RenderTextureReadWrite { Default }

    public class Texture : Object
    {
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        // Row by row from the bottom, left to right, as the engine orders them.
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        /// <summary>
        /// Empty, because nothing is drawn; in Unity, Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        // Reads the rectangle source of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                Array.Copy(from.pixels, ((int)source.y + row) * from.width + (int)source.x, pixels, (destY + row) * width + destX, (int)source.width);
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture in this stub, while Unity hands out pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        /// <summary>
        /// The texture is destroyed in this stub, while Unity returns it to the pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Pixels are copied without scaling in this stub, so the source needs at least as many
        /// pixels as dest; Unity scales the image to dest's size.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.pixels, dest.pixels, dest.pixels.Length);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect textureRect { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Application
    {
        // True when the process was started with -batchmode, as a dedicated server is.
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }
}
