/*
 * Builds a one-handed copy of the Early Axe item when game data loads, and keeps its visuals,
 * icon, recipe and network identity in step with the game. Harmony patches on ObjectDB and
 * ZNetScene call Register, which clones the source prefab under an inactive root through
 * CreateItem and BuildVisual and adds the item and a cloned recipe; Network then puts the prefab
 * into the scene's hash table. Built prefabs and recipes are cached per source name, so later
 * databases reuse them, and a registration exception sets a flag that stops further work. Attack
 * patches scale animation speed for the copies, while VanillaVisuals publishes a bronze axe hash
 * in synced data and stores the real hash under side keys for peers that have the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OneHandedEarlyAxe
{
    /// <summary>
    /// Chooses which of the two native Early Axe meshes the copy keeps; BuildVisual maps Iron to
    /// mesh index 0 and Bronze to index 1.
    /// </summary>
    public enum AxeAppearance
    {
        Bronze,
        Iron
    }

    internal static class AxeIcons
    {
        /// <summary>
        /// Builds a hidden stage with a copy of the mesh and a disabled orthographic camera,
        /// renders once to a temporary texture, reads the pixels into a new texture and wraps that
        /// in a sprite. The finally block restores the active render target and destroys the stage,
        /// the material copies and the temporary texture on every path; the read-back texture
        /// survives only on success, as the sprite's backing.
        /// </summary>
        internal static Sprite Create(MeshFilter source, AxeAppearance appearance)
        {
            if (!source || !source.sharedMesh) throw new InvalidOperationException("Axe icon mesh is missing.");
            Shader shader = UnityEngine.UI.Graphic.defaultGraphicMaterial.shader;
            if (!shader) throw new InvalidOperationException("No native unlit icon shader is available.");
            GameObject stage = null;
            RenderTexture target = null, previous = RenderTexture.active;
            Texture2D picture = null;
            Material[] materials = null;
            try
            {
                stage = new GameObject("OHEA_IconStage");
                // The stage is built while inactive and sits far from the origin, so nothing on it
                // shows before the explicit render.
                stage.SetActive(false);
                stage.transform.position = new Vector3(0, -100000, 0);
                GameObject mesh = new GameObject("OHEA_IconMesh");
                mesh.transform.SetParent(stage.transform, false);
                // Layer 31 pairs with the culling mask below: int.MinValue has only bit 31 set, so
                // the camera sees only this mesh.
                mesh.layer = 31;
                mesh.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                // Same 180-degree Z flip that BuildVisual gives the held mesh.
                mesh.transform.localRotation = Quaternion.Euler(0, 0, 180);
                MeshRenderer renderer = mesh.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Material[] sourceMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
                materials = new Material[sourceMaterials.Length];
                for (int i = 0; i < sourceMaterials.Length; i++)
                {
                    // A material without a texture aborts the icon; CreateItem catches that and
                    // keeps the native icon.
                    if (!sourceMaterials[i] || !sourceMaterials[i].mainTexture) throw new InvalidOperationException("Native axe atlas is missing.");
                    materials[i] = new Material(shader);
                    materials[i].mainTexture = sourceMaterials[i].mainTexture;
                    materials[i].mainTextureScale = sourceMaterials[i].mainTextureScale;
                    materials[i].mainTextureOffset = sourceMaterials[i].mainTextureOffset;
                }
                renderer.sharedMaterials = materials;
                GameObject lens = new GameObject("OHEA_IconCamera");
                lens.transform.SetParent(stage.transform, false);
                Camera camera = lens.AddComponent<Camera>();
                // Disabled so it never renders by itself; the only render is the explicit call
                // below.
                camera.enabled = false;
                camera.cullingMask = int.MinValue;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                camera.orthographic = true;
                // Orthographic size is half the view height, so the square 128-pixel output covers
                // 0.86 by 0.86 world units.
                camera.orthographicSize = 0.43f;
                camera.nearClipPlane = .1f;
                camera.farClipPlane = 4;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                camera.useOcclusionCulling = false;
                Vector3 target3D = mesh.transform.TransformPoint(source.sharedMesh.bounds.center);
                // The offset (0.15, -2, 0.1) puts the camera about 2.008 units from the bounds
                // centre, inside the 0.1 to 4 clip range.
                camera.transform.position = target3D + new Vector3(.15f, -2, .1f);
                camera.transform.LookAt(target3D, new Vector3(.65f, 0, 1));
                // 24-bit depth buffer; the texture is returned to the pool in finally.
                target = RenderTexture.GetTemporary(128, 128, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                stage.SetActive(true);
                camera.Render();
                // ReadPixels copies from the active render target, so the rendered texture must be
                // made active first.
                RenderTexture.active = target;
                picture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                picture.name = "OHEA_" + appearance + "_IconTexture";
                picture.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                // Upload immediately so the temporary atlas copies can be released.
                picture.Apply(false, false);
                Sprite sprite = Sprite.Create(picture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100);
                sprite.name = "OHEA_" + appearance + "_Icon";
                return sprite;
            }
            catch
            {
                // On failure no sprite owns the read-back texture, so it is destroyed before the
                // exception is rethrown.
                if (picture) UnityEngine.Object.DestroyImmediate(picture);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                if (stage) UnityEngine.Object.DestroyImmediate(stage);
                if (materials != null)
                    foreach (Material material in materials)
                        if (material) UnityEngine.Object.DestroyImmediate(material);
                if (target) RenderTexture.ReleaseTemporary(target);
            }
        }
    }

    /// <summary>
    /// Plugin entry point holding the configuration, the cached prefabs and recipes, and the
    /// patches that drive registration and swing speed.
    /// </summary>
    [BepInPlugin(Id, "One-Handed Early Axe", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// PrefabName's stable hash is this item's network identity.
        /// </summary>
        public const string Id = "au.quarazo.onehandedearlyaxe", Version = "0.1.1", PrefabName = "OHEA_AxeEarly";
        /// <summary>
        /// Parallel arrays: Sources[i] is the native prefab copied, Names[i] the new prefab name
        /// and Titles[i] its display name.
        /// </summary>
        internal static readonly string[] Sources = { "AxeEarly" };
        internal static readonly string[] Names = { PrefabName };
        internal static readonly string[] Titles = { "One-handed Early Axe" };
        /// <summary>
        /// MemberwiseClone is protected, so it is fetched by reflection to shallow-copy game
        /// objects that items share.
        /// </summary>
        internal static readonly MethodInfo CloneObject =
            AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Set in Awake; static patches and CreateItem reach the plugin through it.
        /// </summary>
        internal static Plugin Instance;

        internal ConfigEntry<float> SwingSpeed;
        internal ConfigEntry<AxeAppearance> Model;
        /// <summary>
        /// Keyed by source prefab name, so each copy is built once and then re-added to every later
        /// database.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Inactive and kept across scene loads; copies parented here stay disabled templates.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Set by any registration exception; Register, Network and the scene prefix then do
        /// nothing more.
        /// </summary>
        private bool failed;

        private void Awake()
        {
            Instance = this;
            // The config system enforces the range 1 to 2; the value is used as a speed multiplier
            // by the Attack and CharacterAnimEvent patches.
            SwingSpeed = Config.Bind("Combat", "AttackSpeed", 1.25f, new ConfigDescription(
                "One-handed axe animation speed multiplier. 1 = normal; 1.25 = 25% faster. Use matching settings on all peers.",
                new AcceptableValueRange<float>(1f, 2f)));
            Model = Config.Bind("Visuals", "AxeModel", AxeAppearance.Bronze,
                "Native Early Axe appearance: Bronze or Iron. Cosmetic only; applies to all existing and new single Early Axes and their icons. Restart Valheim after changing. Each client uses its own setting; match settings for consistent modded appearance. Unmodded observers still see a bronze axe.");
            root = new GameObject("OneHandedEarlyAxe_Prefabs");
            root.SetActive(false);
            DontDestroyOnLoad(root);
            new Harmony(Id).PatchAll();
            Logger.LogInfo("One-Handed Early Axe " + Version + " loaded.");
        }

        /// <summary>
        /// Shallow copy: the fields are copied but the objects they refer to stay shared, so nested
        /// attacks and resources need their own Copy calls.
        /// </summary>
        internal static T Copy<T>(T value) where T : class { return (T)CloneObject.Invoke(value, null); }

        /// <summary>
        /// Clones the source and gives it its own ItemData and SharedData. It then takes the item
        /// type, animation state, attach override and attack animations from the bronze axe, and
        /// rebuilds the visual and icon. Any failure destroys the partly built clone and rethrows
        /// to Register.
        /// </summary>
        internal static GameObject CreateItem(GameObject source, GameObject axe, Transform parent)
        {
            GameObject item = UnityEngine.Object.Instantiate(source, parent, false);
            try
            {
                // For example, "AxeEarly" gives index 0, so the clone is named "OHEA_AxeEarly" and
                // takes Titles[0]; any other source name throws.
                int index = Array.IndexOf(Sources, source.name);
                if (index < 0) throw new InvalidOperationException("Unknown Early Axe source.");
                item.name = Names[index];
                ItemDrop drop = item.GetComponent<ItemDrop>();
                drop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
                // The cloned ItemData still points at the source's shared data, so m_shared is
                // replaced by a copy before any field is written.
                ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared = Copy(drop.m_itemData.m_shared);
                ItemDrop.ItemData.SharedData native = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
                data.m_name = Titles[index];
                data.m_description += "\nForged for a single hand. Leaves your other hand free for a shield.";
                data.m_itemType = native.m_itemType;
                data.m_animationState = native.m_animationState;
                data.m_attachOverride = native.m_attachOverride;
                // The attacks are copied too, because AdaptAnimation writes into them and the
                // shallow copy still shares them with the source.
                data.m_attack = Copy(data.m_attack);
                data.m_secondaryAttack = Copy(data.m_secondaryAttack);
                AdaptAnimation(data.m_attack, native.m_attack);
                AdaptAnimation(data.m_secondaryAttack, native.m_secondaryAttack);
                // IsSingle recognises the copy by this drop prefab's name.
                drop.m_itemData.m_dropPrefab = item;
                // Falls back to Bronze when the plugin or its config is not set up yet.
                AxeAppearance appearance = Instance && Instance.Model != null ? Instance.Model.Value : AxeAppearance.Bronze;
                BuildVisual(item, axe, appearance);
                // Headless Unity cannot read its non-readback render target. Retain
                // the native icon rather than fail Early Axe registration.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    try { data.m_icons = Enumerable.Repeat(AxeIcons.Create(item.GetComponentInChildren<MeshFilter>(true), appearance),
                              Math.Max(1, data.m_icons.Length)).ToArray(); }
                    catch (Exception e) { if (Instance) Instance.Logger.LogError("Single-axe icon rendering failed; retaining native icon: " + e); }
                // The clone is active itself but stays inactive in the hierarchy under the
                // disabled parent.
                item.SetActive(true);
                return item;
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(item);
                throw;
            }
        }

        /// <summary>
        /// Copies only the animation fields from the template; every other attack field keeps the
        /// Early Axe's value.
        /// </summary>
        private static void AdaptAnimation(Attack target, Attack template)
        {
            target.m_attackAnimation = template.m_attackAnimation;
            target.m_attackChainLevels = template.m_attackChainLevels;
            target.m_attackRandomAnimations = template.m_attackRandomAnimations;
            target.m_attackType = template.m_attackType;
        }

        /// <summary>
        /// Moves one of the clone's two meshes onto a new transform placed like the bronze axe's
        /// attach point and gives it that axe's trail and a collider. It then deletes the clone's
        /// old attach objects and renames the new transform to "attach".
        /// </summary>
        private static void BuildVisual(GameObject item, GameObject axe, AxeAppearance appearance)
        {
            Transform attach = item.transform.Find("attach");
            MeshFilter[] parts = attach.GetComponentsInChildren<MeshFilter>(true);
            int index = appearance == AxeAppearance.Iron ? 0 : 1;
            // Layout check: exactly two meshes, each with its named glow child, and a chosen mesh
            // whose Z extent is within 0.01 of the expected value; otherwise the item is not
            // built.
            if (parts.Length != 2 || !parts[0].transform.Find("UpgraderGlow") || !parts[1].transform.Find("UpgraderGlow (1)") ||
                !parts[index].sharedMesh || Mathf.Abs(parts[index].sharedMesh.bounds.size.z - .70629f) > .01f)
                throw new InvalidOperationException("AxeEarly visual layout changed; inspect the native assets before updating.");
            // A temporary name keeps the delete loop below, which removes children named "attach",
            // away from this transform until the rename at the end.
            Transform right = new GameObject("single_attach").transform;
            right.SetParent(item.transform, false);
            Transform source = axe.transform.Find("attach");
            right.localPosition = source.localPosition;
            right.localRotation = source.localRotation;
            Transform visual = parts[index].transform;
            visual.SetParent(right, false);
            visual.name = "EarlyAxeRight";
            // Fixed local offset and flip relative to the copied attach point.
            visual.localPosition = new Vector3(.02f, .0056f, .22f);
            visual.localRotation = Quaternion.Euler(0, 0, 180);
            visual.localScale = Vector3.one;
            Transform trailSource = source.Find("equiped");
            if (!trailSource) throw new InvalidOperationException("Native one-handed trail missing.");
            Transform trail = UnityEngine.Object.Instantiate(trailSource.gameObject, right, false).transform;
            trail.name = "equiped";
            // Moves the copied trail's base and tip to fixed points along Z, 0.36 and 0.55.
            trail.Find("trail/base").localPosition = new Vector3(.19f, 0, .36f);
            trail.Find("trail/tip").localPosition = new Vector3(.19f, 0, .55f);
            BoxCollider collider = visual.gameObject.AddComponent<BoxCollider>();
            // The collider matches the mesh bounds in the mesh's local space.
            collider.center = parts[index].sharedMesh.bounds.center;
            collider.size = parts[index].sharedMesh.bounds.size;
            // ToArray takes a snapshot of the children first, so destroying them does not disturb
            // the iteration.
            foreach (Transform child in item.transform.Cast<Transform>().ToArray())
                if (child != right && (child.name == "attach" || child.name == "attach_skin" || child.name == "attach_back"))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            right.name = "attach";
        }

        /// <summary>
        /// Clones the recipe asset, points it at the new item and gives it copied requirement
        /// entries, so its resources aren't shared with the native recipe.
        /// </summary>
        internal static Recipe CreateRecipe(Recipe source, GameObject item)
        {
            Recipe recipe = UnityEngine.Object.Instantiate(source);
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_resources = source.m_resources.Select(Copy).ToArray();
            return recipe;
        }

        /// <summary>
        /// Makes sure each copy exists once, then adds the item and its cached recipe to this
        /// database only when they are absent, so repeated calls add nothing twice. Without the
        /// bronze axe it returns early.
        /// </summary>
        internal void Register(ObjectDB db)
        {
            if (failed || !db) return;
            try
            {
                GameObject axe = db.m_items.FirstOrDefault(x => x && x.name == "AxeBronze");
                if (!axe) return;
                for (int i = 0; i < Sources.Length; i++)
                {
                    GameObject source = db.m_items.FirstOrDefault(x => x && x.name == Sources[i]);
                    if (source && !prefabs.ContainsKey(Sources[i]))
                    {
                        // Item lookups go by stable name hash, so an existing item with the new
                        // name's hash stops registration.
                        if (db.m_items.Any(x => x && x.name.GetStableHashCode() == Names[i].GetStableHashCode()))
                            throw new InvalidOperationException("One-Handed Early Axe prefab name/hash collision.");
                        prefabs.Add(Sources[i], CreateItem(source, axe, root.transform));
                    }
                }
                foreach (KeyValuePair<string, GameObject> pair in prefabs)
                {
                    if (!db.m_items.Contains(pair.Value)) db.m_items.Add(pair.Value);
                    Recipe original = db.m_recipes.FirstOrDefault(x => x && x.m_item && x.m_item.name == pair.Key);
                    if (original && prefabs.ContainsKey(Sources[0]))
                    {
                        Recipe recipe;
                        if (!recipes.TryGetValue(pair.Key, out recipe))
                        {
                            recipe = CreateRecipe(original, pair.Value);
                            recipes.Add(pair.Key, recipe);
                            Logger.LogInfo("Registered " + pair.Value.name + " with native recipe at " + original.m_craftingStation.name + ", level " + original.m_minStationLevel);
                        }
                        if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                    }
                }
            }
            catch (Exception e)
            {
                failed = true;
                Logger.LogError("One-Handed Early Axe registration failed: " + e);
            }
        }

        /// <summary>
        /// Adds each copy to the scene's prefab list and writes it into the private name-hash table
        /// so it can be resolved by hash. A different prefab under the same hash throws to the
        /// calling patch.
        /// </summary>
        internal void Network(ZNetScene scene)
        {
            if (!scene || failed) return;
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            foreach (GameObject prefab in prefabs.Values)
            {
                int hash = prefab.name.GetStableHashCode();
                GameObject existing;
                if (named.TryGetValue(hash, out existing) && existing != prefab)
                    throw new InvalidOperationException("One-Handed Early Axe prefab hash collision.");
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[hash] = prefab;
            }
        }

        internal static bool IsSingle(ItemDrop.ItemData item)
        {
            // For example, an item whose drop prefab is "OHEA_AxeEarly" gives true; null items or
            // items without a drop prefab give false.
            return item != null && item.m_dropPrefab && Array.IndexOf(Names, item.m_dropPrefab.name) >= 0;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")] private static class DB
        {
            /// <summary>
            /// Registers before the database's own Awake; the postfix then adds the prefabs to the
            /// scene if one exists.
            /// </summary>
            static void Prefix(ObjectDB __instance) { Instance.Register(__instance); }
            static void Postfix() { Instance.Network(ZNetScene.instance); }
        }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] private static class CopyDB
        {
            static void Postfix(ObjectDB __instance)
            {
                Instance.Register(__instance);
                // UpdateRegisters is private, so it is re-invoked by reflection after the
                // additions.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(__instance, null);
                Instance.Network(ZNetScene.instance);
            }
        }
        [HarmonyPatch(typeof(ZNetScene), "Awake")] private static class Scene
        {
            static void Prefix(ZNetScene __instance)
            {
                // Registers against the current database and adds the prefabs before the scene's
                // own Awake; the postfix then fills the hash table.
                Instance.Register(ObjectDB.instance);
                if (!Instance.failed)
                    foreach (GameObject prefab in Instance.prefabs.Values)
                        if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            }
            static void Postfix(ZNetScene __instance) { Instance.Network(__instance); }
        }
        [HarmonyPatch(typeof(Attack), "Start")] static class StartAttack
        {
            static void Postfix(bool __result, ItemDrop.ItemData ___m_weapon, ZSyncAnimation ___m_zanim)
            {
                // Sets the multiplier only once the attack has actually started and only for the
                // copies.
                if (__result && IsSingle(___m_weapon) && ___m_zanim) ___m_zanim.SetSpeed(Instance.SwingSpeed.Value);
            }
        }
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")] static class AnimationSpeed
        {
            static void Prefix(ref float __0, Character ___m_character)
            {
                Humanoid human = ___m_character as Humanoid;
                if (human && human.InAttack() && IsSingle(human.GetCurrentWeapon()))
                    __0 *= Instance.SwingSpeed.Value;
            }
        }
    }

    // Vanilla clients cannot decode a modded item hash. Publish a vanilla
    // bronze axe as the public right-hand item and restore the custom axe
    // on modded clients that have it installed.
    internal static class VanillaVisuals
    {
        /// <summary>
        /// The bronze axe hash, written to the public slot whenever a copy is equipped.
        /// </summary>
        internal static readonly int Fallback = "AxeBronze".GetStableHashCode();
        /// <summary>
        /// ZDO keys that hold the real right-hand and back hashes.
        /// </summary>
        internal static readonly int HandKey = "au.quarazo.onehandedearlyaxe.rightHand".GetStableHashCode();
        internal static readonly int BackKey = "au.quarazo.onehandedearlyaxe.rightBack".GetStableHashCode();
        /// <summary>
        /// Stable hashes of Names, computed once.
        /// </summary>
        private static readonly int[] Custom = Array.ConvertAll(Plugin.Names, n => n.GetStableHashCode());

        internal static bool IsCustom(int hash)
        {
            return Array.IndexOf(Custom, hash) >= 0;
        }

        internal static void Publish(ZDO data, bool owner, int slot, int marker, int actual)
        {
            // Only the owner writes. The marker gets the actual hash for a copy and 0 otherwise,
            // which clears stale markers; the slot is overwritten only for copies.
            if (data == null || !owner) return;
            bool custom = IsCustom(actual);
            data.Set(marker, custom ? actual : 0);
            if (custom) data.Set(slot, Fallback);
        }

        internal static int Resolve(ZDO data, int marker, int publicHash)
        {
            // Any public hash other than the bronze one is returned unchanged. Otherwise the
            // marker is used only if it names a copy this client's database knows. For example,
            // Fallback plus a marker holding the hash of "OHEA_AxeEarly" returns that hash.
            if (data == null || publicHash != Fallback) return publicHash;
            int actual = data.GetInt(marker, 0);
            return IsCustom(actual) && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(actual) ? actual : publicHash;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItemVisual")] static class PublishHand
        {
            /// <summary>
            /// Ordered after the patch with the given Harmony id, so this overwrite of the slot
            /// comes last.
            /// </summary>
            [HarmonyAfter("au.quarazo.singleberserkir")]
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            { if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(), ZDOVars.s_rightItem, HandKey, __0); }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")] static class PublishBack
        {
            [HarmonyAfter("au.quarazo.singleberserkir")]
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            { if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(), ZDOVars.s_rightBackItem, BackKey, __0); }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")] static class ResolveHand
        {
            /// <summary>
            /// Replaces the incoming hash before the equip runs.
            /// </summary>
            static void Prefix(ref int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            { if (___m_isPlayer && ___m_nview) __0 = Resolve(___m_nview.GetZDO(), HandKey, __0); }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")] static class ResolveBack
        {
            /// <summary>
            /// The second argument is resolved with the back key.
            /// </summary>
            static void Prefix(ref int __1, ZNetView ___m_nview, bool ___m_isPlayer)
            { if (___m_isPlayer && ___m_nview) __1 = Resolve(___m_nview.GetZDO(), BackKey, __1); }
        }
    }
}
