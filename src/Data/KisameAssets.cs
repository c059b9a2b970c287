using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KisameSurvivor.Data
{
    /// <summary>
    /// The data that ships in the plug-in's assets/ folder: the body's model pack and clip set,
    /// icons, textures, and the materials made from them.
    /// </summary>
    public static class KisameAssets
    {
        public static string AssetRoot { get; private set; }
        public static KisameModelPack Model { get; private set; }
        public static KisameClipSet Clips { get; private set; }

        /// <summary>
        /// Keyed by full path. A missing file is stored as null, so the disk is asked only once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        static Shader _hgStandard;

        /// <summary>
        /// The body cannot be built without its own packs, so a missing or bad one throws here
        /// and the plug-in's Awake stops.
        /// </summary>
        public static void Init(string pluginDir)
        {
            AssetRoot = Path.Combine(pluginDir, "assets");
            Model = KisameModelPack.Load(Path.Combine(AssetRoot, "kisame.gmdl.gz"));
            Clips = KisameClipSet.Load(Path.Combine(AssetRoot, "kisame.ganm.gz"));
            KisamePlugin.Log.LogInfo($"Kisame model: {Model.BoneNames.Length} bones, {Model.Submeshes.Count} submeshes, {Clips.Clips.Count} clips");
        }

        /// <summary>A PNG from AssetRoot/folder/file; null when the file is not there.</summary>
        public static Texture2D LoadTexture(string folder, string file, bool readable)
        {
            string path = Path.Combine(AssetRoot, folder, file);
            if (Textures.TryGetValue(path, out Texture2D tex)) return tex;
            if (File.Exists(path))
            {
                // LoadImage resizes the texture to the PNG. Marking it non-readable drops the CPU
                // copy of the pixels when nothing reads them back.
                tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
                ImageConversion.LoadImage(tex, File.ReadAllBytes(path), !readable);
            }
            Textures[path] = tex;
            return tex;
        }

        /// <summary>A whole-texture sprite of assets/icons/file; null when the icon is missing.</summary>
        public static Sprite LoadSprite(string file)
        {
            Texture2D tex = LoadTexture("icons", file, false);
            return tex ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : null;
        }

        public static Shader GetHGStandard()
        {
            if (!_hgStandard) _hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            return _hgStandard;
        }

        /// <summary>
        /// One material per submesh on the game's standard shader, with assets/textures/&lt;submesh&gt;.png
        /// when that file ships. The model controller asks again on each of its warm-up frames, so
        /// the material is cached.
        /// </summary>
        public static Material GetMaterial(string submeshName)
        {
            if (Materials.TryGetValue(submeshName, out Material mat) && mat) return mat;
            mat = new Material(GetHGStandard()) { name = "Kisame_" + submeshName };
            Texture2D tex = LoadTexture("textures", submeshName + ".png", false);
            if (tex) mat.mainTexture = tex;
            Materials[submeshName] = mat;
            return mat;
        }
    }
}
