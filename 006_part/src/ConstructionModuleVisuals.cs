/*
 * Builds client-side render meshes for construction modules. A module id is bound to either one of
 * two fixed catalog id/hash pairs or a data catalog registered through RegisterDataCatalogs, and
 * maps to a list of parts. Each part places a checked prefab mesh, or one connected piece cut out
 * of it, into a target box. TryCreate resolves prefabs through a caller-supplied lookup, and
 * TryBuildTemplate verifies each prefab's exact shape, fits every part by scaling its source
 * bounds, and merges the result into one mesh with one submesh per distinct material. That mesh
 * and its materials are cached in Templates and shared by every GameObject later created for the
 * same key, so data catalogs must be registered before their modules can be bound or built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using forever.Goap.Protocol;
using UnityEngine;
using UnityEngine.Rendering;
using forever.UnityLogger;

internal static class ConstructionModuleVisuals
{
	// Module visuals are a client-owned presentation binding while authored
	// public geometry remains the server's authority. Attach exactly one live
	// visual root to each construction module container. Children
	// plus mesh, materials, and shaders become shared-mesh templates without
	// changing the referenced production assets.
	private const string CatalogId = "forever.fixed-construction.v3";
	/// <summary>
	/// Only the exact id and hash pair is accepted; IsFixedCatalog compares both ordinally, so a
	/// matching id with any other hash is not a fixed catalog.
	/// </summary>
	private const string CatalogHash = "6eb3a89573da810c00433e8c62039a33553e1784a1b3af087564456622783763";
	// Retained for already-running clients that received one authored
	// construction world before the Data Catalog descriptor reached v3.
	private const string LegacyV2CatalogId = "forever.fixed-construction.v2";
	private const string LegacyV2CatalogHash = "01de6939ded189f27977ba05d313168ea18a67de491e5f7e7976322bf3410d20";
	/// <summary>
	/// Expected main texture name for most sources; TryReadSource requires the material to be named
	/// this value plus "_opaque".
	/// </summary>
	private const string TextureName = "1aaef2a52a5bbe95c4fc836c2fdaa5e323dbfebb8b1296fe111ae63a18e5e7ef";
	/// <summary>
	/// Texture name shared by the road and prop sources below.
	/// </summary>
	private const string EnvironmentTextureName = "1a7ea806befda2bec50a1d6a2246f8ee3b98de55ee88530e021531d63764acf7";
	/// <summary>
	/// Case-sensitive in RegisterDataCatalogs, but case-insensitive and leading-whitespace tolerant
	/// in IsReservedModuleId.
	/// </summary>
	private const string ModulePrefix = "construction.module.";
	/// <summary>
	/// Ids that TryParts can compose by hand; also the only values a data module may name as
	/// VisualComposition.
	/// </summary>
	private static readonly HashSet<string> KnownModules = new HashSet<string>(StringComparer.Ordinal) {
		"construction.module.foundation.v1", "construction.module.floor.v1",
		"construction.module.stairs.v2", "construction.module.wall-solid.v1", "construction.module.wall-door.v1",
		"construction.module.wall-window.v1", "construction.module.roof-flat.v1",
		"construction.module.roof-sloped.v1",
	};
	/// <summary>
	/// Membership is by exact ordinal match; anything outside these three ids returns false from
	/// IsSingleSolidModule.
	/// </summary>
	private static readonly HashSet<string> SingleSolidModules = new HashSet<string>(StringComparer.Ordinal) {
		"construction.module.foundation.v1", "construction.module.floor.v1",
		"construction.module.wall-solid.v1",
	};
	/// <summary>
	/// When this many data catalogs are held, the next new registration clears them all before
	/// adding itself.
	/// </summary>
	private const int MaxDataCatalogs = 8;
	/// <summary>
	/// Keyed by DataKey(id, hash); each value maps module id to its catalog entry.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string, ModuleView>> DataCatalogs = new Dictionary<string, Dictionary<string, ModuleView>>(StringComparer.Ordinal);

	/// <summary>
	/// Arguments are prefab name, mesh name, vertex count and mesh bounds center and size;
	/// TryReadSource rejects a prefab unless all of these match.
	/// </summary>
	private static readonly Source NarrowWall = new Source(
		"craftpix_medieval_houses_wall_01_1", "WALL_01_1", 280,
		new Vector3(-0.5f, 1.49945f, 0.00093f), new Vector3(1f, 3f, 0.08f));
	private static readonly Source WideWall = new Source(
		"craftpix_medieval_houses_wall_02_1", "WALL_02_1", 232,
		new Vector3(-1.5f, 1.5f, 0.00093f), new Vector3(3f, 3f, 0.08f));
	/// <summary>
	/// The trailing arguments ask TryExtractComponent for a 16-triangle connected piece whose
	/// bounds match the given center and size, instead of the whole mesh.
	/// </summary>
	private static readonly Source RoofShingle = new Source(
		"craftpix_medieval_houses_roof_base_1", "ROOF_base_1", 970,
		new Vector3(-0.496585f, 0.529492f, -0.44899f), new Vector3(1.013711f, 1.121634f, 1.102016f),
		TextureName, 16, new Vector3(-0.469467f, 0.200306f, -0.10419f),
		new Vector3(0.220504f, 0.359709f, 0.329107f));
	/// <summary>
	/// Count 11 means the door leaf is assembled from eleven separate clusters that must all lie
	/// inside the component box and together fill it.
	/// </summary>
	private static readonly Source DoorLeaf = new Source(
		"craftpix_medieval_houses_door_03_1", "DOOR_03_1", 1179,
		new Vector3(-1.5f, 1.5f, -0.023013f), new Vector3(3f, 3f, 0.116963f),
		TextureName, 176, new Vector3(-1.855137f, 0.959687f, -0.014197f),
		new Vector3(0.708589f, 1.919375f, 0.091385f), 11);
	/// <summary>
	/// Zero component triangles, so the whole road mesh is used; BrickFace reads the same prefab
	/// but is a separate Source instance and cuts out one brick.
	/// </summary>
	private static readonly Source BrickRoad = new Source(
		"craftpix_environment_props_road_breek_1", "Road_breek_1", 9146,
		new Vector3(0.000274f, 0.093493f, 3f), new Vector3(3f, 0.186991f, 6f),
		EnvironmentTextureName, 0, Vector3.zero, Vector3.zero);
	private static readonly Source BrickFace = new Source(
		"craftpix_environment_props_road_breek_1", "Road_breek_1", 9146,
		new Vector3(0.000274f, 0.093493f, 3f), new Vector3(3f, 0.186991f, 6f),
		EnvironmentTextureName, 31, new Vector3(1.020713f, 0.135042f, 5.640823f),
		new Vector3(0.291297f, 0.091601f, 0.694407f));
	/// <summary>
	/// WoodBacking and WoodBeam share a prefab and component size but select different boxes, so
	/// each resolves to a different piece.
	/// </summary>
	private static readonly Source WoodBacking = new Source(
		"craftpix_environment_props_road_wood_2", "Road_wood_2", 919,
		new Vector3(-0.017186f, 0.23f, -3.0585f), new Vector3(6.011055f, 0.460001f, 6.117f),
		EnvironmentTextureName, 12, new Vector3(-0.020399f, 0.272293f, -1.851226f),
		new Vector3(3.054166f, 0.203729f, 0.449264f));
	private static readonly Source WoodBeam = new Source(
		"craftpix_environment_props_road_wood_2", "Road_wood_2", 919,
		new Vector3(-0.017186f, 0.23f, -3.0585f), new Vector3(6.011055f, 0.460001f, 6.117f),
		EnvironmentTextureName, 12, new Vector3(2.73366f, 0.272295f, -4.5607f),
		new Vector3(0.509362f, 0.203731f, 3.045125f));
	private static readonly Source WoodSupport = new Source(
		"craftpix_environment_props_road_wood_1", "road_wood_1", 780,
		new Vector3(-1.489429f, 0.222189f, -3.016262f), new Vector3(6.045403f, 0.444378f, 6.032523f),
		EnvironmentTextureName, 12, new Vector3(-3.667965f, 0.25969f, -4.417244f),
		new Vector3(0.469725f, 0.117837f, 3.146452f));
	private static readonly Source WoodSurface = new Source(
		"craftpix_environment_props_road_wood_4", "Road_wood_4", 617,
		new Vector3(0.000096f, 0.236799f, -3.006065f), new Vector3(3.024907f, 0.473599f, 6.012129f),
		EnvironmentTextureName, 8, new Vector3(0.006121f, 0.252786f, -1.64814f),
		new Vector3(2.785178f, 0.0773f, 0.35492f));
	private static readonly Source WoodSurfaceDark = new Source(
		"craftpix_environment_props_road_wood_4", "Road_wood_4", 617,
		new Vector3(0.000096f, 0.236799f, -3.006065f), new Vector3(3.024907f, 0.473599f, 6.012129f),
		EnvironmentTextureName, 8, new Vector3(-0.006376f, 0.252787f, -5.75298f),
		new Vector3(2.899267f, 0.0773f, 0.456196f));
	/// <summary>
	/// Cached merged meshes. Keys are a fixed module id, a data module's composition id, or catalog
	/// hash plus module id for asset-backed data modules.
	/// </summary>
	private static readonly Dictionary<string, Template> Templates = new Dictionary<string, Template>(StringComparer.Ordinal);
	/// <summary>
	/// Module id to the AssetCache.Memory count seen at its last failed build; a build is not
	/// retried until that count changes.
	/// </summary>
	private static readonly Dictionary<string, int> RuntimeFailures = new Dictionary<string, int>(StringComparer.Ordinal);

	internal static bool IsReservedModuleId(string id)
	{
		// Leading whitespace and letter case are ignored, so "  Construction.Module.x" counts as
		// reserved.
		return id != null && id.TrimStart().StartsWith(ModulePrefix, StringComparison.OrdinalIgnoreCase);
	}

	internal static bool IsSingleSolidModule(string moduleId)
	{
		return moduleId != null && SingleSolidModules.Contains(moduleId);
	}

	// Compatibility for InstancedSlotRenderer's existing command shape. The
	// world identity still arrives on the complete module list, so two catalog
	// and world digest pairs can never bind to the same durable module id.
	internal static bool IsBoundCatalog(string catalogId, string catalogHash)
	{
		// True for either fixed pair, or for any pair previously accepted by RegisterDataCatalogs.
		return IsFixedCatalog(catalogId, catalogHash) || DataCatalogs.ContainsKey(DataKey(catalogId, catalogHash));
	}

	private static bool IsFixedCatalog(string catalogId, string catalogHash)
	{
		// The && pairs bind tighter than ||, so this is (v3 id and v3 hash) or (v2 id and v2
		// hash).
		return string.Equals(catalogId, CatalogId, StringComparison.Ordinal)
			&& string.Equals(catalogHash, CatalogHash, StringComparison.Ordinal)
			|| string.Equals(catalogId, LegacyV2CatalogId, StringComparison.Ordinal)
			&& string.Equals(catalogHash, LegacyV2CatalogHash, StringComparison.Ordinal);
	}

	private static string DataKey(string catalogId, string catalogHash)
	{
		// Example: id "a" and hash "b" give the key "a|b".
		return catalogId + "|" + catalogHash;
	}

	// Registered before the renderer methods below may evaluate a data module.
	// A catalog is rejected whole when any module is not a construction module
	// or does not name a known composition or a reviewed third-party prefab.
	internal static void RegisterDataCatalogs(List<ModuleCatalogView> catalogs)
	{
		// A null list is ignored; catalogs already registered under the same id and hash are
		// skipped, so re-sending a catalog never replaces its modules.
		if (catalogs == null) return;
		foreach (ModuleCatalogView catalog in catalogs) {
			var key = DataKey(catalog.Id, catalog.Hash);
			if (DataCatalogs.ContainsKey(key)) continue;
			var modules = new Dictionary<string, ModuleView>(StringComparer.Ordinal);
			string reason = null;
			// Validation stops at the first bad module and records its id as the rejection reason.
			foreach (var module in catalog.Modules) {
				bool construction = module.Id.StartsWith(ModulePrefix, StringComparison.Ordinal);
				if (!construction) {
					reason = module.Id;
				} else if (module.VisualComposition.Length > 0) {
					// A composition must be one of the hand-built fixed modules, so its geometry
					// comes from TryParts.
					if (!KnownModules.Contains(module.VisualComposition)) reason = module.Id;
				} else if (!module.VisualPrefab.StartsWith("Assets/ThirdParty/", StringComparison.Ordinal)
					|| Path.GetFileNameWithoutExtension(module.VisualPrefab) != module.VisualAsset
					|| !module.VisualPrefab.EndsWith(".prefab", StringComparison.Ordinal)) {
					// Asset-backed modules must point at a ".prefab" under the third-party asset
					// folder whose file name equals VisualAsset.
					reason = module.Id;
				}
				if (reason != null) break;
				// A repeated module id within one catalog keeps the later entry.
				modules[module.Id] = module;
			}
			if (reason != null) {
				UnityLogger.Warn("[ConstructionModuleVisuals] construction_data_catalog_rejected: " + catalog.Id + " " + reason);
				continue;
			}
			// Reaching the cap drops every registered catalog, not only the oldest; cached
			// templates in Templates are left as they are.
			if (DataCatalogs.Count >= MaxDataCatalogs) DataCatalogs.Clear();
			DataCatalogs[key] = modules;
		}
	}

	private static bool TryDataModule(string moduleId, string catalogId, string catalogHash, out ModuleView module)
	{
		module = null;
		// Fixed catalog pairs are checked first, so a fixed id and hash pair never resolves to a
		// data module even if registered as data.
		return moduleId != null && !IsFixedCatalog(catalogId, catalogHash)
			&& DataCatalogs.TryGetValue(DataKey(catalogId, catalogHash), out var modules)
			&& modules.TryGetValue(moduleId, out module);
	}

	// Public solid bounds are independent presentation pieces only when every
	// solid is unrotated. Any solid rotation remains unknown collision geometry.
	internal static bool TryDataModuleSolids(string moduleId, string catalogId, string catalogHash, out List<ModuleSolidView> solids)
	{
		solids = null;
		// Fails for unknown modules and for modules with no solids.
		if (!TryDataModule(moduleId, catalogId, catalogHash, out var module) || module.Solids.Count == 0) return false;
		foreach (var solid in module.Solids) {
			// Exact comparison with the identity quaternion (0,0,0,1); any other value, including
			// the equivalent (0,0,0,-1), makes the whole module fail.
			if (solid.RotationX != 0d || solid.RotationY != 0d || solid.RotationZ != 0d || solid.RotationW != 1d) return false;
		}
		solids = module.Solids;
		return true;
	}

	// The public kind is already proven reviewed geometry at catalog activation.
	internal static bool IsDataModuleKind(string moduleId, string kind)
	{
		// Searches every registered catalog in dictionary order and lets the first one containing
		// the id decide, regardless of which catalog the caller is using.
		if (moduleId == null) return false;
		foreach (var catalog in DataCatalogs.Values) {
			if (catalog.TryGetValue(moduleId, out var module)) {
				return string.Equals(module.Kind, kind, StringComparison.Ordinal);
			}
		}
		return false;
	}

	internal static bool IsBoundModule(string moduleId, string catalogId, string catalogHash)
	{
		// Fixed module ids count only under a fixed catalog pair; data module ids count only under
		// the catalog that registered them.
		return moduleId != null && ((KnownModules.Contains(moduleId) && IsFixedCatalog(catalogId, catalogHash))
			|| TryDataModule(moduleId, catalogId, catalogHash, out _));
	}

	internal static bool TryCreate(string moduleId, string catalogId, string catalogHash,
		Func<string, GameObject> resolve, out GameObject visual)
	{
		// The returned GameObject belongs to the caller, while its mesh and materials stay in
		// Templates and are shared with every other visual of the same key.
		visual = null;
		if (!IsBoundModule(moduleId, catalogId, catalogHash) || resolve == null) return false;
		string sourceKey = moduleId;
		string templateKey = moduleId;
		Part[] partSpecs = null;
		ModuleView dataModule;
		if (TryDataModule(moduleId, catalogId, catalogHash, out dataModule)) {
			// A composition module reuses the fixed module's builder and cache entry, so it looks
			// identical to that fixed module.
			if (dataModule.VisualComposition.Length > 0) sourceKey = templateKey = dataModule.VisualComposition;
			else {
				// Asset-backed templates include the catalog hash so two catalogs naming the same
				// module id build separate meshes.
				templateKey = catalogHash + "|" + moduleId;
				partSpecs = AssetParts(dataModule);
			}
		}
		Template template;
		// A cached template whose mesh or a material has been destroyed fails Valid and is rebuilt
		// here.
		if (!Templates.TryGetValue(templateKey, out template) || !template.Valid) {
			if (template != null) {
				Templates.Remove(templateKey);
				// The stale mesh may still exist even when a material was destroyed, so it is
				// released before replacement.
				DestroyMesh(template.Mesh);
			}
			if (!TryBuildTemplate(sourceKey, partSpecs, resolve, out template)) return false;
			Templates[templateKey] = template;
		}
		visual = new GameObject(moduleId + " (model)");
		visual.AddComponent<MeshFilter>().sharedMesh = template.Mesh;
		visual.AddComponent<MeshRenderer>().sharedMaterials = template.Materials;
		return true;
	}

	// Never downloads and never writes. Template construction is one state
	// change per retained cache version; repeated slot events reuse it.
	internal static bool TryCreateFromAssetCache(string moduleId, string catalogId, string catalogHash, out GameObject visual)
	{
		visual = null;
		if (!IsBoundModule(moduleId, catalogId, catalogHash) || !AssetCache.IsReady) return false;
		// The cache entry count stands in as a version; a failure is retried only after entries
		// are added or removed.
		int version = AssetCache.Memory.Count;
		int failedVersion;
		// Failures are remembered per module id alone, so a failure under one catalog also
		// suppresses attempts under another until the count changes.
		if (RuntimeFailures.TryGetValue(moduleId, out failedVersion) && failedVersion == version) return false;
		if (TryCreate(moduleId, catalogId, catalogHash, ResolveFromAssetCache, out visual)) {
			RuntimeFailures.Remove(moduleId);
			return true;
		}
		RuntimeFailures[moduleId] = version;
		// Logged once per module and cache count, since later calls return early at the version
		// check.
		UnityLogger.Warn("[ConstructionModuleVisuals] construction_visual_fallback_cube: " + moduleId);
		return false;
	}

	internal static GameObject ResolveFromAssetCache(string path)
	{
		object cached;
		// Paths are looked up lower-cased; a missing entry or a non-GameObject entry yields null,
		// which TryReadSource rejects.
		return path == null || !AssetCache.Memory.TryGetValue(path.ToLowerInvariant(), out cached) ? null : cached as GameObject;
	}

	private static Part[] AssetParts(ModuleView module)
	{
		// Component triangles are zero, so the whole prefab mesh is used, and the prefab path
		// comes from the module rather than the default.
		var source = new Source(module.VisualAsset, module.VisualMesh, module.VisualVertices,
			ToVector(module.VisualCenter), ToVector(module.VisualSize), module.VisualTexture,
			0, Vector3.zero, Vector3.zero, 1, module.VisualPrefab);
		var min = ToVector(module.BoundsMin);
		var max = ToVector(module.BoundsMax);
		// With zero or one solid, the mesh fills the module bounds box; for min (-2,0,-2) and max
		// (2,3,2) the part is centered at (0,1.5,0) with size (4,3,4).
		if (module.Solids.Count <= 1) return new[] {
			new Part("asset", source, (min + max) * 0.5f, max - min)
		};
		var parts = new Part[module.Solids.Count];
		for (int i = 0; i < parts.Length; i++) {
			var solid = module.Solids[i];
			// Each solid gets its own copy of the whole asset mesh, rotated by the solid's
			// rotation and then stretched to the solid's box.
			parts[i] = new Part("asset-" + solid.Id, source, ToVector(solid.Center),
				ToVector(solid.Size), new Quaternion((float)solid.RotationX,
				(float)solid.RotationY, (float)solid.RotationZ, (float)solid.RotationW));
		}
		return parts;
	}

	private static Vector3 ToVector(Vec3 value)
	{
		// Narrows double components to float for Unity vectors.
		return new Vector3((float)value.X, (float)value.Y, (float)value.Z);
	}

	private static bool TryBuildTemplate(string moduleId, Part[] dataParts, Func<string, GameObject> resolve,
		out Template template)
	{
		template = null;
		// Data-supplied parts bypass TryParts, so asset modules never use the roof transform.
		var components = dataParts;
		bool roofTransform = false;
		var roofCenter = Vector3.zero;
		var roofRotation = Quaternion.identity;
		if (components == null && !TryParts(moduleId, out components, out roofTransform, out roofCenter, out roofRotation)) return false;
		// Keyed by Source reference, so each Source instance is read and cut at most once per
		// build even when many parts use it.
		var resolved = new Dictionary<Source, ResolvedSource>();
		var bounds = new Bounds[components.Length];
		var ownedMeshes = new List<Mesh>();
		try {
			// Fills resolved, bounds and ownedMeshes; any failed prefab check or bounds
			// calculation abandons the whole template.
			if (!TryResolveParts(components, resolve, resolved, bounds, ownedMeshes)) return false;
			var rootTransform = roofTransform ? Matrix4x4.TRS(roofCenter, roofRotation, Vector3.one) : Matrix4x4.identity;
			var materials = new List<Material>();
			var combines = new List<List<CombineInstance>>();
			var vertexCounts = new List<long>();
			for (int i = 0; i < components.Length; i++) {
				var part = components[i];
				// Parts are grouped by material instance; the group index becomes the submesh
				// index, matching the order of the Materials array.
				var source = resolved[part.Source];
				var material = source.Renderer.sharedMaterial;
				int materialIndex = materials.IndexOf(material);
				if (materialIndex < 0) {
					materialIndex = materials.Count;
					materials.Add(material);
					combines.Add(new List<CombineInstance>());
					vertexCounts.Add(0);
				}
				// Stretches the source bounds to the part size. Example: wall-solid fits WideWall
				// (center (-1.5,1.5,0.00093), size (3,3,0.08)) to size (4,3,0.2), giving scale
				// (1.333,1,2.5).
				var scale = new Vector3(part.Size.x / bounds[i].size.x,
					part.Size.y / bounds[i].size.y, part.Size.z / bounds[i].size.z);
				// Offsets so the scaled source center lands on the part center; for the wall above
				// the translation is (2,0,-0.0023).
				var frame = Matrix4x4.TRS(part.Center - Vector3.Scale(bounds[i].center, scale),
					Quaternion.identity, scale);
				// Rightmost factor applies first: source rotation and scale, then the fit frame,
				// then the roof slab transform. The bounds used for fitting were measured after
				// the same rotation and scale.
				var transform = rootTransform * frame * Matrix4x4.TRS(
					Vector3.zero, part.SourceRotation, part.SourceScale);
				combines[materialIndex].Add(new CombineInstance {
					mesh = source.Mesh, subMeshIndex = 0, transform = transform
				});
				// Totals are tracked per group so the index format can be chosen before combining.
				vertexCounts[materialIndex] += source.Mesh.vertexCount;
			}
			var groups = new CombineInstance[combines.Count];
			long combinedVertices = 0;
			Mesh combined = null;
			try {
				for (int i = 0; i < combines.Count; i++) {
					// Intermediate per-material meshes are added to ownedMeshes so the finally
					// block destroys them after their data is copied into the final mesh.
					var materialMesh = new Mesh {
						name = moduleId + " group " + i,
						hideFlags = HideFlags.DontSave
					};
					ownedMeshes.Add(materialMesh);
					// More than 65535 vertices cannot be indexed with 16-bit indices.
					if (vertexCounts[i] > ushort.MaxValue) materialMesh.indexFormat = IndexFormat.UInt32;
					materialMesh.CombineMeshes(
						combines[i].ToArray(), true, true);
					groups[i] = new CombineInstance {
						mesh = materialMesh, subMeshIndex = 0, transform = Matrix4x4.identity
					};
					combinedVertices += vertexCounts[i];
				}
				combined = new Mesh {
					name = moduleId + " (combined model)",
					hideFlags = HideFlags.DontSave
				};
				if (combinedVertices > ushort.MaxValue) combined.indexFormat = IndexFormat.UInt32;
				// mergeSubMeshes false keeps one submesh per material group, so submesh i renders
				// with Materials[i].
				combined.CombineMeshes(groups, false, false);
				combined.RecalculateBounds();
				// Passing true frees the CPU-side copy, so the cached mesh is no longer readable
				// afterwards.
				combined.UploadMeshData(true);
				template = new Template { Mesh = combined, Materials = materials.ToArray() };
				return true;
			} catch (Exception exception) {
				// On success the combined mesh is kept by the template; only on failure is it
				// released here.
				DestroyMesh(combined);
				UnityLogger.Warn("[ConstructionModuleVisuals] combine failed for " + moduleId + ": " + exception.Message);
				return false;
			}
		} finally {
			// Runs on every exit, including early returns and exceptions, releasing extracted
			// components and group meshes but never the kept combined mesh.
			foreach (var mesh in ownedMeshes) DestroyMesh(mesh);
		}
	}

	private static void DestroyMesh(Mesh mesh)
	{
		if (mesh == null) return;
		// Unity only permits deferred Destroy in play mode; edit mode needs DestroyImmediate.
		if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
		else UnityEngine.Object.DestroyImmediate(mesh);
	}

	private static bool TryParts(string moduleId, out Part[] parts, out bool roofTransform, out Vector3 roofCenter, out Quaternion roofRotation)
	{
		parts = null;
		roofTransform = false;
		roofCenter = Vector3.zero;
		roofRotation = Quaternion.identity;
		// Unknown ids return false, which makes TryBuildTemplate fail.
		switch (moduleId) {
		case "construction.module.foundation.v1": parts = FoundationParts(); break;
		case "construction.module.floor.v1": parts = FloorParts(); break;
		case "construction.module.stairs.v2": parts = StairParts(); break;
		case "construction.module.wall-solid.v1": parts = new[] {
			new Part("panel", WideWall, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 0.2f)) }; break;
		// Side panels span 0.6 to 2.0 m from center, leaving a 1.2 m opening; jambs centered at
		// 0.50125 and 0.1975 wide have inner edges at 0.4025, exactly half the 0.805 door leaf
		// width.
		case "construction.module.wall-door.v1": parts = new[] {
			new Part("left", NarrowWall, new Vector3(-1.3f, 1.5f, 0f), new Vector3(1.4f, 3f, 0.2f)),
			new Part("right", NarrowWall, new Vector3(1.3f, 1.5f, 0f), new Vector3(1.4f, 3f, 0.2f)),
			new Part("lintel", NarrowWall, new Vector3(0f, 2.6f, 0f), new Vector3(1.2f, 0.8f, 0.2f)),
			new Part("door-leaf", DoorLeaf, new Vector3(0f, 1.09f, 0f), new Vector3(0.805f, 2.18f, 0.1f)),
			new Part("door-jamb-left", WoodSupport, new Vector3(-0.50125f, 1.1f, 0f), new Vector3(0.1975f, 2.2f, 0.2f), Quaternion.Euler(-90f, 0f, 0f)),
			new Part("door-jamb-right", WoodSupport, new Vector3(0.50125f, 1.1f, 0f), new Vector3(0.1975f, 2.2f, 0.2f), Quaternion.Euler(-90f, 0f, 0f)),
		}; break;
		// Side panels span 0.8 to 2.0 m, leaving a 1.6 m wide opening from height 0.9 up to 2.1
		// between sill and lintel.
		case "construction.module.wall-window.v1": parts = new[] {
			new Part("left", NarrowWall, new Vector3(-1.4f, 1.5f, 0f), new Vector3(1.2f, 3f, 0.2f)),
			new Part("right", NarrowWall, new Vector3(1.4f, 1.5f, 0f), new Vector3(1.2f, 3f, 0.2f)),
			new Part("sill", NarrowWall, new Vector3(0f, 0.45f, 0f), new Vector3(1.6f, 0.9f, 0.2f)),
			new Part("lintel", NarrowWall, new Vector3(0f, 2.55f, 0f), new Vector3(1.6f, 0.9f, 0.2f)),
		}; break;
		case "construction.module.roof-flat.v1":
		case "construction.module.roof-sloped.v1":
			// Roof parts are laid out flat; this transform lifts the whole slab and, for the
			// sloped roof, tilts it 30 degrees about X.
			roofTransform = true;
			bool sloped = moduleId == "construction.module.roof-sloped.v1";
			roofCenter = sloped
				? new Vector3(0f, 1.0866026f, 0f)
				: new Vector3(0f, 0.1f, 0f);
			roofRotation = sloped ? Quaternion.Euler(30f, 0f, 0f) : Quaternion.identity;
			parts = RoofParts(); break;
		default: return false;
		}
		return true;
	}

	private static bool TryResolveParts(Part[] parts, Func<string, GameObject> resolve,
		Dictionary<Source, ResolvedSource> sources, Bounds[] bounds, List<Mesh> ownedMeshes)
	{
		for (int i = 0; i < parts.Length; i++) {
			var part = parts[i];
			ResolvedSource source;
			if (!sources.TryGetValue(part.Source, out source)) {
				Mesh mesh;
				MeshRenderer renderer;
				// A null from resolve is rejected inside TryReadSource.
				if (!TryReadSource(resolve(part.Source.Path), part.Source, out mesh, out renderer)) return false;
				// Cut-out meshes are new objects, so they are recorded as owned and destroyed
				// after the template is combined.
				if (part.Source.ComponentTriangles != 0) {
					Mesh component;
					if (!TryExtractComponent(mesh, part.Source, out component)) return false;
					mesh = component;
					ownedMeshes.Add(component);
				}
				source = new ResolvedSource(mesh, renderer);
				sources.Add(part.Source, source);
			}
			// Bounds are taken after the part's source rotation and scale, once per part even when
			// the Source is shared.
			if (!TryRotatedBounds(source.Mesh, part.SourceRotation, part.SourceScale, out bounds[i])) return false;
		}
		return true;
	}

	private static Part[] FoundationParts()
	{
		var result = new List<Part>();
		// Eight stone slabs, two side by side at x ±0.975 and four stacked rows at y 0.09, 0.17,
		// 0.25 and 0.33.
		for (int row = 0; row < 4; row++) for (int side = 0; side < 2; side++) {
			result.Add(new Part("stone-" + row + "-" + side, BrickRoad,
				new Vector3(side == 0 ? -0.975f : 0.975f, 0.09f + row * 0.08f, 0f),
				new Vector3(1.95f, 0.18f, 3.9f)));
		}
		AddMasonryFace(result, "north", false, 1);
		AddMasonryFace(result, "south", false, -1);
		AddMasonryFace(result, "east", true, 1);
		AddMasonryFace(result, "west", true, -1);
		// Deck backing spans y 0.42 to 0.49 and the 0.05 thick surface is centered at 0.475.
		AddDeck(result, 0.42f, 0.45f, 0.49f);
		return result.ToArray();
	}

	private static void AddMasonryFace(List<Part> result, string name, bool xFace, int sign)
	{
		// Example for an x face: length 4 gives a 0.5 repeat. Course 0 lays 8 bricks centered at
		// -1.75, -1.25 and so on to 1.75; course 1 lays 9, with half-length end bricks at ±1.875
		// and full bricks centered at -1.5 to 1.5, so joints alternate.
		float faceLength = xFace ? 4f : 3.9f;
		float masonryRepeat = faceLength / 8f;
		float yaw = xFace ? sign * 90f : (sign > 0 ? 0f : 180f);
		// Rightmost rotation applies first, turning the brick mesh before the yaw points it at the
		// face.
		var rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f)
			* Quaternion.Euler(0f, 90f, 0f);
		for (int course = 0; course < 2; course++) {
			int repeats = course == 0 ? 8 : 9;
			for (int index = 0; index < repeats; index++) {
				bool clippedEnd = course == 1 && (index == 0 || index == 8);
				float length = masonryRepeat * (clippedEnd ? 0.5f : 1f);
				float along = course == 0 ? -faceLength * 0.5f + (index + 0.5f) * masonryRepeat
					: (index == 8 ? faceLength * 0.5f - masonryRepeat * 0.25f
					: (index == 0 ? -faceLength * 0.5f + masonryRepeat * 0.25f
					: -faceLength * 0.5f + index * masonryRepeat));
				var center = xFace ? new Vector3(sign * 1.975f, 0.105f + course * 0.21f, along)
					: new Vector3(along, 0.105f + course * 0.21f, sign * 1.975f);
				// The 0.012 shortening leaves a visible joint between neighbouring bricks.
				var scale = xFace ? new Vector3(0.05f, 0.202f, length - 0.012f)
					: new Vector3(length - 0.012f, 0.202f, 0.05f);
				result.Add(new Part("face-" + name + "-" + course + "-" + index,
					BrickFace, center, scale, rotation));
			}
		}
	}

	private static Part[] FloorParts()
	{
		var result = new List<Part>();
		// spacedBacking narrows the backing so floor rows leave small gaps; surface spans 0.15 to
		// 0.20.
		AddDeck(result, 0.08f, 0.15f, 0.19f, true);
		// Three beams at x -1.9, 0 and 1.9 under the deck, from y 0 to 0.08.
		for (int i = 0; i < 3; i++) result.Add(new Part("underside-beam-" + i, WoodBeam,
			new Vector3((i - 1) * 1.9f, 0.04f, 0f), new Vector3(0.2f, 0.08f, 4f)));
		return result.ToArray();
	}

	private static Part[] RoofParts()
	{
		var result = new List<Part>();
		// Eight 0.5 m strips centered from x -1.75 to 1.75 cover 4 m.
		for (int midline = 0; midline < 8; midline++) result.Add(new Part(
			"roof-backing-" + midline, WoodSupport,
			new Vector3(-1.75f + 0.5f * midline, -0.01f, 0f),
			new Vector3(0.5f, 0.06f, 4f)));
		for (int i = 0; i < 3; i++) result.Add(new Part("roof-underside-beam-" + i, WoodBeam,
			new Vector3(0f, -0.07f, (i - 1) * 1.6f), new Vector3(4f, 0.06f, 0.15f), Quaternion.Euler(0f, 90f, 0f)));
		for (int course = 0; course < 8; course++) {
			bool offsetCourse = course % 2 != 0;
			int repeats = offsetCourse ? 9 : 8;
			// Courses run along z from -1.48 to 1.48 in steps of 2.96/7.
			float along = -1.48f + course * (2.96f / 7f);
			for (int row = 0; row < repeats; row++) {
				bool clippedEnd = offsetCourse && (row == 0 || row == 8);
				// Even courses lay 8 shingles from -1.74 to 1.74; odd courses lay 9, with
				// half-width ends at ±1.87 and full shingles centered at -1.5 to 1.5, staggering
				// the joints.
				float across = offsetCourse ? (row == 8 ? 1.87f : (row == 0 ? -1.87f : -2f + row * 0.5f))
					: -1.74f + row * (3.48f / 7f);
				// Checkerboard parity lowers every other shingle by 0.001, so neighbours never
				// share a top face height.
				float skyHeight = 0.1f - 0.001f * ((course + row) % 2);
				// For height 0.1 the center is 0.03 and the size 0.14, so the shingle spans -0.04
				// to 0.1.
				float visibleHeight = (-0.04f + skyHeight) * 0.5f;
				result.Add(new Part("roof-shingle-" + course + "-" + row, RoofShingle,
					new Vector3(across, visibleHeight, along),
					new Vector3(clippedEnd ? 0.26f : 0.52f, skyHeight + 0.04f, 1.04f),
					Quaternion.Euler(-45f, 0f, 0f)));
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// Residues 0 and 1 of 5 pick the dark slab; for example (0,0) is dark, (0,1) gives 3 and is
	/// light, (1,0) gives 2 and is light, (1,1) gives 0 and is dark.
	/// </summary>
	private static Source SurfaceVariant(int row, int column)
	{
		// Two reviewed wood slab variants arranged in a deterministic blend mask;
		// neither GameObject, source asset, prefab family, nor transform changes.
		return ((row * 7 + column * 3) % 5) < 2 ? WoodSurfaceDark : WoodSurface;
	}

	private static void AddDeck(List<Part> result, float bottom, float surfaceBottom,
		float backingTop, bool spacedBacking = false)
	{
		// Sixteen 0.25 m rows centered from -1.875 to 1.875 along z, and two 2 m halves at x ±1,
		// fill a 4 by 4 m square.
		for (int row = 0; row < 16; row++) for (int side = 0; side < 2; side++) {
			float envelope = side == 0 ? -1f : 1f;
			float crossing = -1.875f + row * 0.25f;
			string id = row + "-" + side;
			result.Add(new Part("deck-" + id + "-backing", WoodSupport,
				new Vector3(envelope, (bottom + backingTop) * 0.5f, crossing),
				new Vector3(spacedBacking ? 1.99f : 2f, backingTop - bottom, spacedBacking ? 0.238f : 0.25f),
				Quaternion.Euler(0f, 90f, 0f)));
			result.Add(new Part("deck-" + id + "-surface", SurfaceVariant(row, side),
				new Vector3(envelope, surfaceBottom + 0.025f, crossing),
				new Vector3(1.99f, 0.05f, 0.238f)));
		}
	}

	private static Part[] StairParts()
	{
		var result = new List<Part>();
		for (int row = 0; row < 16; row++) {
			float crossing = -1.875f + row * 0.25f;
			// Row r stacks r full 0.2 m blocks, so later steps are solid down to the ground.
			for (int lower = 0; lower < row; lower++) result.Add(new Part(
				"step-" + row + "-backing-" + lower, WoodBacking,
				new Vector3(0f, 0.1f + lower * 0.2f, crossing + 0.005f),
				new Vector3(1.98f, 0.2f, 0.24f)));
			// This 0.15 block plus the 0.05 surface above it brings step r to height (r+1)*0.2,
			// reaching 3.2 at row 15.
			result.Add(new Part("step-" + row + "-backing-top", WoodBacking,
				new Vector3(0f, row * 0.2f + 0.075f, crossing + 0.005f),
				new Vector3(1.98f, 0.15f, 0.24f)));
			// Thin riser on the front edge of each step, turned upright from the flat slab mesh.
			result.Add(new Part("step-" + row + "-riser", WoodSurfaceDark,
				new Vector3(0f, row * 0.2f + 0.075f, crossing - 0.12f),
				new Vector3(1.98f, 0.15f, 0.01f), Quaternion.Euler(-90f, 0f, 0f)));
			result.Add(new Part("step-" + row + "-surface", SurfaceVariant(row, 0),
				new Vector3(0f, row * 0.2f + 0.175f, crossing),
				new Vector3(2f, 0.05f, 0.25f)));
		}
		// Slope direction rising 3 for every 4 along z; the stringer's forward axis is
		// perpendicular to both this slope and the width axis, and its up axis points across the
		// stairs.
		var outward = new Vector3(0f, 3f, 4f).normalized;
		foreach (int side in new[] { -1, 1 }) {
			var widthAxis = Vector3.right * side;
			var railRotation = Quaternion.LookRotation(Vector3.Cross(outward, widthAxis), widthAxis);
			result.Add(new Part(side < 0 ? "stringer-left" : "stringer-right", WoodSurfaceDark,
				new Vector3(side * 0.95f, 1.4f, 0f), new Vector3(0.1f, 2.8f, 3.6f),
				railRotation, new Vector3(1f, 1f, 0.2f)));
		}
		return result.ToArray();
	}

	private static bool TryExtractComponent(Mesh source, Source expected, out Mesh component)
	{
		component = null;
		// Vertex data can only be read from meshes imported as readable.
		if (!source.isReadable) return false;
		var vertices = source.vertices;
		var normals = source.normals;
		var uv = source.uv;
		var triangles = source.triangles;
		// Requires matching normal and UV arrays and a whole number of triangles.
		if (vertices.Length == 0 || normals.Length != vertices.Length || uv.Length != vertices.Length
			|| triangles.Length == 0 || triangles.Length % 3 != 0) return false;
		var parents = new int[vertices.Length];
		var exactVertices = new Dictionary<Vector3Int, int>();
		// CraftPix intentionally retains exact duplicate vertices on hard
		// low-poly edges where each side has its own facet normal and UVs.
		for (int i = 0; i < vertices.Length; i++) {
			if (!Finite(vertices[i])) return false;
			parents[i] = i;
			// Positions are quantized to 1e-5 so exact duplicates at hard edges join the same
			// piece as their twins.
			var exactPosition = new Vector3Int(
				Mathf.RoundToInt(vertices[i].x * 100000f),
				Mathf.RoundToInt(vertices[i].y * 100000f),
				Mathf.RoundToInt(vertices[i].z * 100000f));
			int exactOwner;
			if (exactVertices.TryGetValue(exactPosition, out exactOwner)) Union(parents, i, exactOwner);
			else exactVertices.Add(exactPosition, i);
		}
		for (int i = 0; i < triangles.Length; i += 3) {
			int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
			if (a < 0 || b < 0 || c < 0 || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length) return false;
			// Joining every triangle's corners makes each disjoint set one connected piece of the
			// mesh.
			Union(parents, a, b);
			Union(parents, a, c);
		}
		var clusters = new Dictionary<int, Bounds>();
		for (int i = 0; i < vertices.Length; i++) {
			int root = Find(parents, i);
			Bounds clusterBounds;
			if (!clusters.TryGetValue(root, out clusterBounds)) clusterBounds = new Bounds(vertices[i], Vector3.zero);
			else clusterBounds.Encapsulate(vertices[i]);
			clusters[root] = clusterBounds;
		}
		var selected = new HashSet<int>();
		var selectedBounds = new Bounds();
		foreach (var pair in clusters) {
			bool contained;
			// For one piece, the cluster bounds must match the expected box within 0.0002; for
			// several, each chosen cluster need only lie inside the box with that margin.
			if (expected.ComponentCount == 1) {
				contained = Near(pair.Value.center, expected.ComponentBounds.center)
					&& Near(pair.Value.size, expected.ComponentBounds.size);
			} else {
				var lower = expected.ComponentBounds.min - Vector3.one * 0.0002f;
				var upper = expected.ComponentBounds.max + Vector3.one * 0.0002f;
				var min = pair.Value.min;
				var max = pair.Value.max;
				contained = min.x >= lower.x && min.y >= lower.y && min.z >= lower.z
					&& max.x <= upper.x && max.y <= upper.y && max.z <= upper.z;
			}
			if (contained) {
				if (selected.Count == 0) selectedBounds = pair.Value;
				else selectedBounds.Encapsulate(pair.Value);
				selected.Add(pair.Key);
			}
		}
		// Requires exactly the expected number of pieces, and their combined bounds must reproduce
		// the expected box.
		if (selected.Count != expected.ComponentCount || !Near(selectedBounds.center, expected.ComponentBounds.center)
			|| !Near(selectedBounds.size, expected.ComponentBounds.size)) return false;
		var compact = new int[vertices.Length];
		var compactVertices = new List<Vector3>();
		var compactNormals = new List<Vector3>();
		var compactUv = new List<Vector2>();
		var tangents = source.tangents;
		var colors = source.colors;
		var uv2 = source.uv2;
		var compactTangents = new List<Vector4>();
		var compactColors = new List<Color>();
		var compactUv2 = new List<Vector2>();
		for (int i = 0; i < vertices.Length; i++) {
			compact[i] = -1;
			// compact maps each old vertex index to its new index, or -1 when the vertex is
			// dropped.
			if (!selected.Contains(Find(parents, i))) continue;
			compact[i] = compactVertices.Count;
			compactVertices.Add(vertices[i]);
			compactNormals.Add(normals[i]);
			compactUv.Add(uv[i]);
			// Optional channels are copied only when present for every vertex.
			if (tangents.Length == vertices.Length) compactTangents.Add(tangents[i]);
			if (colors.Length == vertices.Length) compactColors.Add(colors[i]);
			if (uv2.Length == vertices.Length) compactUv2.Add(uv2[i]);
		}
		var compactTriangles = new List<int>();
		for (int i = 0; i < triangles.Length; i += 3) {
			int a = compact[triangles[i]], b = compact[triangles[i + 1]], c = compact[triangles[i + 2]];
			// Triangles wholly outside the selection are dropped; a triangle straddling the
			// selection is rejected.
			if (a == -1 && b == -1 && c == -1) continue;
			if (a < 0 || b < 0 || c < 0) return false;
			compactTriangles.Add(a);
			compactTriangles.Add(b);
			compactTriangles.Add(c);
		}
		// The triangle count must equal the Source value, guarding against a different mesh that
		// happens to match the bounds.
		if (compactTriangles.Count != expected.ComponentTriangles * 3) return false;
		var value = new Mesh { name = source.name + " (reviewed component)",
			hideFlags = HideFlags.DontSave };
		try {
			value.SetVertices(compactVertices);
			value.SetNormals(compactNormals);
			value.SetUVs(0, compactUv);
			if (compactTangents.Count > 0) value.SetTangents(compactTangents);
			if (compactColors.Count > 0) value.SetColors(compactColors);
			if (compactUv2.Count > 0) value.SetUVs(1, compactUv2);
			value.SetTriangles(compactTriangles, 0);
			value.RecalculateBounds();
			component = value;
			return true;
		} catch {
			DestroyMesh(value);
			// Releases the partly filled mesh before the exception continues to the caller.
			throw;
		}
	}

	private static int Find(int[] parents, int index)
	{
		while (parents[index] != index) {
			// Path halving: each visited node is pointed at its grandparent, shortening later
			// searches.
			parents[index] = parents[parents[index]];
			index = parents[index];
		}
		return index;
	}

	private static void Union(int[] parents, int a, int b)
	{
		int first = Find(parents, a), second = Find(parents, b);
		// Links the first root under the second; no rank is kept.
		if (first != second) parents[first] = second;
	}

	private static bool TryReadSource(GameObject prefab, Source source,
		out Mesh mesh, out MeshRenderer renderer)
	{
		mesh = null;
		renderer = null;
		// The prefab root must carry the expected name, be active, and have an identity transform.
		if (prefab == null || !string.Equals(prefab.name, source.Name, StringComparison.Ordinal)
			|| !prefab.activeSelf || !Identity(prefab.transform)) return false;
		foreach (var component in prefab.GetComponentsInChildren<Component>(true)) {
			// Any component other than a transform, mesh filter, mesh renderer or mesh collider,
			// anywhere in the hierarchy, rejects the prefab.
			if (!(component is Transform
				|| component is MeshFilter
				|| component is MeshRenderer
				|| component is MeshCollider)) return false;
		}
		var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
		var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
		var colliders = prefab.GetComponentsInChildren<Collider>(true);
		// Requires one direct child holding the only filter, renderer and collider, with no
		// children of its own.
		if (filters.Length != 1 || renderers.Length != 1
			|| filters[0].transform.parent != prefab.transform
			|| prefab.transform.childCount != 1
			|| filters[0].transform.childCount != 0
			|| colliders.Length != 1 || !(colliders[0] is MeshCollider)
			// One physical mesh and one rendered instance. No second skinned,
			// baked-cloth, LOD, or decorative child participates in identity.
			|| filters[0].gameObject != renderers[0].gameObject
			|| !filters[0].gameObject.activeSelf
			|| !Identity(filters[0].transform)
			|| !renderers[0].enabled) return false;
		var value = filters[0].sharedMesh;
		var materials = renderers[0].sharedMaterials;
		// The collider must use the rendered mesh, and mesh name, vertex count, single submesh and
		// bounds must all match the Source.
		if (value == null || ((MeshCollider)colliders[0]).sharedMesh != value
			|| value.name != source.MeshName || value.vertexCount != source.VertexCount
			|| value.subMeshCount != 1 || !Near(value.bounds.center, source.Bounds.center)
			|| !Near(value.bounds.size, source.Bounds.size)
			|| materials.Length != 1
			|| materials[0] == null || materials[0].name != source.TextureName + "_opaque"
			|| materials[0].shader == null || materials[0].shader.name != "Standard"
			|| materials[0].mainTexture == null || materials[0].mainTexture.name != source.TextureName)
			return false;
		mesh = value;
		renderer = renderers[0];
		return true;
	}

	private static bool Identity(Transform value)
	{
		// Position and scale within 0.0002 and rotation under 0.001 degrees count as identity.
		return Near(value.localPosition, Vector3.zero) && Near(value.localScale, Vector3.one)
			&& Quaternion.Angle(value.localRotation, Quaternion.identity) < 0.001f;
	}

	private static bool Near(Vector3 actual, Vector3 expected)
	{
		// Tolerance is absolute per axis, 0.0002 units.
		return Mathf.Abs(actual.x - expected.x) < 0.0002f && Mathf.Abs(actual.y - expected.y) < 0.0002f
			&& Mathf.Abs(actual.z - expected.z) < 0.0002f;
	}

	private static bool TryRotatedBounds(Mesh mesh, Quaternion rotation, Vector3 sourceScale, out Bounds bounds)
	{
		bounds = mesh.bounds;
		// Unrotated, unscaled parts use the mesh's stored bounds and need no readable vertex data.
		if (Quaternion.Angle(rotation, Quaternion.identity) < 0.001f
			&& Near(sourceScale, Vector3.one)) return true;
		if (!mesh.isReadable) return false;
		var vertices = mesh.vertices;
		if (vertices.Length == 0 || !Finite(vertices[0])) return false;
		// Starting from the first transformed vertex avoids the origin being swept into the
		// bounds.
		bounds = new Bounds(rotation * Vector3.Scale(vertices[0], sourceScale), Vector3.zero);
		foreach (var vertex in vertices) {
			if (!Finite(vertex)) return false;
			bounds.Encapsulate(rotation * Vector3.Scale(vertex, sourceScale));
		}
		// A zero extent on any axis is rejected because the part scale divides by these sizes.
		return Finite(bounds.center) && Finite(bounds.size)
			&& bounds.size.x > 0 && bounds.size.y > 0 && bounds.size.z > 0;
	}

	private static bool Finite(Vector3 value)
	{
		// NaN or infinite coordinates fail.
		return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
			&& !float.IsNaN(value.y) && !float.IsInfinity(value.y)
			&& !float.IsNaN(value.z) && !float.IsInfinity(value.z);
	}

	private static GameObject Compose(string moduleId, Part[] parts,
		Dictionary<Source, ResolvedSource> sources, Bounds[] bounds,
		bool roof, Vector3 roofCenter, Quaternion roofRotation)
	{
		var root = new GameObject(moduleId + " (offline visual)");
		try {
			var parent = root.transform;
			if (roof) {
				var roofRoot = new GameObject("slab");
				roofRoot.transform.SetParent(parent, false);
				roofRoot.transform.localPosition = roofCenter;
				roofRoot.transform.localRotation = roofRotation;
				parent = roofRoot.transform;
			}
			for (int i = 0; i < parts.Length; i++) {
				var part = parts[i];
				var source = sources[part.Source];
				var sourceMesh = source.Mesh;
				bool sourceTransform = Quaternion.Angle(part.SourceRotation, Quaternion.identity) >= 0.001f
					|| !Near(part.SourceScale, Vector3.one);
				var frame = new GameObject(sourceTransform ? part.Name + " frame" : part.Name);
				frame.transform.SetParent(parent, false);
				var sourceSize = bounds[i].size;
				var scale = new Vector3(part.Size.x / sourceSize.x,
					part.Size.y / sourceSize.y, part.Size.z / sourceSize.z);
				frame.transform.localScale = scale;
				frame.transform.localPosition = part.Center - Vector3.Scale(bounds[i].center, scale);
				var renderObject = frame;
				if (sourceTransform) {
					renderObject = new GameObject(part.Name);
					renderObject.transform.SetParent(frame.transform, false);
					renderObject.transform.localRotation = part.SourceRotation;
					renderObject.transform.localScale = part.SourceScale;
				}
				var filter = renderObject.AddComponent<MeshFilter>();
				filter.sharedMesh = sourceMesh;
				var prefabRenderer = source.Renderer;
				var composedRenderer = renderObject.AddComponent<MeshRenderer>();
				composedRenderer.sharedMaterials = prefabRenderer.sharedMaterials;
				composedRenderer.shadowCastingMode = prefabRenderer.shadowCastingMode;
				composedRenderer.receiveShadows = prefabRenderer.receiveShadows;
				composedRenderer.lightProbeUsage = prefabRenderer.lightProbeUsage;
				composedRenderer.reflectionProbeUsage = prefabRenderer.reflectionProbeUsage;
			}
			return root;
		} catch {
			if (Application.isPlaying) UnityEngine.Object.Destroy(root);
			else UnityEngine.Object.DestroyImmediate(root);
			throw;
		}
	}

	private sealed class Source
	{
		public readonly string Name;
		public readonly string Path;
		public readonly string MeshName;
		public readonly string TextureName;
		public readonly int VertexCount;
		public readonly Bounds Bounds;
		public readonly int ComponentTriangles;
		public readonly int ComponentCount;
		public readonly Bounds ComponentBounds;

		public Source(string name, string meshName, int vertexCount, Vector3 center, Vector3 size)
			: this(name, meshName, vertexCount, center, size, ConstructionModuleVisuals.TextureName, 0,
			Vector3.zero, Vector3.zero, 1, null)
		{
		}

		public Source(string name, string meshName, int vertexCount, Vector3 center, Vector3 size,
			string textureName, int componentTriangles, Vector3 componentCenter, Vector3 componentSize,
			int componentCount = 1, string path = null)
		{
			Name = name;
			// Without an explicit path, a generated prefab path is built from the name.
			Path = path ?? "Assets/ThirdParty/Craftpix/Generated/" + name + ".prefab";
			MeshName = meshName;
			TextureName = textureName;
			VertexCount = vertexCount;
			Bounds = new Bounds(center, size);
			// Zero means the whole mesh is used; otherwise TryExtractComponent cuts out this many
			// triangles.
			ComponentTriangles = componentTriangles;
			ComponentCount = componentCount;
			ComponentBounds = new Bounds(componentCenter, componentSize);
		}
	}

	private readonly struct Part
	{
		public readonly string Name;
		/// <summary>
		/// Source instances are compared by reference when used as dictionary keys, since the class
		/// does not override equality.
		/// </summary>
		public readonly Source Source;
		/// <summary>
		/// Center and Size are the target box in module space; the source mesh is stretched to fill
		/// it.
		/// </summary>
		public readonly Vector3 Center;
		public readonly Vector3 Size;
		/// <summary>
		/// Applied to the mesh before fitting, so the target box fits the rotated and scaled shape.
		/// </summary>
		public readonly Quaternion SourceRotation;
		public readonly Vector3 SourceScale;

		public Part(string name, Source source, Vector3 center, Vector3 size)
			: this(name, source, center, size, Quaternion.identity, Vector3.one)
		{
		}

		public Part(string name, Source source, Vector3 center, Vector3 size, Quaternion sourceRotation)
			: this(name, source, center, size, sourceRotation, Vector3.one)
		{
		}

		public Part(string name, Source source, Vector3 center, Vector3 size, Quaternion sourceRotation, Vector3 sourceScale)
		{
			Name = name;
			this.Source = source;
			Center = center;
			Size = size;
			SourceRotation = sourceRotation;
			SourceScale = sourceScale;
		}
	}

	private readonly struct ResolvedSource
	{
		public readonly Mesh Mesh;
		public readonly MeshRenderer Renderer;

		public ResolvedSource(Mesh mesh, MeshRenderer renderer)
		{
			Mesh = mesh;
			Renderer = renderer;
		}
	}

	private sealed class Template
	{
		public Mesh Mesh;
		public Material[] Materials;

		public bool Valid {
			get {
				// Unity's overloaded null test also treats destroyed meshes and materials as null,
				// so a template built on a released asset reports invalid and TryCreate rebuilds
				// it.
				if (Mesh == null || Materials == null) return false;
				foreach (var material in Materials) if (material == null) return false;
				return true;
			}
		}
	}

}
