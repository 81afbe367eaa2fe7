// Stand-in for Unity's animation, audio, texture and asset bundle classes. The AssetBundle reads
// the plain text listing that the plug-in ships in place of a Unity-built bundle (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    /// <summary>Bool and trigger parameters; a state change takes FadeSeconds to play out.</summary>
    public class Animator : Behaviour
    {
        public const float FadeSeconds = 0.5f;
        Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        float changedAt = -100f;

        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v;

        public void SetBool(string name, bool value)
        {
            if (GetBool(name) != value) changedAt = Time.time;
            parameters[name] = value;
        }

        /// <summary>
        /// A trigger here stays true and leaves the fade timer alone, whereas Unity clears a
        /// trigger once a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;

        /// <summary>
        /// Unlike Unity, the layer index is ignored and the time counts from the last SetBool that
        /// changed a value, not from a playing state: 0.25 s after a change gives 0.5.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { normalizedTime = (Time.time - changedAt) / FadeSeconds };

        internal override Component Clone()
        {
            var copy = (Animator)base.Clone();
            copy.parameters = new Dictionary<string, bool>(parameters);
            return copy;
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float pitch = 1f, volume = 1f;
        public bool isPlaying;
        public AudioClip lastPlayed;

        public void Play() => isPlaying = true;

        /// <summary>
        /// Only records the clip and ignores volumeScale, where Unity would play it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => lastPlayed = clip;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from a PNG's header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity's LoadImage also takes JPG data and fills in the pixels; here only a PNG's
            // width and height are read.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    /// <summary>
    /// Reads a text listing: an unindented line names an asset by its path, followed by its type
    /// (a ScriptableObject), or by indented lines that give a prefab's hierarchy, one object a
    /// line: its name, "inactive" if it starts hidden, and its component types.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Contains((byte)0)) return null;
            var bundle = new AssetBundle();
            var parents = new List<Transform>();
            string prefabPath = null;
            foreach (var raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                if (depth == 0)
                {
                    parents.Clear();
                    prefabPath = words.Length == 1 ? words[0] : null;
                    if (words.Length > 1) bundle.assets[words[0]] = (Object)Activator.CreateInstance(ComponentType(words[1]));
                    continue;
                }
                if (prefabPath == null || depth > parents.Count + 1) return null;
                var types = words.Skip(1).Where(w => w != "inactive").Select(ComponentType).ToArray();
                var go = new GameObject(words[0], false, types);
                if (words.Contains("inactive")) go.SetActive(false);
                parents.RemoveRange(depth - 1, parents.Count - (depth - 1));
                if (parents.Count > 0) go.transform.SetParent(parents[parents.Count - 1], false);
                else bundle.assets[prefabPath] = go;
                parents.Add(go.transform);
            }
            return bundle;
        }

        static Type ComponentType(string name) =>
            typeof(Object).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Object).IsAssignableFrom(t))
            ?? throw new FormatException("Unknown type in the bundle listing: " + name);

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var a) ? a as T : null;
    }
}
