/*
 * Adds a one-handed variant of the early axe by cloning the AxeEarly prefab at load time and
 * giving the clone the bronze axe's item type, attachment, attack animations and hand visual.
 * Register builds the clones once under an inactive, persistent root and adds them, with copied
 * recipes, to the ObjectDB; Network puts them in ZNetScene's prefab list and name-hash table.
 * Harmony patches on ObjectDB and ZNetScene startup drive both calls, and an exception inside
 * Register sets a flag that stops later registration and networking. Attack patches scale swing
 * speed by a config value while the clone is wielded, and VanillaVisuals publishes the bronze axe
 * as the public visual, keeping the real hash under separate ZDO keys.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OneHandedEarlyAxe
{
    [BepInPlugin(Id, "One-Handed Early Axe", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "au.quarazo.onehandedearlyaxe";
        public const string Version = "0.1.0";
        public const string PrefabName = "OHEA_AxeEarly";

        /// <summary>
        /// MemberwiseClone gives a shallow copy of any object; Copy uses it so edits to shared
        /// data, attacks and requirements do not reach the source item.
        /// </summary>
        internal static readonly MethodInfo CloneObject = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Parallel arrays: index i in Sources maps to the same index in Names and Titles, and both
        /// CreateItem and Register rely on that pairing.
        /// </summary>
        internal static readonly string[] Sources = { "AxeEarly" };
        internal static readonly string[] Names = { PrefabName };
        internal static readonly string[] Titles = { "One-handed Early Axe" };
        internal static Plugin Instance;

        internal ConfigEntry<float> SwingSpeed;
        /// <summary>
        /// Keyed by source prefab name; clones are built once and re-added to later ObjectDB
        /// instances instead of being rebuilt.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Inactive parent, so clones placed under it stay inactive in the hierarchy while they are
        /// edited and held as templates.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Once set by a failed Register, both Register and Network return immediately for the rest
        /// of the session.
        /// </summary>
        bool failed;
        void Awake()
        {
            Instance = this;
            // The value is read on every attack, so a change applies without restarting; the range
            // keeps it between 1 and 2.
            SwingSpeed = Config.Bind("Combat", "AttackSpeed", 1.25f,
                new ConfigDescription(
                    "One-handed axe animation speed multiplier. 1 = normal; 1.25 = 25% faster. Use matching settings on all peers.",
                    new AcceptableValueRange<float>(1f, 2f)));
            root = new GameObject("OneHandedEarlyAxe_Prefabs");
            root.SetActive(false);
            DontDestroyOnLoad(root);
            new Harmony(Id).PatchAll();
            Logger.LogInfo("One-Handed Early Axe 0.1.0 loaded.");
        }

        internal static T Copy<T>(T value) where T : class
        {
            return (T)CloneObject.Invoke(value, null);
        }

        internal static GameObject CreateItem(GameObject source, GameObject axe, Transform parent)
        {
            // Instantiated under the inactive root so the copy's components do not start while it
            // is being altered.
            var item = UnityEngine.Object.Instantiate(source, parent, false);
            GameObject o;
            try
            {
                // For example, source "AxeEarly" gives index 0, so the clone is named
                // "OHEA_AxeEarly" and titled "One-handed Early Axe".
                var selected = Array.IndexOf(Sources, source.name);
                if (selected < 0) throw new InvalidOperationException("Unknown Early Axe source.");
                item.name = Names[selected];
                var drop = item.GetComponent<ItemDrop>();
                drop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
                // Shared data gets its own copy before the edits below, so renaming and retyping
                // change only the clone; damage and other stats stay those of the source.
                var shared = drop.m_itemData.m_shared = Copy(drop.m_itemData.m_shared);
                var ownerShared = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = Titles[selected];
                shared.m_description = drop.m_itemData.m_shared.m_description + "\nForged for a single hand. Leaves your other hand free for a shield.";
                shared.m_itemType = ownerShared.m_itemType;
                shared.m_animationState = ownerShared.m_animationState;
                shared.m_attachOverride = ownerShared.m_attachOverride;
                // Attacks are copied before AdaptAnimation writes into them, otherwise the
                // source's attack objects would be changed too.
                shared.m_attack = Copy(shared.m_attack);
                shared.m_secondaryAttack = Copy(shared.m_secondaryAttack);
                AdaptAnimation(shared.m_attack, ownerShared.m_attack);
                AdaptAnimation(shared.m_secondaryAttack, ownerShared.m_secondaryAttack);
                // The drop prefab points at the clone itself, which is what IsSingle checks by
                // name.
                drop.m_itemData.m_dropPrefab = item;
                BuildVisual(item, axe);
                item.SetActive(true);
                o = item;
            }
            catch
            {
                // A half-built clone is removed and the exception rethrown to Register, which
                // records the failure.
                UnityEngine.Object.DestroyImmediate(item);
                throw;
            }
            return o;
        }

        /// <summary>
        /// Only animation fields come from the template; range, stamina and damage settings of the
        /// target are left as they were.
        /// </summary>
        static void AdaptAnimation(Attack target, Attack template)
        {
            target.m_attackAnimation = template.m_attackAnimation;
            target.m_attackChainLevels = template.m_attackChainLevels;
            target.m_attackRandomAnimations = template.m_attackRandomAnimations;
            target.m_attackType = template.m_attackType;
        }

        static void BuildVisual(GameObject item, GameObject axe)
        {
            var attach = item.transform.Find("attach");
            var filters = attach.GetComponentsInChildren<MeshFilter>(true);
            // Expects exactly two mesh filters, the second having an "UpgraderGlow (1)" child and
            // a mesh depth within 0.01 of a fixed value; any mismatch throws rather than building
            // a misplaced visual.
            if (filters.Length != 2 || !filters[1].transform.Find("UpgraderGlow (1)") ||
                Mathf.Abs(filters[1].sharedMesh.bounds.size.z - 0.70629f) > 0.01f)
                throw new InvalidOperationException("AxeEarly visual layout changed; inspect the native assets before updating.");

            // The new hand node copies the bronze axe's attach pose and keeps a temporary name
            // until the old attach children are removed, so only one child ends up named "attach".
            var hand = new GameObject("single_attach").transform;
            hand.SetParent(item.transform, false);
            var ownerAttach = axe.transform.Find("attach");
            hand.localPosition = ownerAttach.localPosition;
            hand.localRotation = ownerAttach.localRotation;

            // The second mesh moves under the new node, so it survives when the old attach is
            // destroyed, then fixed offsets and a 180° roll place it.
            var right = filters[1].transform;
            right.SetParent(hand, false);
            right.name = "EarlyAxeRight";
            right.localPosition = new Vector3(0.020f, 0.0056f, 0.220f);
            right.localRotation = Quaternion.Euler(0f, 0f, 180f);
            right.localScale = Vector3.one;

            // The bronze axe's swing trail is duplicated, then its base and tip are moved to fit
            // this blade.
            var nativeTrail = ownerAttach.Find("equiped");
            if (!nativeTrail) throw new InvalidOperationException("Native one-handed trail missing.");
            var trail = UnityEngine.Object.Instantiate(nativeTrail.gameObject, hand, false).transform;
            trail.name = "equiped";
            trail.Find("trail/base").localPosition = new Vector3(0.190f, 0.000f, 0.360f);
            trail.Find("trail/tip").localPosition = new Vector3(0.190f, 0.000f, 0.550f);

            // The collider sits on the mesh's own transform, so the mesh bounds can be used
            // directly as its local centre and size.
            var collider = right.gameObject.AddComponent<BoxCollider>();
            collider.center = filters[1].sharedMesh.bounds.center;
            collider.size = filters[1].sharedMesh.bounds.size;
            // Children are snapshotted with ToArray because destroying them while enumerating the
            // transform would change the sequence; the first mesh goes with the old attach.
            foreach (Transform child in item.transform.Cast<Transform>().ToArray())
            {
                if (child != hand && (child.name == "attach" || child.name == "attach_skin" || child.name == "attach_back"))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            hand.name = "attach";
        }

        internal static Recipe CreateRecipe(Recipe source, GameObject item)
        {
            // The recipe is copied and each requirement shallow-copied, so the new recipe shares
            // no requirement objects with the native one.
            var recipe = UnityEngine.Object.Instantiate(source);
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_resources = source.m_resources.Select(Copy).ToArray();
            return recipe;
        }
        internal void Register(ObjectDB db)
        {
            // Called from several patches and possibly several times; the checks below make repeat
            // calls only add what is missing.
            if (failed || !db) return;
            try
            {
                // The bronze axe is the template; without it nothing is built and no failure is
                // recorded, so a later call can still succeed.
                var axe = db.m_items.FirstOrDefault(x => x && x.name == "AxeBronze");
                if (!axe) return;
                for (var i = 0; i < Sources.Length; ++i)
                {
                    var source = db.m_items.FirstOrDefault(x => x && x.name == Sources[i]);
                    if (source && !prefabs.ContainsKey(Sources[i]))
                    {
                        // Any existing item whose name hashes the same as the clone's name throws,
                        // which marks registration as failed.
                        if (db.m_items.Any(x => x && x.name.GetStableHashCode() == Names[i].GetStableHashCode()))
                            throw new InvalidOperationException("One-Handed Early Axe prefab name/hash collision.");
                        prefabs.Add(Sources[i], CreateItem(source, axe, root.transform));
                    }
                }
                foreach (var pair in prefabs)
                {
                    if (!db.m_items.Contains(pair.Value)) db.m_items.Add(pair.Value);
                    // pair.Key is the source name, so this finds the native recipe for the early
                    // axe; its copy keeps the same station, level and materials.
                    var recipe = db.m_recipes.FirstOrDefault(x => x && x.m_item && x.m_item.name == pair.Key);
                    if (recipe && prefabs.ContainsKey(Sources[0]))
                    {
                        // The copied recipe is cached, so a new ObjectDB receives the same recipe
                        // object rather than another copy.
                        if (!recipes.TryGetValue(pair.Key, out var copied))
                        {
                            copied = CreateRecipe(recipe, pair.Value);
                            recipes.Add(pair.Key, copied);
                            Logger.LogInfo("Registered " + pair.Value.name + " with native recipe at " +
                                recipe.m_craftingStation.name + ", level " + recipe.m_minStationLevel);
                        }
                        if (!db.m_recipes.Contains(copied)) db.m_recipes.Add(copied);
                    }
                }
            }
            catch (Exception ex)
            {
                failed = true;
                Logger.LogError("One-Handed Early Axe registration failed: " + ex);
            }
        }
        internal void Network(ZNetScene scene)
        {
            if (!scene || failed) return;
            // Reads ZNetScene's private table from name hash to prefab through reflection.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            foreach (var prefab in prefabs.Values)
            {
                int hash = prefab.name.GetStableHashCode();
                // A different prefab already under this hash throws to the caller; the same prefab
                // is accepted, so repeat calls are harmless.
                if (named.TryGetValue(hash, out var existing) && existing != prefab)
                    throw new InvalidOperationException("One-Handed Early Axe prefab hash collision.");
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[hash] = prefab;
            }
        }

        internal static bool IsSingle(ItemDrop.ItemData item)
        {
            // Any item whose drop prefab name appears in Names counts as the one-handed axe.
            return item != null && item.m_dropPrefab && Array.IndexOf(Names, item.m_dropPrefab.name) >= 0;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB
        {
            /// <summary>
            /// Registering in the prefix lets ObjectDB's own Awake see the added items and recipes.
            /// </summary>
            static void Prefix(ObjectDB __instance) { Instance.Register(__instance); }
            static void Postfix() { Instance.Network(ZNetScene.instance); }
        }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class CopyDB
        {
            static void Postfix(ObjectDB __instance)
            {
                Instance.Register(__instance);
                // UpdateRegisters is run again so ObjectDB's lookups include the items just added.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(__instance, null);
                Instance.Network(ZNetScene.instance);
            }
        }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Scene
        {
            static void Prefix(ZNetScene __instance)
            {
                // Adding to m_prefabs before ZNetScene's own Awake lets the scene include the
                // clones when it builds its tables.
                Instance.Register(ObjectDB.instance);
                if (!Instance.failed)
                    foreach (var prefab in Instance.prefabs.Values)
                        if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            }
            static void Postfix(ZNetScene __instance) { Instance.Network(__instance); }
        }
        [HarmonyPatch(typeof(Attack), "Start")]
        static class StartAttack
        {
            /// <summary>
            /// After a successful attack start the animator speed is set to the configured
            /// multiplier, e.g. 1.25.
            /// </summary>
            static void Postfix(bool __result, ItemDrop.ItemData ___m_weapon, ZSyncAnimation ___m_zanim)
            {
                if (__result && IsSingle(___m_weapon) && ___m_zanim) ___m_zanim.SetSpeed(Instance.SwingSpeed.Value);
            }
        }
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        static class AnimationSpeed
        {
            /// <summary>
            /// Speed changes from animation events during an attack are multiplied too, so a
            /// requested 1.0 becomes 1.25 and the faster swing is not reset mid-attack.
            /// </summary>
            static void Prefix(ref float __0, Character ___m_character)
            {
                var human = ___m_character as Humanoid;
                if (human && human.InAttack() && IsSingle(human.GetCurrentWeapon()))
                    __0 *= Instance.SwingSpeed.Value;
            }
        }
    }

    internal static class VanillaVisuals
    {
        /// <summary>
        /// The bronze axe hash is what other peers see in the slot while the clone is equipped.
        /// </summary>
        internal static readonly int Fallback = "AxeBronze".GetStableHashCode();
        internal static readonly int HandKey = "au.quarazo.onehandedearlyaxe.rightHand".GetStableHashCode();
        internal static readonly int BackKey = "au.quarazo.onehandedearlyaxe.rightBack".GetStableHashCode();
        static readonly int[] Custom = Array.ConvertAll(Plugin.Names, (Converter<string, int>)(n => n.GetStableHashCode()));

        internal static bool IsCustom(int hash) { return Array.IndexOf(Custom, hash) >= 0; }
        /// <summary>
        /// Only the owner writes. The marker holds the real hash for a clone and 0 otherwise,
        /// clearing stale values; for a clone the public slot is overwritten with the bronze axe
        /// hash.
        /// </summary>
        internal static void Publish(ZDO data, bool owner, int slot, int marker, int actual)
        {
            if (data == null || !owner) return;
            bool custom = IsCustom(actual);
            data.Set(marker, custom ? actual : 0);
            if (custom) data.Set(slot, Fallback);
        }
        internal static int Resolve(ZDO data, int marker, int publicHash)
        {
            // Only a slot showing the bronze axe is checked; e.g. a clone hash in the marker is
            // used only if it is a known clone and ObjectDB has that prefab, else the bronze axe
            // stays.
            if (data == null || publicHash != Fallback) return publicHash;
            int actual = data.GetInt(marker);
            return IsCustom(actual) && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(actual) ? actual : publicHash;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItemVisual")]
        static class PublishHand
        {
            /// <summary>
            /// Runs after the patches registered under that id, so this write to the ZDO comes
            /// last.
            /// </summary>
            [HarmonyAfter("au.quarazo.singleberserkir")]
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(), ZDOVars.s_rightItem, HandKey, __0);
            }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
        static class PublishBack
        {
            [HarmonyAfter("au.quarazo.singleberserkir")]
            static void Postfix(int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) Publish(___m_nview.GetZDO(), ___m_nview.IsOwner(), ZDOVars.s_rightBackItem, BackKey, __0);
            }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        static class ResolveHand
        {
            /// <summary>
            /// Rewrites the incoming hash before the hand visual is applied.
            /// </summary>
            static void Prefix(ref int __0, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) __0 = Resolve(___m_nview.GetZDO(), HandKey, __0);
            }
        }
        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        static class ResolveBack
        {
            /// <summary>
            /// The second argument is the right back item hash that this patch resolves.
            /// </summary>
            static void Prefix(ref int __1, ZNetView ___m_nview, bool ___m_isPlayer)
            {
                if (___m_isPlayer && ___m_nview) __1 = Resolve(___m_nview.GetZDO(), BackKey, __1);
            }
        }
    }
}
