// Stand-in for the Unity engine: asset bundles. A stand-in bundle is a zip archive with one entry
// per asset, named by the asset's path (e.g. Assets/ThirdParty/Designer/Generated/Torch.prefab).
// Nothing is imported: a .prefab loads as a blank prefab (a GameObject with only its Transform,
// outside every scene like a prefab asset), a .controller as an animator controller without
// clips, a .png as a blank texture of the image's size and a text file as a TextAsset.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".md" };

        // Entries by lower-case path, as Unity names a bundle's assets; loaded assets are kept so
        // that a second LoadAsset returns the same object.
        private readonly Dictionary<string, (string path, byte[] data)> m_Entries;
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>();

        private AssetBundle(Dictionary<string, (string, byte[])> entries) { m_Entries = entries; }

        /// <summary>The bundle in the bytes; null (with an error logged) when they are not one, as in Unity.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                return new AssetBundle(zip.Entries.Where(e => !e.FullName.EndsWith("/")).ToDictionary(e => e.FullName.ToLowerInvariant(), e =>
                {
                    using var data = new MemoryStream();
                    using (var stream = e.Open()) stream.CopyTo(data);
                    return (e.FullName, data.ToArray());
                }));
            }
            catch (InvalidDataException e)
            {
                Debug.LogError("Failed to read data for the AssetBundle: " + e.Message);
                return null;
            }
        }

        /// <summary>The asset at the path (case-insensitive); null when the bundle has none of a loadable kind.</summary>
        public Object LoadAsset(string name)
        {
            string key = name.ToLowerInvariant();
            if (m_Loaded.TryGetValue(key, out var loaded)) return loaded;
            if (!m_Entries.TryGetValue(key, out var entry)) return null;
            string extension = Path.GetExtension(key), title = Path.GetFileNameWithoutExtension(entry.path);
            Object asset = null;
            if (extension == ".prefab")
            {
                var prefab = new GameObject(title);
                Engine.Unregister(prefab);
                prefab.m_Scene = null;
                asset = prefab;
            }
            else if (extension == ".controller") asset = new RuntimeAnimatorController { name = title };
            // A PNG starts with its IHDR chunk: width and height big-endian at bytes 16 and 20.
            else if (extension == ".png") asset = new Texture2D(BinaryPrimitives.ReadInt32BigEndian(entry.data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(entry.data.AsSpan(20))) { name = title };
            else if (s_TextExtensions.Contains(extension)) asset = new TextAsset(Encoding.UTF8.GetString(entry.data)) { name = title };
            if (asset != null) m_Loaded[key] = asset;
            return asset;
        }

        /// <summary>Frees the bundle; with unloadAllLoadedObjects its loaded assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in m_Loaded.Values) DestroyImmediate(asset);
            m_Loaded.Clear();
            m_Entries.Clear();
            m_Destroyed = true;
        }
    }
}
