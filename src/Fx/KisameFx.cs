/*
 * Builds and caches the water-themed materials, generated textures, particle bursts and mesh
 * effects used for Kisame's abilities. Every material starts in Cloud on the game's cloud-remap
 * shader, with the generated blue-to-cyan ramp as its remap texture, and falls back to the HG
 * standard shader or Sprites/Default when that shader cannot be found. Meshes come from a
 * gzip-compressed pack that EnsureLoaded reads once into shared dictionaries. SpawnShark and Burst
 * must call EnsureLoaded before Part looks up any mesh. Materials are cached in one dictionary
 * keyed by name, key or mesh name. KisameFxScroll and KisameFxPop animate the spawned mesh
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using KisameSurvivor.Data;
using KisameSurvivor.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace KisameSurvivor.Fx
{
	/// <summary>
	/// Kisame's own water look, built on the game's cloud-remap shader: a generated ramp
	/// gives soft-edged water with a bright core.
	/// </summary>
	public static class KisameFx
	{
		// meshes are authored in source units and scaled down to the game's units
		private const float SharkUnit = 0.085f;
		/// <summary>
		/// Burst meshes use this factor, scaled further by radius in Burst; shark head parts use
		/// SharkUnit.
		/// </summary>
		private const float BurstUnit = 0.16f;

		/// <summary>
		/// Lazily created singletons. Unity's overloaded bool test is used on them, so a destroyed
		/// material or texture counts as missing and is rebuilt on the next access.
		/// </summary>
		private static Material _water;
		/// <summary>
		/// Set before the pack is read, so a missing file or a bad header is attempted only once
		/// per session.
		/// </summary>
		private static bool _loaded;
		private static Texture2D _ramp;
		private static Material _trail;
		private static Texture2D _soft;
		private static Material _puff;

		/// <summary>Deep blue -> bright cyan water ramp used as the shader's remap texture.</summary>
		private static Texture2D Ramp()
		{
			// One shared ramp per session; every Cloud material points at this same texture.
			if (_ramp) return _ramp;
			// 256x1 strip with clamp wrap, so samples at the ends never wrap around to the other
			// colour.
			var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "KisameWaterRamp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
			// Alpha rises from 0 at the deep end to 1 at the bright end, so the remap makes low
			// input values transparent, which gives the soft edges.
			var stops = new (float t, Color c)[]
			{
				(0f, new Color(0.02f, 0.1f, 0.35f, 0f)),
				(0.25f, new Color(0.06f, 0.26f, 0.7f, 0.55f)),
				(0.6f, new Color(0.3f, 0.68f, 1f, 0.9f)),
				(1f, new Color(0.62f, 0.88f, 1f, 1f)),
			};
			for (int x = 0; x < 256; x++)
			{
				float t = x / 255f;
				// Finds the segment holding t. The bound Length - 2 keeps i + 1 valid. For x =
				// 128, t ≈ 0.502 passes 0.25 but not 0.6, so i = 1 and f = InverseLerp(0.25, 0.6,
				// 0.502) ≈ 0.72.
				int i = 0;
				while (i < stops.Length - 2 && t > stops[i + 1].t) i++;
				float f = Mathf.InverseLerp(stops[i].t, stops[i + 1].t, t);
				tex.SetPixel(x, 0, Color.Lerp(stops[i].c, stops[i + 1].c, f));
			}
			// Uploads without mipmaps and drops the CPU-side copy, so SetPixel cannot be used on
			// this texture afterwards. This is why the texture is built only once.
			tex.Apply(false, true);
			_ramp = tex;
			return tex;
		}

		/// <summary>A cloud-remap material with the water ramp; null if the shader is unavailable.</summary>
		private static Material Cloud(string name, Texture tex, Color tint, float boost, float alphaBoost, Blend blend, bool fresnel, bool textureAlpha)
		{
			// Returns null when the shader is absent. Each caller checks for that and builds its
			// own fallback material.
			var shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
			if (!shader) return null;
			// 3000 is the start of Unity's transparent queue.
			var mat = new Material(shader) { name = name, renderQueue = 3000 };
			mat.SetTexture("_RemapTex", Ramp());
			if (tex) { mat.SetTexture("_MainTex", tex); mat.mainTexture = tex; }
			mat.SetColor("_TintColor", tint);
			mat.SetFloat("_Boost", boost);
			mat.SetFloat("_AlphaBoost", alphaBoost);
			mat.SetFloat("_AlphaBias", 0f);
			mat.SetFloat("_Cull", 0f);
			// The numbers are UnityEngine.Rendering.BlendMode values: SrcAlpha = 5, One = 1,
			// OneMinusSrcAlpha = 10. Additive therefore gives SrcAlpha/One and alpha gives
			// SrcAlpha/OneMinusSrcAlpha.
			mat.SetFloat("_SrcBlend", 5f);                                    // SrcAlpha
			mat.SetFloat("_DstBlend", blend == Blend.Additive ? 1f : 10f);    // One / OneMinusSrcAlpha
			mat.SetFloat("_InternalSimpleBlendMode", blend == Blend.Additive ? 1f : 0f);
			mat.SetFloat("_FresnelOn", fresnel ? 1f : 0f);
			mat.SetFloat("_FresnelPower", 1.4f);
			mat.SetFloat("_CalcTextureAlphaOn", textureAlpha ? 1f : 0f);
			if (fresnel) mat.EnableKeyword("FRESNEL");
			if (textureAlpha) mat.EnableKeyword("CALCTEXTUREALPHA");
			return mat;
		}

		public static Material Water
		{
			get
			{
				// Cached after the first build. The fallback below is cached too, so the shader
				// lookup is not repeated once the fallback is in use.
				if (_water) return _water;
				_water = Cloud("KisameWater", null, new Color(0.7f, 0.9f, 1f, 1f), 1.6f, 1.2f, Blend.Alpha, fresnel: false, textureAlpha: false);
				if (_water) return _water;
				// hand-built fallback if the shader is missing from the live build
				_water = new Material(KisameAssets.GetHGStandard()) { name = "KisameWater" };
				_water.color = new Color(0.12f, 0.32f, 0.72f, 1f);
				if (_water.HasProperty("_Cull")) _water.SetFloat("_Cull", 0f);
				return _water;
			}
		}

		/// <summary>A soft water material for the ability FX, on the same cloud-remap shader
		/// everything else uses. Mode 1 = additive, anything else = alpha blended; mode 3 also
		/// renders just before the transparent queue. The remap is disabled and vertex
		/// color/alpha are enabled, both as properties and as shader keywords.</summary>
		public static Material EffectMaterial(string name, Texture tex, int mode, bool twoSided, float alphaRef)
		{
			Material mat;
			// The cache is keyed by name only. A second call with the same name returns the first
			// material, whatever texture, mode or culling it asks for.
			if (Mats.TryGetValue(name, out mat) && mat) return mat;
			mat = Cloud(name, tex, Color.white, 1f, 1f, mode == 1 ? Blend.Additive : Blend.Alpha,
			            fresnel: false, textureAlpha: false);
			if (mat)
			{
				// Cull 0 draws both faces and 2 culls back faces, overriding the 0 that Cloud
				// sets.
				mat.SetFloat("_Cull", twoSided ? 0f : 2f);
				mat.SetFloat("_DisableRemapOn", 1f); mat.EnableKeyword("DISABLEREMAP");
				mat.SetFloat("_VertexColorOn", 1f);  mat.EnableKeyword("VERTEXCOLOR");
				mat.SetFloat("_VertexAlphaOn", 1f);  mat.EnableKeyword("VERTEXALPHA");
				// 2990 sorts these just before the default transparent queue of 3000, so they draw
				// ahead of other transparent materials.
				if (mode == 3) mat.renderQueue = 2990;
			}
			// Reached only when Cloud returned null. The vertex-colour setup above then never ran.
			if (!mat)
			{
				// fallback: HG standard with the same tint + texture (no vertex colors)
				mat = new Material(KisameAssets.GetHGStandard()) { name = name };
				mat.color = Color.white;
				if (tex) { mat.mainTexture = tex; if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex); }
				if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", twoSided ? 0f : 2f);
				if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", new Color(0.35f, 0.7f, 0.9f, 1f));
				if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 0.35f);
				if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.4f);
			}
			Mats[name] = mat;
			return mat;
		}

		/// <summary>Hit impact: a velocity-oriented water crescent + a bite splat, scaled per event.</summary>
		public static void StormHit(Vector3 pos, Vector3 forward, float size)
		{
			// A near-zero forward (length 0.1 or less) would give an undefined look rotation, so
			// world forward is used instead. Offset and scale both grow with size, so the splat
			// stays proportioned to the crescent.
			var rot = Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward, Vector3.up);
			KisameEffect.Spawn("mptc04", "Play", pos, rot, 0.22f * size, false);                     // water crescents
			KisameEffect.Spawn("mptc06", "Play", pos - Vector3.up * 0.4f * size, rot, 0.4f * size, false);  // bite splat
		}

		/// <summary>Grab connect pop: radial crescents + impact ring + splip layer.</summary>
		public static void StormPop(Vector3 pos, Quaternion rot, float size)
		{
			KisameEffect.Spawn("mptc03", "Play", pos, rot, 0.35f * size, false);                     // radial crescents
			KisameEffect.Spawn("mptc07", "Play", pos - Vector3.up * 0.5f * size, rot, 0.5f * size, false);  // impact ring
			KisameEffect.Spawn("mptc02", "Play", pos, rot, 0.6f * size, false);                      // splip layer
		}

		/// <summary>Water-storm dash: vortex + streak ahead.</summary>
		public static void StormDash(Vector3 pos, Vector3 forward)
		{
			// Same zero-vector guard as StormHit. The streak is placed 1.5 times forward ahead, so
			// its distance scales with forward's length.
			var rot = Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward, Vector3.up);
			KisameEffect.Spawn("vwtr01", "Play", pos + Vector3.up * 0.9f, rot, 0.55f, false);        // ground vortex
			KisameEffect.Spawn("vwtr03", "Play", pos + forward * 1.5f, rot, 0.9f, false);            // particle streak
		}

		/// <summary>Unlit soft-cloud for an icon: the cloud-remap shader with the remap disabled,
		/// optionally switched to the game's depth-writing variant.</summary>
		public static Material Unlit(Texture tex, bool depthWrite)
		{
			// The key folds in the texture name and the depth flag. A texture named "wall" with
			// depthWrite gives "KisameUnlit_wall_z", so two textures that share a name share one
			// material.
			string key = "KisameUnlit_" + (tex ? tex.name : "none") + (depthWrite ? "_z" : "");
			Material mat;
			if (Mats.TryGetValue(key, out mat) && mat) return mat;
			mat = Cloud(key, tex, Color.white, 1f, 1f, Blend.Alpha, false, false);
			// fallback: HG standard with the texture, as the other materials fall back
			if (!mat) { mat = new Material(KisameAssets.GetHGStandard()) { name = key }; if (tex) mat.mainTexture = tex; }
			// Set after the fallback as well, on whichever shader the material ended up with.
			mat.SetFloat("_DisableRemapOn", 1f); mat.EnableKeyword("DISABLEREMAP");
			mat.SetFloat("_Cull", 2f);
			if (depthWrite)   // the game's own ZBuffer variant (renderer writes depth): no transparent-bucket sorting
			{
				try
				{
					// Loads synchronously and blocks until the shader is ready. The shader is
					// swapped only if the load returned one, and the earlier property settings
					// stay on the material.
					var zb = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap_ZBuffer.shader").WaitForCompletion();
					if (zb) mat.shader = zb;
				}
				catch (Exception e) { KisamePlugin.Log.LogWarning("ZBuffer cloud shader: " + e.Message); }
			}
			// Logs the shader actually used, so a reader can tell whether the swap or the fallback
			// took effect.
			KisamePlugin.Log.LogInfo("Unlit icon shader: " + mat.shader.name);
			Mats[key] = mat;
			return mat;
		}

		/// <summary>The sword-trail ribbon material: the liquid texture as a two-sided effect material.</summary>
		public static Material Trail
		{
			get
			{
				if (_trail) return _trail;
				// Loaded once and cached through _trail. EffectMaterial caches it under
				// "KisameSwordTrail" as well.
				var t = KisameAssets.LoadTexture("fx", "2ksveff1_wtr01.png", readable: true);
				_trail = EffectMaterial("KisameSwordTrail", t, 0, true, 0.5f);
				return _trail;
			}
		}

		/// <summary>Soft round puff (for droplets/mist) — generated, no texture asset needed.</summary>
		private static Texture2D Soft()
		{
			if (_soft) return _soft;
			_soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "KisameSoft", wrapMode = TextureWrapMode.Clamp };
			for (int y = 0; y < 64; y++)
			{
				for (int x = 0; x < 64; x++)
				{
					// Normalised distance from the pixel centre, clamped so the corners read as 1.
					// Alpha is (1 - d)^1.6, so a pixel halfway out (d = 0.5) gets about 0.33 and
					// the rim gets 0.
					float d = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f);
					_soft.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(1f - d, 1.6f)));
				}
			}
			_soft.Apply(false, true);
			return _soft;
		}

		/// <summary>Particle material for puffs/drops: the cloud-remap shader with the water ramp,
		/// falling back to Sprites/Default.</summary>
		private static Material PuffMat()
		{
			// Additive and texture-alpha enabled, so the round falloff of Soft() controls how much
			// each puff adds.
			if (_puff) return _puff;
			_puff = Cloud("KisamePuff", Soft(), new Color(0.75f, 0.92f, 1f, 1f), 1.4f, 1.3f, Blend.Additive, false, true);
			if (_puff)
			{
				// the shader defaults every flag off — without vertex color the per-particle
				// color is ignored, so the shader's own variants must be enabled:
				_puff.SetFloat("_VertexColorOn", 1f); _puff.SetFloat("_VertexAlphaOn", 1f);
				_puff.EnableKeyword("VERTEXCOLOR"); _puff.EnableKeyword("VERTEXALPHA");
			}
			else
			{
				// Without the game shader, particles still render through the built-in sprite
				// shader with the same soft texture.
				_puff = new Material(Shader.Find("Sprites/Default")) { name = "KisamePuff" };
				_puff.mainTexture = Soft();
			}
			return _puff;
		}

		/// <summary>
		/// Every particle system made here shares the single puff material and starts stopped and
		/// non-looping. Callers set their own timing, emission and shape before calling Play.
		/// </summary>
		private static ParticleSystem MakePS(Transform parent, string name)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			var ps = go.AddComponent<ParticleSystem>();
			// A freshly added system may already be playing, and Unity rejects changes to
			// main.duration while a system plays. Stopping and clearing first lets callers set
			// duration safely.
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var r = go.GetComponent<ParticleSystemRenderer>();
			r.sharedMaterial = PuffMat();
			r.renderMode = ParticleSystemRenderMode.Billboard;
			r.shadowCastingMode = ShadowCastingMode.Off;
			var main = ps.main;
			main.playOnAwake = false;
			main.loop = false;
			// World space leaves emitted particles where they were spawned, so mist parented to a
			// moving shark trails behind it instead of travelling with it.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles = 400;
			return ps;
		}

		/// <summary>
		/// Each particle picks a random colour between near-white and mid blue.
		/// </summary>
		private static ParticleSystem.MinMaxGradient WaterColor()
			=> new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.97f, 1f, 1f), new Color(0.35f, 0.65f, 1f, 1f));

		/// <summary>
		/// Shared fade: white to pale blue in colour, alpha from startAlpha to 70% of it at 40% of
		/// life, then to 0 at the end.
		/// </summary>
		private static Gradient FadeOut(float startAlpha)
		{
			var g = new Gradient();
			g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.6f, 0.82f, 1f), 1f) },
			          new[] { new GradientAlphaKey(startAlpha, 0f), new GradientAlphaKey(startAlpha * 0.7f, 0.4f), new GradientAlphaKey(0f, 1f) });
			return g;
		}

		/// <summary>
		/// Size multiplier over lifetime, from half size at birth to 1.6 times at death.
		/// </summary>
		private static AnimationCurve Grow() => new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.6f));

		/// <summary>Droplets + air puffs bursting outward.</summary>
		public static void Droplets(Vector3 position, float scale, int count)
		{
			var go = new GameObject("KisameDroplets");
			go.transform.position = position;

			// Two single-burst systems share one root. Drops fly out of a hemisphere under
			// gravity, and slower, larger puffs grow as they fade.
			var drops = MakePS(go.transform, "drops");
			var dm = drops.main;
			dm.duration = 0.6f;
			dm.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
			dm.startSpeed = new ParticleSystem.MinMaxCurve(4f * scale, 11f * scale);
			dm.startSize = new ParticleSystem.MinMaxCurve(0.14f * scale, 0.34f * scale);
			dm.gravityModifier = 1.1f;
			dm.startColor = WaterColor();
			var dem = drops.emission;
			dem.rateOverTime = 0f;
			// All drops come out in one burst at time 0, because the rate over time is zero.
			dem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
			var dsh = drops.shape;
			dsh.shapeType = ParticleSystemShapeType.Hemisphere;
			dsh.radius = 0.25f * scale;
			var dcol = drops.colorOverLifetime;
			dcol.enabled = true;
			dcol.color = FadeOut(1f);
			drops.Play();

			var puffs = MakePS(go.transform, "puffs");
			var pm = puffs.main;
			pm.duration = 0.6f;
			pm.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
			pm.startSpeed = new ParticleSystem.MinMaxCurve(1f * scale, 3.5f * scale);
			pm.startSize = new ParticleSystem.MinMaxCurve(1.2f * scale, 2.6f * scale);
			pm.startColor = WaterColor();
			var pem = puffs.emission;
			pem.rateOverTime = 0f;
			// About a quarter as many puffs as drops, with at least 5. For count = 48 that is 12,
			// and for count = 8 it is 5.
			pem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(5, count / 4)) });
			var psh = puffs.shape;
			psh.shapeType = ParticleSystemShapeType.Sphere;
			psh.radius = 0.35f * scale;
			var pcol = puffs.colorOverLifetime;
			pcol.enabled = true;
			pcol.color = FadeOut(0.55f);
			var psize = puffs.sizeOverLifetime;
			psize.enabled = true;
			psize.size = new ParticleSystem.MinMaxCurve(1f, Grow());
			puffs.Play();

			// 2.2 s outlasts the 0.6 s duration plus the longest 0.95 s lifetime, so every
			// particle finishes before the root is destroyed.
			UnityEngine.Object.Destroy(go, 2.2f);
		}

		/// <summary>Lingering mist while swimming (small, looping tail).</summary>
		private static void Mist(Transform parent, float size)
		{
			// Loops at 60 per second with no own lifetime. It stops only when its parent object is
			// destroyed.
			var ps = MakePS(parent, "mist");
			var m = ps.main;
			m.loop = true;
			m.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
			m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
			m.startSize = new ParticleSystem.MinMaxCurve(0.6f * size, 1.3f * size);
			m.startColor = WaterColor();
			var em = ps.emission;
			em.rateOverTime = 60f;
			var sh = ps.shape;
			sh.shapeType = ParticleSystemShapeType.Sphere;
			sh.radius = 0.3f * size;
			var col = ps.colorOverLifetime;
			col.enabled = true;
			col.color = FadeOut(0.6f);
			var siz = ps.sizeOverLifetime;
			siz.enabled = true;
			siz.size = new ParticleSystem.MinMaxCurve(1f, Grow());
			ps.Play();
		}

		// -- mesh library (fx.fm1.gz pack) -------------------------

		private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
		/// <summary>
		/// Maps each mesh name to the texture file name stored beside it in the pack. MaterialFor
		/// appends ".png" to build the path.
		/// </summary>
		private static readonly Dictionary<string, string> MeshTexture = new Dictionary<string, string>();
		/// <summary>
		/// One material cache shared by EffectMaterial, Unlit and MaterialFor. Their names, keys
		/// and mesh names all live in the same key space.
		/// </summary>
		private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
		/// <summary>
		/// Pack layout, read in order: 4-char header, Int32 mesh count, then per mesh a name and
		/// texture name (see ReadStr), vertex and index counts, all positions, all normals, all
		/// UVs, and UInt32 triangle indices.
		/// </summary>
		private static void EnsureLoaded()
		{
			if (_loaded) return;
			// Flagged before any I/O, so a thrown InvalidDataException or a missing file leaves
			// Meshes empty or partial without retrying. Callers test Meshes.ContainsKey before
			// they use a mesh.
			_loaded = true;
			string path = Path.Combine(KisameAssets.AssetRoot, "fx", "fx.fm1.gz");
			if (!File.Exists(path)) { KisamePlugin.Log.LogWarning("Missing FX pack: " + path); return; }
			using (var fs = File.OpenRead(path))
			using (var gz = new GZipStream(fs, CompressionMode.Decompress))
			using (var ms = new MemoryStream())
			{
				gz.CopyTo(ms);
				ms.Position = 0;
				var br = new BinaryReader(ms, Encoding.UTF8);
				// The header check runs before any count is trusted, so a file of another format
				// stops here.
				if (new string(br.ReadChars(4)) != "FM01") throw new InvalidDataException("bad FX pack magic");
				int n = br.ReadInt32();
				for (int m = 0; m < n; m++)
				{
					string name = ReadStr(br), tex = ReadStr(br);
					// vc is the vertex count, shared by the position, normal and UV arrays. ti is
					// the number of triangle indices, not triangles.
					int vc = br.ReadInt32(), ti = br.ReadInt32();
					var v = new Vector3[vc]; var nr = new Vector3[vc]; var uv = new Vector2[vc];
					for (int i = 0; i < vc; i++) v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					for (int i = 0; i < vc; i++) nr[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					for (int i = 0; i < vc; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
					var tris = new int[ti];
					for (int i = 0; i < ti; i++) tris[i] = (int)br.ReadUInt32();
					// 16-bit indices address at most 65535 vertices, so larger meshes switch to
					// 32-bit indices before the triangles are assigned.
					var mesh = new Mesh { name = "KisameFx_" + name, indexFormat = vc > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
					mesh.vertices = v; mesh.normals = nr; mesh.uv = uv; mesh.triangles = tris;
					mesh.RecalculateBounds();
					Meshes[name] = mesh; MeshTexture[name] = tex;
				}
			}
			KisamePlugin.Log.LogInfo($"Loaded {Meshes.Count} Kisame FX meshes");
		}

		/// <summary>
		/// Length-prefixed string: a UInt16 byte count followed by that many UTF-8 bytes, so at
		/// most 65535 bytes.
		/// </summary>
		private static string ReadStr(BinaryReader br)
		{
			int len = br.ReadUInt16();
			return Encoding.UTF8.GetString(br.ReadBytes(len));
		}

		/// <summary>Water-matched material per role (driven by the game's cloud-remap shader).</summary>
		private static Material MaterialFor(string mesh)
		{
			Material cached;
			// Cached per mesh name, so every shark head or burst instance shares one material.
			if (Mats.TryGetValue(mesh, out cached) && cached) return cached;
			Texture tex = null;
			string texName;
			if (MeshTexture.TryGetValue(mesh, out texName) && !string.IsNullOrEmpty(texName))
				tex = KisameAssets.LoadTexture("fx", texName + ".png", readable: true);
			Material mat;
			// The shark head is alpha blended so its body reads as solid water. Tube, burst and
			// any other mesh are additive glows, and fresnel brightens the edges on head, tube and
			// burst.
			switch (mesh)
			{
				case "shark_head":
					mat = Cloud("KisameFx_shark", tex, new Color(0.6f, 0.85f, 1f, 1f), 0.85f, 0.9f, Blend.Alpha, fresnel: true, textureAlpha: true);
					break;
				case "wtr_tube":
					mat = Cloud("KisameFx_tube", tex, new Color(0.7f, 0.9f, 1f, 1f), 2.4f, 1.3f, Blend.Additive, fresnel: true, textureAlpha: true);
					break;
				case "burst":
					mat = Cloud("KisameFx_burst", tex, new Color(0.9f, 0.97f, 1f, 1f), 2.6f, 1.4f, Blend.Additive, fresnel: true, textureAlpha: false);
					break;
				default:
					mat = Cloud("KisameFx_" + mesh, tex, new Color(0.8f, 0.93f, 1f, 1f), 2.2f, 1.4f, Blend.Additive, fresnel: false, textureAlpha: false);
					break;
			}
			// Fallback keeps the mesh's texture on a flat blue, double-sided standard material.
			if (!mat)
			{
				mat = new Material(KisameAssets.GetHGStandard()) { name = "KisameFx_" + mesh };
				mat.color = new Color(0.45f, 0.7f, 1f, 1f);
				if (tex) mat.mainTexture = tex;
				if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
			}
			Mats[mesh] = mat;
			return mat;
		}

		/// <summary>
		/// The caller must ensure the mesh exists, because the dictionary indexer throws for an
		/// unknown name. SpawnShark and Burst both check ContainsKey first.
		/// </summary>
		private static GameObject Part(Transform parent, string mesh, float scale)
		{
			var go = new GameObject(mesh);
			go.transform.SetParent(parent, false);
			go.transform.localScale = Vector3.one * scale;
			go.AddComponent<MeshFilter>().sharedMesh = Meshes[mesh];
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = MaterialFor(mesh);
			mr.shadowCastingMode = ShadowCastingMode.Off;
			return go;
		}

		/// <summary>Water shark — swims forward (+Z).</summary>
		public static GameObject SpawnShark(Vector3 position, Quaternion rotation, float scale)
		{
			// Loads the pack on first use. If the head mesh is missing, a bare root with no
			// visuals is returned.
			EnsureLoaded();
			var root = new GameObject("KisameShark");
			root.transform.position = position;
			root.transform.rotation = rotation;
			root.transform.localScale = Vector3.one * scale;   // caller still passes game-relative scale
			// Nothing here destroys the root on any path. Its lifetime is left to the caller.
			if (!Meshes.ContainsKey("shark_head")) return root;
			var head = Part(root.transform, "shark_head", SharkUnit);
			head.AddComponent<KisameFxScroll>();
			if (Meshes.ContainsKey("wtr_tube"))
			{
				// The child scale multiplies the root's scale, so the tube's final size is 1.7
				// times the caller's scale.
				var tube = Part(root.transform, "wtr_tube", 1.7f);
				tube.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);   // tube axis +Z behind, ends open
				tube.transform.localPosition = new Vector3(0f, 0f, -0.6f);
				tube.AddComponent<KisameFxScroll>();
			}
			Mist(root.transform, 1f);
			// The trail uses the shared Water material, fading from a bright translucent start
			// colour to fully transparent blue over 0.55 s.
			var trail = root.AddComponent<TrailRenderer>();
			trail.time = 0.55f;
			trail.startWidth = 1.1f * scale;
			trail.endWidth = 0.05f;
			trail.minVertexDistance = 0.15f;
			trail.sharedMaterial = Water;
			trail.alignment = LineAlignment.View;   // camera-facing ribbon
			trail.startColor = new Color(0.8f, 0.95f, 1f, 0.9f);
			trail.endColor = new Color(0.1f, 0.35f, 0.9f, 0f);
			trail.shadowCastingMode = ShadowCastingMode.Off;
			return root;
		}

		/// <summary>Radial water burst with sound and droplets, sized by radius.</summary>
		public static void Burst(Vector3 position, float radius)
		{
			EnsureLoaded();
			// Radii above 3 use the heavier "burst" sound at full volume. Smaller ones use the
			// "hitwater" sound at 0.85.
			if (radius > 3f)
				KisameAudio.Sfx("burst", 2, 1f, position);
			else
				KisameAudio.Sfx("hitwater", 2, 0.85f, position);
			// Droplet scale is radius/3 clamped to 0.6..2.2, and the drop count is 24 + 8 per unit
			// of radius. Radius 3 gives scale 1 and 48 drops, and radius 1 gives scale 0.6 and 32
			// drops.
			Droplets(position, Mathf.Clamp(radius / 3f, 0.6f, 2.2f), (int)(24f + radius * 8f));
			if (!Meshes.ContainsKey("burst")) return;
			var go = new GameObject("KisameBurst");
			go.transform.position = position;
			go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
			// The radius factor is floored at 0.25. Radius 3 gives 0.16 * 0.667 ≈ 0.107, and
			// radius 0.5 gives 0.16 * 0.25 = 0.04.
			Part(go.transform, "burst", BurstUnit * Mathf.Max(0.25f, radius / 4.5f));
			var pop = go.AddComponent<KisameFxPop>();
			// KisameFxPop animates and destroys the root. A larger burst lingers 0.6 s, a smaller
			// one 0.4 s.
			pop.Life = radius > 3f ? 0.6f : 0.4f;
		}

		/// <summary>
		/// Picks the blend factors and simple-blend flag in Cloud.
		/// </summary>
		private enum Blend { Alpha, Additive }
	}

	/// <summary>
	/// Scrolls the texture down its V axis over time, so the shark head and tube look like flowing
	/// water.
	/// </summary>
	public sealed class KisameFxScroll : MonoBehaviour
	{
		private Material _mat;
		/// <summary>
		/// Reading renderer.material makes a per-renderer copy, so the offset does not touch the
		/// shared cached material. OnDestroy frees that copy.
		/// </summary>
		private void Start() { var r = GetComponent<MeshRenderer>(); if (r) _mat = r.material; }
		private void OnDestroy() { if (_mat) Destroy(_mat); }
		private void Update()
		{
			// liquid: the UVs flow along the mesh
			if (_mat) _mat.mainTextureOffset = new Vector2(0f, -Time.time * 0.9f);
		}
	}

	/// <summary>Lifecycle: pops out quickly, then shrinks away and is destroyed.</summary>
	public sealed class KisameFxPop : MonoBehaviour
	{
		/// <summary>
		/// Total lifetime in seconds. Burst sets it before the first Update runs.
		/// </summary>
		public float Life = 0.5f;
		private float _age;
		private Vector3 _scale;
		private void Start() { _scale = transform.localScale; }
		private void Update()
		{
			_age += Time.deltaTime;
			// f is normalised age. The object grows over the first 25% of life, holds, then
			// shrinks over the last 45%.
			float f = Mathf.Clamp01(_age / Life);
			float pop = Mathf.Clamp01(f / 0.25f);                  // fast expand phase
			// With Life = 0.4, at 0.31 s f = 0.775, so fade = 1 - 0.225/0.45 = 0.5.
			float fade = 1f - Mathf.Clamp01((f - 0.55f) / 0.45f);  // shrink over the last part
			// Ease-out growth, 1 - (1 - pop)². At f = 0.125, pop = 0.5 and the scale is 0.75 of
			// the start scale. The 0.01 floor keeps the scale from reaching zero before the object
			// is destroyed.
			transform.localScale = _scale * Mathf.Max(0.01f, (1f - (1f - pop) * (1f - pop)) * fade);
			if (_age >= Life) Destroy(gameObject);
		}
	}
}
