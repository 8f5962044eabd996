// Stand-in for Unity's assets, not Unity: an AssetBundle loaded from memory holds its bytes as one
// Texture2D whose size is read from the PNG header; loading an asset by name finds nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Font : Object
    {
        /// <summary>
        /// Only the name is set and the size is ignored; Unity builds the font at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Material : Object
    {
        public Texture mainTexture;
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private Texture2D m_texture;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToList();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary.Length < 24 || binary[1] != 'P' || binary[2] != 'N' || binary[3] != 'G') return null;
            static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
            var bundle = new AssetBundle { m_texture = new Texture2D(BigEndian(binary, 16), BigEndian(binary, 20)) };
            Loaded.Add(bundle);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => null;

        public T[] LoadAllAssets<T>() where T : Object => m_texture is T t ? new[] { t } : new T[0];

        /// <summary>
        /// The flag is ignored; in Unity, Unload(true) also destroys the objects loaded from the
        /// bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Loaded.Remove(this);
    }
}
