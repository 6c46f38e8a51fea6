/*
 * Renders football kit textures into caller-supplied render textures, using meshes from the game's
 * male player asset bundle. It can draw a flat shirt card, a shirt mesh supplied by StudioFinish,
 * or a full body with outfield or goalkeeper parts. Loading is asynchronous: Begin starts it, and
 * Tick must then be called repeatedly to move a small state machine through the mesh bundle and
 * the lit shader bundle until Build creates the hidden scene and sets State to Ready. Every public
 * drawing or styling call does nothing until Ready. Render switches on only the rig, materials and
 * lights one picture needs, renders the disabled camera by hand, and hides everything again;
 * Apply, UseHead and the light presets feed the shared materials and lights it uses.
 */
using BepInEx;
using BepInEx.Configuration;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using SI.Bindable;
using SI.Core;
using SI.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FMActionLink.Kits
{
    /// <summary>
    /// All rigs, materials, the camera and the lights are shared between renders, so each Render
    /// call sets them all up again before drawing.
    /// </summary>
    internal sealed class KitStudio
    {
        // Source assets
        private const string BundleFile = "art-characters-male-player_assets_all.bundle";
        /// <summary>
        /// Only meshes with exactly these names are collected; ShortSleeveTop is the only one Build
        /// requires, and the others are left out of the body view when absent.
        /// </summary>
        private static readonly string[] MeshNames =
        {
            ShortSleeveTop, LongSleeveTop, Shorts, Socks, Arms, Hands, Knees, Head, Boots, Gloves,
        };
        private const string ShortSleeveTop = "KitShortSleeveTop_Male_01_LOD0";
        private const string LongSleeveTop  = "KitLongSleeveTop_Male_01_LOD0";
        private const string Shorts         = "KitShorts_Male_01_LOD0";
        private const string Socks          = "KitSocks_Male_01_LOD0";
        private const string Arms           = "SkinArms_Male_01_LOD0";
        private const string Hands          = "SkinHands_01_Male_LOD0";
        private const string Knees          = "SkinKnees_Male_01_LOD0";
        private const string Head           = "Face_Male_01_LOD0";
        private const string Boots          = "FootBoots_Male_01_LOD0";
        private const string Gloves         = "KitGoalKeeperGloves_Male_01_LOD0";

        // Rendering
        private static readonly Vector3 Place = new Vector3(5000f, 5000f, 5000f);
        /// <summary>
        /// Every studio object is put on this layer and the camera and lights are masked to it
        /// alone, so they draw and light only studio parts.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// The shirt rig is offset by minus this point, so this point of the mesh sits on the pivot
        /// and the turn by angle happens around it; the half size sets how much of the mesh the
        /// camera frames.
        /// </summary>
        private static readonly Vector3 ShirtCentre = new Vector3(0f, 1.21f, 0f);
        private static readonly Vector2 ShirtHalfSize = new Vector2(0.34f, 0.34f);
        /// <summary>
        /// The same centre and half size for the full-body view; the body is taller than it is
        /// wide, so the vertical half size usually decides the framing.
        /// </summary>
        private static readonly Vector3 BodyCentre = new Vector3(0f, 0.89f, 0f);
        private static readonly Vector2 BodyHalfSize = new Vector2(0.66f, 0.92f);
        private static readonly Color Mannequin = new Color(0.55f, 0.57f, 0.6f, 1f);
        private const float FieldOfView = 20f;
        private const string LitShaderName = "Universal Render Pipeline/Simple Lit";
        private const string LitShaderBundle = "shaders_assets_simplelit.bundle";
        private const string FallbackShaderName = "Unlit/Texture";
        private const float FabricSmoothness = 0.3f;
        private const float FabricSpecular = 0.12f;
        /// <summary>
        /// Inside faces get this fraction of the kit colour, e.g. a game kit brightness of 0.95
        /// gives 0.5225 inside.
        /// </summary>
        private const float InsideShade = 0.55f;
        /// <summary>
        /// Framing margin for the mannequin shirt; the other views use 1.08.
        /// </summary>
        private const float MannequinMargin = 1.144f;
        /// <summary>
        /// Half width and height of the mannequin shirt's mesh bounds, set once in MannequinReady.
        /// </summary>
        private Vector2 mannequinHalf;
        /// <summary>
        /// The original look uses one white light at OriginalLightAngle with this intensity, and
        /// this lower smoothness on the kit.
        /// </summary>
        private const float OriginalLightIntensity = 1.1f;
        private const float OriginalSmoothness = 0.05f;

        /// <summary>
        /// Euler angles in degrees for the five lights, in the order main, fill, back, sky, ground,
        /// as named in Build; the last two point straight down and straight up.
        /// </summary>
        private static readonly Vector3[] LightAngles =
        {
            new Vector3(32f, 148f, 0f),
            new Vector3(12f, 215f, 0f),
            new Vector3(22f, 12f, 0f),
            new Vector3(90f, 0f, 0f),
            new Vector3(-90f, 0f, 0f),
        };
        /// <summary>
        /// Per preset, the strengths and colours of the first three lights by index, and the
        /// colours of the sky and ground lights, which UsePreset always runs at intensity 1. Any
        /// preset passed to UsePreset must be a key here, as it is indexed directly.
        /// </summary>
        private static readonly Dictionary<LightPreset, (float[] strengths, Color[] colours, Color sky, Color ground)> Presets =
            new Dictionary<LightPreset, (float[] strengths, Color[] colours, Color sky, Color ground)>
            {
                [LightPreset.Studio] = (
                    new[] { 1.2f, 0.40f, 0.85f },
                    new[] { new Color(1.00f, 0.97f, 0.93f), new Color(0.86f, 0.91f, 1.00f), new Color(1.00f, 1.00f, 1.00f) },
                    new Color(0.34f, 0.35f, 0.38f), new Color(0.15f, 0.15f, 0.16f)),
                [LightPreset.Day] = (
                    new[] { 1.45f, 0.45f, 0.6f },
                    new[] { new Color(1.00f, 0.95f, 0.86f), new Color(0.72f, 0.82f, 1.00f), new Color(1.00f, 0.97f, 0.90f) },
                    new Color(0.46f, 0.52f, 0.60f), new Color(0.24f, 0.25f, 0.21f)),
                [LightPreset.Night] = (
                    new[] { 0.90f, 0.22f, 1.25f },
                    new[] { new Color(0.82f, 0.88f, 1.00f), new Color(0.50f, 0.60f, 0.90f), new Color(0.85f, 0.92f, 1.00f) },
                    new Color(0.13f, 0.16f, 0.24f), new Color(0.05f, 0.06f, 0.08f)),
                [LightPreset.Soft] = (
                    new[] { 0.75f, 0.55f, 0.30f },
                    new[] { Color.white, Color.white, Color.white },
                    new Color(0.55f, 0.55f, 0.57f), new Color(0.36f, 0.36f, 0.37f)),
                [LightPreset.Dramatic] = (
                    new[] { 1.7f, 0.10f, 1.45f },
                    new[] { new Color(1.00f, 0.94f, 0.86f), Color.white, new Color(0.90f, 0.95f, 1.00f) },
                    new Color(0.10f, 0.10f, 0.11f), new Color(0.03f, 0.03f, 0.03f)),
            };

        /// <summary>
        /// Normal order is Idle, LoadingBundle, LoadingAssets, then either straight to Ready or
        /// through LoadingShaderBundle and LoadingShader first; Failed is final, set by Build or by
        /// any exception in Tick.
        /// </summary>
        public enum Stage { Idle, LoadingBundle, LoadingAssets, LoadingShaderBundle, LoadingShader, Ready, Failed }
        public Stage State { get; private set; } = Stage.Idle;

        /// <summary>
        /// Started in Begin and read only when Build logs the load time.
        /// </summary>
        private Stopwatch clock;
        /// <summary>
        /// Used first for the mesh bundle and then again for the shader bundle.
        /// </summary>
        private AssetBundleCreateRequest bundleRequest;
        private AssetBundle bundle;
        private AssetBundleRequest assetsRequest;
        private Shader litShader;
        /// <summary>
        /// Keyed by mesh name, with at most one entry for each name in MeshNames.
        /// </summary>
        private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Inner copies of the kit parts; Render hides them for the original look.
        /// </summary>
        private readonly List<GameObject> insideParts = new List<GameObject>();
        private Camera camera;
        /// <summary>
        /// Five directional lights, indexed as in LightAngles.
        /// </summary>
        private readonly Light[] lights = new Light[5];
        private Transform shirtPivot, bodyPivot, mannequinPivot;
        private GameObject shirtRig, bodyRig, mannequinRig;
        /// <summary>
        /// Parts shown only in the Player view and only in the Goalkeeper view; Build removes null
        /// entries, so both lists hold only created objects.
        /// </summary>
        private readonly List<GameObject> outfieldOnly = new List<GameObject>();
        private readonly List<GameObject> goalkeeperOnly = new List<GameObject>();
        private Material kitMaterial, kitInsideMaterial, mannequinMaterial;
        private Shader shader;
        /// <summary>
        /// Grey multipliers for the kit colour, set by Apply; a kit loaded through KitTexture uses
        /// the user colour, and any other kit uses the game colour.
        /// </summary>
        private Color gameKitColour = new Color(0.95f, 0.95f, 0.95f, 1f);
        private Color userKitColour = new Color(0.8f, 0.8f, 0.8f, 1f);
        private static readonly Vector3 OriginalLightAngle = new Vector3(25f, 160f, 0f);
        private static readonly Color OriginalGameKit = new Color(0.9f, 0.9f, 0.9f, 1f);
        private static readonly Color OriginalUserKit = new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color BootColour = new Color(0.07f, 0.07f, 0.08f, 1f);
        private static readonly Color GloveColour = new Color(0.16f, 0.17f, 0.19f, 1f);

        public bool ViewerOriginal { get; set; }

        /// <summary>
        /// Keyed by file path plus last write time, so each edited file on disk becomes a new
        /// entry.
        /// </summary>
        private readonly Dictionary<string, Texture2D> kitTextures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Arm, hand and knee renderers, switched between the grey material and the skin material
        /// by UseHead.
        /// </summary>
        private readonly List<MeshRenderer> skinParts = new List<MeshRenderer>();
        private GameObject greyHead, headFace, headHair, leftEye, rightEye;
        private Material faceMaterial, hairMaterial, eyeMaterial, skinMaterial;
        private PlayerHead head;
        /// <summary>
        /// Light preset for the shirt and mannequin cards, set by Apply; body views use
        /// ViewerLighting instead.
        /// </summary>
        private LightPreset cardPreset;

        private static string BundlePath(string file) =>
            Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", file);

        //  Start

        public void Begin()
        {
            clock = Stopwatch.StartNew();
            string path = BundlePath(BundleFile);
            KitsPlugin.Logger.LogInfo($"[Kits] loading {path} (exists: {File.Exists(path)})");
            // Only starts the load; Tick polls the request and moves State on.
            bundleRequest = AssetBundle.LoadFromFileAsync(path);
            State = Stage.LoadingBundle;
        }

        /// <summary>
        /// Uses the lit shader if one is already loaded and builds at once; otherwise it opens the
        /// shader bundle and lets Tick build once that finishes.
        /// </summary>
        private void BeginShader()
        {
            litShader = Shader.Find(LitShaderName);
            if (litShader != null) { Build(); return; }
            bundleRequest = AssetBundle.LoadFromFileAsync(BundlePath(LitShaderBundle));
            State = Stage.LoadingShaderBundle;
        }

        //  Tick

        public void Tick()
        {
            try
            {
                // Each case breaks out while its request is still running, so Tick does little per
                // call until a step completes; Idle, Ready and Failed do nothing.
                switch (State)
                {
                    case Stage.LoadingBundle:
                        if (!bundleRequest.isDone) break;
                        bundle = bundleRequest.assetBundle;
                        if (bundle == null)
                        {
                            // The game holds the meshes already.
                            KitsPlugin.Logger.LogInfo("[Kits] bundle already loaded by the game, looking for the meshes in memory");
                            CollectLoadedMeshes();
                            BeginShader();
                            break;
                        }
                        // Loads every object type, because the meshes sit inside GameObjects that
                        // CollectMeshes walks.
                        assetsRequest = bundle.LoadAllAssetsAsync(Il2CppType.Of<UnityEngine.Object>());
                        State = Stage.LoadingAssets;
                        break;

                    case Stage.LoadingAssets:
                        if (!assetsRequest.isDone) break;
                        CollectMeshes(assetsRequest.allAssets);
                        // Unload(false) drops the bundle but keeps the assets already loaded, so
                        // the collected meshes stay usable.
                        bundle.Unload(false);
                        bundle = null;
                        BeginShader();
                        break;

                    case Stage.LoadingShaderBundle:
                        if (!bundleRequest.isDone) break;
                        bundle = bundleRequest.assetBundle;
                        if (bundle == null)
                        {
                            KitsPlugin.Logger.LogWarning($"[Kits] {LitShaderBundle} did not open");
                            // Without the shader bundle the build still runs and falls back to the
                            // unlit shader.
                            Build();
                            break;
                        }
                        assetsRequest = bundle.LoadAllAssetsAsync(Il2CppType.Of<Shader>());
                        State = Stage.LoadingShader;
                        break;

                    case Stage.LoadingShader:
                        if (!assetsRequest.isDone) break;
                        // Picks the shader by exact name; if several match, the last one wins.
                        foreach (UnityEngine.Object asset in assetsRequest.allAssets)
                        {
                            Shader s = asset?.TryCast<Shader>();
                            if (s != null && s.name == LitShaderName) litShader = s;
                        }
                        // Once found, the shader is marked so that unloading unused assets does
                        // not free it.
                        if (litShader != null) litShader.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                        bundle.Unload(false);
                        bundle = null;
                        Build();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception in a step leaves the studio Failed for good, and Tick does nothing
                // from then on.
                State = Stage.Failed;
                KitsPlugin.Logger.LogError("[Kits] studio: " + e);
            }
        }

        /// <summary>
        /// Searches every GameObject in the bundle, inactive children included, for mesh filters
        /// whose shared mesh has a wanted name; a later match replaces an earlier one. If any name
        /// is still not found, the in-memory search fills only the gaps.
        /// </summary>
        private void CollectMeshes(Il2CppReferenceArray<UnityEngine.Object> assets)
        {
            foreach (UnityEngine.Object o in assets)
            {
                GameObject go = o?.TryCast<GameObject>();
                if (go == null) continue;
                foreach (Component c in go.GetComponentsInChildren(Il2CppType.Of<MeshFilter>(), true))
                {
                    Mesh m = c.TryCast<MeshFilter>()?.sharedMesh;
                    if (m != null && MeshNames.Contains(m.name)) meshes[m.name] = m;
                }
            }
            if (meshes.Count < MeshNames.Length) CollectLoadedMeshes();
        }

        // The game may hold the meshes itself, so never depend on the bundle asset.
        private void CollectLoadedMeshes()
        {
            // Searches every loaded Mesh, not only those in the scene; the first mesh found for a
            // name is kept and later ones are skipped.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Mesh>()))
                if (MeshNames.Contains(o.name) && !meshes.ContainsKey(o.name)) meshes[o.name] = o.TryCast<Mesh>();
        }

        //  Build

        private void Build()
        {
            List<string> missing = MeshNames.Where(n => !meshes.ContainsKey(n)).ToList();
            // Only the short-sleeve top is required, since the shirt card is built from it; any
            // other mesh that is not found just drops its part.
            if (!meshes.ContainsKey(ShortSleeveTop))
            {
                State = Stage.Failed;
                KitsPlugin.Logger.LogError($"[Kits] mesh {ShortSleeveTop} not found");
                return;
            }
            if (missing.Count > 0) KitsPlugin.Logger.LogWarning("[Kits] meshes not found (left out of the full view): " + string.Join(", ", missing));
            // Marks the meshes so that unloading unused assets does not free them while the studio
            // uses them.
            foreach (Mesh m in meshes.Values) m.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            // Falls back to the unlit texture shader when no lit shader was found or the one found
            // is not supported on this platform.
            shader = litShader != null && litShader.isSupported ? litShader : Shader.Find(FallbackShaderName);
            KitsPlugin.Logger.LogInfo($"[Kits] lit shader: {(litShader == null ? "not found" : litShader.isSupported ? "ok" : "not supported")}");
            if (shader == null) { State = Stage.Failed; KitsPlugin.Logger.LogError("[Kits] no usable shader"); return; }

            var host = new GameObject("ActionLink.KitStudio");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // Everything below is a child of this host, so it all sits around this point;
            // DontDestroyOnLoad keeps it across scene loads.
            host.transform.position = Place;

            // Kit material (texture assigned at render time).
            kitMaterial = NewMaterial(shader, "kit", Color.white, FabricSmoothness);
            Fabric(kitMaterial, FabricSpecular);
            // The inside copy is duller, with smoothness 0.165 and specular 0.066 against 0.3 and
            // 0.12 outside.
            kitInsideMaterial = NewMaterial(shader, "kit inside", Color.white, 0.165f);
            Fabric(kitInsideMaterial, 0.066f);
            if (kitInsideMaterial.HasProperty("_Cull")) kitInsideMaterial.SetFloat("_Cull", 1f); // the back side only
            // One material for all mannequin skin parts, kept in mannequinMaterial so Apply can
            // change its brightness and UseHead can restore it.
            Material skin = mannequinMaterial = NewMaterial(shader, "mannequin", Mannequin, FabricSmoothness);
            Material boots = NewMaterial(shader, "boots", BootColour, 0.5f);
            Material gloves = NewMaterial(shader, "gloves", GloveColour, 0.25f);

            // Shirt card: the shirt alone.
            shirtPivot = new GameObject("shirt pivot").transform;
            shirtPivot.SetParent(host.transform, false);
            // Part offsets the shirt by minus ShirtCentre inside its pivot.
            shirtRig = Part(shirtPivot, ShortSleeveTop, kitMaterial, -ShirtCentre);

            // Mannequin card: the game's own shirt, built on first use.
            mannequinPivot = new GameObject("mannequin pivot").transform;
            mannequinPivot.SetParent(host.transform, false);

            // Body card: every part at its own place.
            bodyPivot = new GameObject("body pivot").transform;
            bodyPivot.SetParent(host.transform, false);
            bodyRig = new GameObject("body");
            bodyRig.transform.SetParent(bodyPivot, false);
            // The offset is set once for the whole body, so the parts keep their own positions
            // relative to each other.
            bodyRig.transform.localPosition = -BodyCentre;
            // The short-sleeve top, arms and hands belong to the outfield look and the long
            // sleeves and gloves to the goalkeeper; shorts, socks, knees, head and boots show in
            // both body views.
            outfieldOnly.Add(Part(bodyRig.transform, ShortSleeveTop, kitMaterial, Vector3.zero));
            GameObject arms = Part(bodyRig.transform, Arms, skin, Vector3.zero);
            GameObject hands = Part(bodyRig.transform, Hands, skin, Vector3.zero);
            outfieldOnly.Add(arms);
            outfieldOnly.Add(hands);
            goalkeeperOnly.Add(Part(bodyRig.transform, LongSleeveTop, kitMaterial, Vector3.zero));
            goalkeeperOnly.Add(Part(bodyRig.transform, Gloves, gloves, Vector3.zero));
            Part(bodyRig.transform, Shorts, kitMaterial, Vector3.zero);
            Part(bodyRig.transform, Socks, kitMaterial, Vector3.zero);
            GameObject knees = Part(bodyRig.transform, Knees, skin, Vector3.zero);
            greyHead = Part(bodyRig.transform, Head, skin, Vector3.zero);
            // A part is null when its mesh was not found, hence the check.
            foreach (GameObject skinPart in new[] { arms, hands, knees })
                if (skinPart != null) skinParts.Add(skinPart.GetComponent<MeshRenderer>());
            Part(bodyRig.transform, Boots, boots, Vector3.zero);
            // Part returns null for meshes that were not found; dropping these keeps Render's
            // loops free of nulls.
            outfieldOnly.RemoveAll(o => o == null);
            goalkeeperOnly.RemoveAll(o => o == null);

            // Camera and lights.

            var cameraObject = new GameObject("camera");
            cameraObject.transform.SetParent(host.transform, false);
            // Turned half a turn around Y, so from its place on the +Z side it looks back at the
            // pivots at the host's origin.
            cameraObject.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it never renders on its own; Render calls camera.Render by hand.
            camera.enabled = false;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Clears to fully transparent black, so pixels where no studio part is drawn stay
            // transparent in the target.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.fieldOfView = FieldOfView;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 30f;

            // Names line up by index with LightAngles and lights.
            string[] names = { "main light", "fill light", "back light", "sky light", "ground light" };
            for (int i = 0; i < lights.Length; i++)
            {
                var go = new GameObject(names[i]);
                go.transform.SetParent(host.transform, false);
                go.transform.localRotation = Quaternion.Euler(LightAngles[i]);
                Light light = lights[i] = go.AddComponent<Light>();
                light.type = LightType.Directional;
                light.cullingMask = 1 << Layer;
                light.shadows = LightShadows.None;
                // Lights stay off except during a Render call.
                light.enabled = false;
            }

            LogTangents();
            // Rigs stay hidden between renders; Render shows one of them for a single draw.
            shirtRig.SetActive(false);
            bodyRig.SetActive(false);
            StudioFinish.Prepare();
            StudioFinish.Preload(StudioFinish.Set.Ekit); // the card's preset
            State = Stage.Ready;
            KitsPlugin.Logger.LogInfo($"[Kits] studio ready in {clock.ElapsedMilliseconds} ms, shader '{shader.name}', {meshes.Count} meshes");
        }

        //  Material

        private static Material NewMaterial(Shader shader, string name, Color colour, float smoothness)
        {
            // Sets both the URP property names and the legacy ones when the shader has them, so
            // the same code works for the lit shader and the unlit fallback.
            var m = new Material(shader) { name = "ActionLink " + name };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        /// <summary>
        /// Returns null without creating anything when the mesh was not found. Any part that uses
        /// the kit material also gets an inside copy.
        /// </summary>
        private GameObject Part(Transform parent, string meshName, Material material, Vector3 offset)
        {
            if (!meshes.TryGetValue(meshName, out Mesh mesh)) return null;
            var go = new GameObject(meshName) { layer = Layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (material == kitMaterial) Inside(go, mesh);
            return go;
        }

        /// <summary>
        /// The copy shares the mesh and sits at its parent's origin, so it overlaps the outside
        /// exactly and differs only by its material.
        /// </summary>
        private void Inside(GameObject outside, Mesh mesh)
        {
            var inside = new GameObject(mesh.name + " inside") { layer = Layer };
            inside.transform.SetParent(outside.transform, false);
            inside.AddComponent<MeshFilter>().sharedMesh = mesh;
            inside.AddComponent<MeshRenderer>().sharedMaterial = kitInsideMaterial;
            insideParts.Add(inside);
        }

        // The game's own shirt mesh, built on first use.
        private bool MannequinReady()
        {
            // Built once; later calls return at once.
            if (mannequinRig != null) return true;
            Mesh mesh = StudioFinish.MannequinShirt();
            // When StudioFinish has no mesh yet, Render falls back to the shirt card this time and
            // asks again on the next call.
            if (mesh == null) return false;
            mannequinRig = new GameObject("mannequin shirt") { layer = Layer };
            mannequinRig.transform.SetParent(mannequinPivot, false);
            // Centres the mesh bounds on the pivot, as ShirtCentre does for the shirt; the extents
            // then give the framing half size.
            mannequinRig.transform.localPosition = -mesh.bounds.center;
            mannequinRig.AddComponent<MeshFilter>().sharedMesh = mesh;
            mannequinRig.AddComponent<MeshRenderer>().sharedMaterial = kitMaterial;
            Inside(mannequinRig, mesh);
            mannequinHalf = new Vector2(mesh.bounds.extents.x, mesh.bounds.extents.y);
            mannequinRig.SetActive(false);
            return true;
        }

        private void LogTangents()
        {
            // Checks only entries whose name begins with Kit, meaning the kit garments and the
            // goalkeeper gloves, not the skin, face or boot meshes.
            string flags = string.Join(", ", meshes.Where(m => m.Key.StartsWith("Kit"))
                .Select(m => m.Key + " " + (HasTangents(m.Value) ? "yes" : "NO")));
            KitsPlugin.Logger.LogInfo("[Kits] kit meshes with tangents: " + flags);
        }

        private static bool HasTangents(Mesh mesh)
        {
            // Any exception counts as no tangents, so this logging never stops the build.
            try { return mesh.HasVertexAttribute(VertexAttribute.Tangent); } catch { return false; }
        }

        // The kit catches the light.
        private static void Fabric(Material m, float specular)
        {
            // A grey specular colour, e.g. 0.12 gives (0.12, 0.12, 0.12). Both keywords stay on
            // until Render sets them for each draw.
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(specular, specular, specular, 1f));
            m.EnableKeyword("_SPECULAR_COLOR");
            m.EnableKeyword("_NORMALMAP");
        }

        /// <summary>This club's kit texture, cached.</summary>
        public Texture2D KitTexture(long club, string kind)
        {
            string file = KitIndex.Find(club, kind);
            // When KitIndex finds no file, there is no texture.
            if (file == null) return null;
            string key;
            // An unreadable timestamp also means no texture; putting the timestamp in the key
            // makes an edited file load again instead of reusing the old texture.
            try { key = file + "|" + File.GetLastWriteTimeUtc(file).Ticks; } catch { return null; }
            // A cached entry whose texture was destroyed is loaded again.
            if (kitTextures.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); } catch { return null; }

            // The 2x2 size is only a starting point, because LoadImage replaces it with the
            // image's own size; mipmaps are on.
            var texture = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true) { name = Path.GetFileName(file), anisoLevel = 4 };
            if (!UnityEngine.ImageConversion.LoadImage(texture, bytes))
            {
                KitsPlugin.Logger.LogWarning("[Kits] not an image: " + file);
                // A file that is not a readable image yields null and leaves nothing cached.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // The texture stays loaded until ForgetTexturesExcept destroys it.
            texture.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            kitTextures[key] = texture;
            return texture;
        }

        /// <summary>Drops the loaded kit textures not in <paramref name="keep"/>, and the finished ones too.</summary>
        public void ForgetTexturesExcept(ICollection<Texture2D> keep)
        {
            // Iterates over a copy of the keys, because entries are removed inside the loop.
            foreach (string key in kitTextures.Keys.ToList())
            {
                Texture2D texture = kitTextures[key];
                if (!keep.Contains(texture))
                {
                    if (texture != null) UnityEngine.Object.Destroy(texture);
                    kitTextures.Remove(key);
                }
            }
            StudioFinish.ForgetExcept(keep);
        }

        public void Apply(StudioLook look)
        {
            // The materials exist only after Build, so a look given earlier is ignored, not
            // stored.
            if (State != Stage.Ready || look == null) return;
            gameKitColour = new Color(look.KitBrightness, look.KitBrightness, look.KitBrightness, 1f);
            userKitColour = new Color(look.UserKitBrightness, look.UserKitBrightness, look.UserKitBrightness, 1f);
            cardPreset = look.LightPreset;
            // Multiplying the colour by the brightness scales alpha too, hence the reset; e.g.
            // brightness 1.2 gives about (0.66, 0.684, 0.72, 1).
            Color mannequin = Mannequin * look.MannequinBrightness;
            mannequin.a = 1f;
            if (mannequinMaterial.HasProperty("_BaseColor")) mannequinMaterial.SetColor("_BaseColor", mannequin);
        }

        // The 3D card keeps its own light preset.
        public LightPreset ConfiguredPreset => cardPreset;

        /// <summary>The player shown in the full-body view, or none for the grey mannequin. The game's own head, hair and eyes.</summary>
        public void UseHead(PlayerHead newHead)
        {
            // Passing the same head again does nothing; the head parts are built on the first
            // non-null head only.
            if (State != Stage.Ready || ReferenceEquals(newHead, head)) return;
            head = newHead;
            try
            {
                if (head != null && headFace == null) BuildHead();
                // The head is coloured only when one is given and its parts exist; otherwise the
                // grey head and the mannequin skin are shown.
                bool coloured = head != null && headFace != null;
                if (greyHead != null) greyHead.SetActive(!coloured);
                foreach (MeshRenderer skin in skinParts) skin.sharedMaterial = coloured ? skinMaterial : mannequinMaterial;
                if (headFace != null) headFace.SetActive(coloured);
                if (!coloured)
                {
                    if (headHair != null) headHair.SetActive(false);
                    // Both eyes are built together, so checking one covers both.
                    if (leftEye != null) { leftEye.SetActive(false); rightEye.SetActive(false); }
                    return;
                }
                headFace.GetComponent<MeshFilter>().sharedMesh = head.Face;
                SetTexture(faceMaterial, head.FaceTexture);
                SetColour(skinMaterial, head.Skin);

                bool hasHair = head.Hair != null;
                headHair.SetActive(hasHair);
                if (hasHair)
                {
                    headHair.GetComponent<MeshFilter>().sharedMesh = head.Hair;
                    SetTexture(hairMaterial, head.HairTexture);
                    SetColour(hairMaterial, head.HairColour);
                }
                bool hasEyes = head.Eye != null;
                leftEye.SetActive(hasEyes);
                rightEye.SetActive(hasEyes);
                if (hasEyes)
                {
                    SetTexture(eyeMaterial, head.EyeTexture);
                    if (eyeMaterial.HasProperty("_EmissionMap")) eyeMaterial.SetTexture("_EmissionMap", head.EyeTexture);
                    // Both eyes share one mesh and one scale but take their own positions, which
                    // are relative to the body rig.
                    foreach ((GameObject eye, Vector3 place) in new[] { (leftEye, head.LeftEye), (rightEye, head.RightEye) })
                    {
                        eye.GetComponent<MeshFilter>().sharedMesh = head.Eye;
                        eye.transform.localPosition = place;
                        eye.transform.localScale = Vector3.one * head.EyeScale;
                    }
                }
                KitsPlugin.Logger.LogInfo($"[Kits] full view: head of player {head.Id}");
            }
            catch (Exception e)
            {
                // On any failure the full view goes back to the grey head.
                KitsPlugin.Logger.LogWarning($"[Kits] head not shown: {e.GetType().Name}: {e.Message}");
                head = null;
                if (greyHead != null) greyHead.SetActive(true);
                if (headFace != null) headFace.SetActive(false);
            }
        }

        // Materials and empty parts for the player's head, hair and eyes.
        private void BuildHead()
        {
            // Creates the head materials and empty objects once; UseHead then fills in the meshes,
            // textures and colours.
            faceMaterial = NewMaterial(shader, "face", Color.white, 0.25f);
            skinMaterial = NewMaterial(shader, "skin", Color.white, 0.25f);

            // The eyes light up from within, just a little.
            eyeMaterial = NewMaterial(shader, "eye", Color.white, 0.4f);
            // CullMode.Off draws both sides of each face.
            if (eyeMaterial.HasProperty("_Cull")) eyeMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            if (eyeMaterial.HasProperty("_Metallic")) eyeMaterial.SetFloat("_Metallic", 0f);
            eyeMaterial.EnableKeyword("_EMISSION");
            if (eyeMaterial.HasProperty("_EmissionColor")) eyeMaterial.SetColor("_EmissionColor", new Color(0.04f, 0.04f, 0.04f));

            // Hair is cut out by its texture's alpha.
            hairMaterial = NewMaterial(shader, "hair", Color.white, 0.2f);
            if (hairMaterial.HasProperty("_AlphaClip")) hairMaterial.SetFloat("_AlphaClip", 1f);
            // With alpha clipping on, pixels of the hair texture with alpha under 0.35 are
            // discarded.
            if (hairMaterial.HasProperty("_Cutoff")) hairMaterial.SetFloat("_Cutoff", 0.35f);
            if (hairMaterial.HasProperty("_Cull")) hairMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            hairMaterial.EnableKeyword("_ALPHATEST_ON");
            hairMaterial.doubleSidedGI = true;

            headFace = Empty("player head", faceMaterial);
            headHair = Empty("player hair", hairMaterial);
            leftEye = Empty("player left eye", eyeMaterial);
            rightEye = Empty("player right eye", eyeMaterial);
            KitsPlugin.Logger.LogInfo($"[Kits] head parts ready (hair cut-out: {hairMaterial.IsKeywordEnabled("_ALPHATEST_ON")})");
        }

        /// <summary>
        /// Parented to the body rig, so it shows only in the full-body views; it has no mesh and
        /// stays inactive until UseHead sets one.
        /// </summary>
        private GameObject Empty(string name, Material material)
        {
            var go = new GameObject(name) { layer = Layer };
            go.transform.SetParent(bodyRig.transform, false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            go.SetActive(false);
            return go;
        }

        private static void SetTexture(Material m, Texture2D texture)
        {
            // Sets whichever of the URP and legacy texture names the shader has.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
        }

        private static void SetColour(Material m, Color colour)
        {
            // Sets whichever of the URP and legacy colour names the shader has.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
        }

        // The ambient light as Unity reports it now.
        public string AmbientNow()
        {
            // For diagnostics only; a read failure returns a short message instead of throwing.
            try { return $"mode {RenderSettings.ambientMode}, light {RenderSettings.ambientLight}, intensity {RenderSettings.ambientIntensity:0.00}"; }
            catch (Exception e) { return "not readable: " + e.GetType().Name; }
        }

        /// <summary>The light of this studio's viewer; the 3D card keeps its own.</summary>
        public LightPreset ViewerLighting { get; set; }

        /// <summary>Draws this club's kit on the grey model, turned around the vertical axis, into <paramref name="target"/>.</summary>
        public bool Render(Texture2D kit, RenderTexture target, float angle, StudioView view = StudioView.Shirt, float zoom = 1f, Vector2 focus = default, bool original = false)
        {
            // Returns false when the studio is not Ready, when there is no target, or when a lost
            // render texture cannot be created again; otherwise it draws once and returns true.
            if (State != Stage.Ready || target == null) return false;
            if (!RenderTextures.IsAlive(target))
            {
                try { target.Create(); } catch { return false; }
                if (!RenderTextures.IsAlive(target))
                {
                    // Each counter limits its log line to the first eight occurrences.
                    if (renderFailures++ < 8)
                        KitsPlugin.Logger.LogError($"[Kits] kit texture '{target.name}' could not be created");
                    return false;
                }
                if (recreations++ < 8)
                    KitsPlugin.Logger.LogWarning($"[Kits] kit texture '{target.name}' was lost, drawn again ({target.width}x{target.height})");
            }
            if (view == StudioView.MannequinShirt && !MannequinReady()) view = StudioView.Shirt;
            // A kit texture counts as the user's only when KitTexture loaded it; this decides
            // which brightness applies.
            bool userKit = kit != null && kitTextures.ContainsValue(kit);
            // The original look uses fixed greys; otherwise the values set by Apply are used.
            Color brightness = original ? (userKit ? OriginalUserKit : OriginalGameKit) : (userKit ? userKitColour : gameKitColour);
            // The Goalkeeper view uses the long-sleeve set and the mannequin view its own set; the
            // shirt card and the Player view use the Ekit set.
            StudioFinish.Set set = view switch { StudioView.Goalkeeper => StudioFinish.Set.LongSleeves, StudioView.MannequinShirt => StudioFinish.Set.Mannequin, _ => StudioFinish.Set.Ekit };
            // The original look draws the raw texture with no normal map and no inside parts;
            // otherwise StudioFinish supplies the baked texture and normal map for the set.
            Texture2D display = original ? kit : StudioFinish.Baked(kit, set);
            Texture2D fabric = null;
            if (!original)
                fabric = StudioFinish.Normal(set);
            foreach (GameObject inside in insideParts) inside.SetActive(!original);
            if (kitMaterial.HasProperty("_Smoothness")) kitMaterial.SetFloat("_Smoothness", original ? OriginalSmoothness : FabricSmoothness);
            if (original) kitMaterial.DisableKeyword("_SPECULAR_COLOR"); else kitMaterial.EnableKeyword("_SPECULAR_COLOR");
            // Both materials get the same texture and normal map, and the inside is darker by
            // InsideShade.
            foreach ((Material material, float shade) in new[] { (kitMaterial, 1f), (kitInsideMaterial, InsideShade) })
            {
                Color value = brightness * shade;
                value.a = 1f;
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", value);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", display);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", display);
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", fabric);
                // The normal-map keyword follows whether a fabric map exists, so the original look
                // and a null map both render without bumps.
                if (fabric != null) material.EnableKeyword("_NORMALMAP"); else material.DisableKeyword("_NORMALMAP");
            }
            bool isShirt = view == StudioView.Shirt;
            bool isMannequin = view == StudioView.MannequinShirt;
            bool isCard = isShirt || isMannequin;
            shirtRig.SetActive(isShirt);
            mannequinRig?.SetActive(isMannequin);
            bodyRig.SetActive(!isCard);
            // In the body views, Player shows the outfield parts and Goalkeeper the long sleeves
            // and gloves; the shared parts follow bodyRig.
            foreach (GameObject part in outfieldOnly) part.SetActive(view == StudioView.Player);
            foreach (GameObject part in goalkeeperOnly) part.SetActive(view == StudioView.Goalkeeper);
            Transform pivot = isShirt ? shirtPivot : isMannequin ? mannequinPivot : bodyPivot;
            Vector2 half = isShirt ? ShirtHalfSize : isMannequin ? mannequinHalf : BodyHalfSize;

            float aspect = (float)target.width / target.height;
            float fov = FieldOfView * 0.5f * Mathf.Deg2Rad;
            // The half of the artwork spans the screen's smaller half, whatever the slot's proportions.
            float visible = Mathf.Max(half.y, half.x / aspect) * (isMannequin ? MannequinMargin : 1.08f);
            // Zoom never goes below the full view.
            zoom = Mathf.Max(1f, zoom);
            // Example: the shirt card drawn into 512x256 has aspect 2, so visible = max(0.34,
            // 0.34/2) × 1.08 = 0.3672; tan(10°) ≈ 0.1763, so the distance is about 2.08 at zoom 1
            // and about 1.04 at zoom 2. For 256x512 the aspect is 0.5, the width decides, and
            // visible = max(0.34, 0.68) × 1.08 = 0.7344.
            float distance = visible / Mathf.Tan(fov) / zoom;
            // Focus is measured in screen halves: focus.x of 1 moves the view by the visible half
            // width and focus.y of 1 by the half height; the shift is turned with the camera, so
            // it follows the camera's own right and up.
            Vector3 shift = new Vector3(focus.x * visible * aspect, focus.y * visible, 0f);
            camera.transform.localPosition = new Vector3(0f, 0f, distance) + camera.transform.localRotation * shift;
            camera.aspect = aspect;
            camera.targetTexture = target;
            // Turns only the active view's pivot, by angle degrees around Y.
            pivot.localRotation = Quaternion.Euler(0f, angle, 0f);

            // Cards use the preset from Apply and body views use ViewerLighting; the original look
            // then replaces this with one white light.
            UsePreset(isCard ? cardPreset : ViewerLighting);
            if (original) UseOriginalLight();
            // Lights with zero intensity stay off, so the original look uses only the main light.
            foreach (Light light in lights) light.enabled = light.intensity > 0f;
            try { camera.Render(); }
            finally
            {
                // Runs even if rendering throws, so the lights and rigs are hidden again; the
                // exception still reaches the caller.
                foreach (Light light in lights) light.enabled = false;
                shirtRig.SetActive(false);
                mannequinRig?.SetActive(false);
                bodyRig.SetActive(false);
            }
            return true;
        }

        // A single white light for the original look.
        private void UseOriginalLight()
        {
            // Changes the main light's angle; UsePreset sets it back at the start of each Render.
            lights[0].transform.localRotation = Quaternion.Euler(OriginalLightAngle);
            lights[0].intensity = OriginalLightIntensity;
            lights[0].color = Color.white;
            for (int i = 1; i < lights.Length; i++) lights[i].intensity = 0f;
        }

        private void UsePreset(LightPreset preset)
        {
            // Restores the main light's angle in case UseOriginalLight turned it on an earlier
            // call.
            lights[0].transform.localRotation = Quaternion.Euler(LightAngles[0]);
            (float[] strengths, Color[] colours, Color sky, Color ground) = Presets[preset];
            for (int i = 0; i < 3; i++)
            {
                lights[i].intensity = strengths[i];
                lights[i].color = colours[i];
            }
            // The sky and ground lights run at a fixed intensity, so the preset controls their
            // strength only through their colours.
            lights[3].intensity = 1f;
            lights[3].color = sky;
            lights[4].intensity = 1f;
            lights[4].color = ground;
        }

        /// <summary>
        /// These counters only limit how often Render logs.
        /// </summary>
        private int recreations, renderFailures;
    }
}
