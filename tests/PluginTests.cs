/*
 * Loads the real Plugin once through the static Host, which captures console output, picks a
 * Vulkan graphics device and adds the plug-in as a component. Jobs checks each visible effect on
 * fresh ObjectDB and ZNetScene instances built from GameContent. Rules checks idempotent
 * registration, untouched source prefabs, failure latching, icon fallbacks, hash collisions and
 * the appearance swap other peers see. Every test shares one Plugin, its config entries, its log
 * and the game's statics, so a test that changes Model, SwingSpeed, the graphics device or private
 * plug-in fields puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The game's statics (ObjectDB.instance, ZNetScene.instance, the loaded plug-in) are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneHandedEarlyAxe.Tests
{
    // The loader's and the game's part: the real Plugin is loaded once for the whole run, as a
    // component whose Awake patches the game. The console is kept to read the plug-in's log.
    internal static class Host
    {
        /// <summary>
        /// Everything written to Console builds up here for the whole run, so a Contains check also
        /// matches text logged by an earlier test.
        /// </summary>
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly Plugin Plugin;
        internal static readonly GameContent Content = new GameContent();
        /// <summary>
        /// The stable hash of the plug-in's prefab name is the key for ObjectDB.GetItemPrefab,
        /// ZNetScene.GetPrefab and the ZDO item slots; Bronze is the same key for the native bronze
        /// axe.
        /// </summary>
        internal static readonly int Hash = Plugin.PrefabName.GetStableHashCode();
        internal static readonly int Bronze = "AxeBronze".GetStableHashCode();

        static Host()
        {
            // This runs before the plug-in is created so that its load message lands in Log.
            Console.SetOut(Log);
            // A real device type lets the plug-in render its own icon; Rules.Icon switches to Null
            // to check that the native icon is kept.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            // AddComponent runs the plug-in's Awake at once, so the game is patched before any
            // test builds a database or scene.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // The game's ObjectDB, woken with the game's content.
        internal static ObjectDB Game()
        {
            // Each call builds a new, inactive ObjectDB; activating it lets the patched game
            // register the axe, so callers get a database that already holds it.
            ObjectDB db = Content.Database();
            db.gameObject.SetActive(true);
            return db;
        }

        internal static ZNetScene Scene()
        {
            // Activation builds the scene's prefab tables, and the plug-in adds its prefab to
            // them.
            ZNetScene scene = Content.Scene();
            scene.gameObject.SetActive(true);
            return scene;
        }

        /// <summary>
        /// Single throws when the axe is missing or registered twice, so every caller also checks
        /// that there is exactly one.
        /// </summary>
        internal static GameObject Item(ObjectDB db) { return db.m_items.Single(x => x.name == Plugin.PrefabName); }

        // Starts an attack with weapon, then plays the animation event Speed(1): whether it started
        // and the speed after each.
        internal static (bool, float, float) Swing(ItemDrop.ItemData weapon)
        {
            Humanoid human = GameContent.Player(weapon);
            ZSyncAnimation zanim = human.GetComponent<ZSyncAnimation>();
            // m_speed is read straight after Start to get the speed set when the swing began; the
            // second reading shows whether the Speed(1) animation event keeps it.
            bool started = new Attack().Start(human, zanim, weapon);
            float speed = zanim.m_speed;
            human.GetComponent<CharacterAnimEvent>().Speed(1);
            return (started, speed, zanim.m_speed);
        }

        internal static Transform Parent()
        {
            // Children of an inactive root are never active in the hierarchy, so items created
            // under it stay dormant.
            GameObject root = new GameObject("root");
            root.SetActive(false);
            return root.transform;
        }
    }

    // One test for each job of shared/JOBS.md.
    public class Jobs
    {
        [Fact]
        public void Load()
        {
            Plugin plugin = Host.Plugin;
            // The info line is written while the plug-in loads, which only the log captured from
            // the start can show.
            Assert.Contains("[Info   :One-Handed Early Axe] One-Handed Early Axe 0.1.1 loaded.", Host.Log.ToString());
            Assert.Equal(AxeAppearance.Bronze, plugin.Model.Value);
            Assert.Equal(1.25f, plugin.SwingSpeed.Value);
            // Setting 3 reads back as 2, so the swing speed is clamped to at most 2.
            plugin.SwingSpeed.Value = 3;
            Assert.Equal(2f, plugin.SwingSpeed.Value);
            // The default is restored because SwingSpeed and Swing expect 1.25.
            plugin.SwingSpeed.Value = 1.25f;
            // The count covers only patches under the plug-in's own id.
            Assert.Equal(9, new Harmony(Plugin.Id).GetPatchedMethods().Count());
        }

        [Fact]
        public void Item()
        {
            GameObject item = Host.Item(Host.Game());
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData early = Host.Content.AxeEarly.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData bronze = Host.Content.AxeBronze.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("One-handed Early Axe", data.m_shared.m_name);
            // The name and extra sentence are new, but the description is built from the early
            // axe's own text.
            Assert.Equal(early.m_description + "\nForged for a single hand. Leaves your other hand free for a shield.", data.m_shared.m_description);
            // Type, animation state and attach override come from the bronze axe, which supplies
            // the one-handed handling.
            Assert.Equal(bronze.m_itemType, data.m_shared.m_itemType);
            Assert.Equal(bronze.m_animationState, data.m_shared.m_animationState);
            Assert.Equal(bronze.m_attachOverride, data.m_shared.m_attachOverride);
            // Both the primary and the secondary attack must take their animation fields from
            // bronze.
            foreach ((Attack attack, Attack template) in new[] { (data.m_shared.m_attack, bronze.m_attack), (data.m_shared.m_secondaryAttack, bronze.m_secondaryAttack) })
            {
                Assert.Equal(template.m_attackAnimation, attack.m_attackAnimation);
                Assert.Equal(template.m_attackChainLevels, attack.m_attackChainLevels);
                Assert.Equal(template.m_attackRandomAnimations, attack.m_attackRandomAnimations);
                Assert.Equal(template.m_attackType, attack.m_attackType);
            }
            // The drop prefab points back to the item itself, so dropped copies spawn as the new
            // axe.
            Assert.Same(item, data.m_dropPrefab);
            Assert.Equal("OneHandedEarlyAxe_Prefabs", item.transform.parent.name);
            Assert.False(item.activeInHierarchy);
        }

        [Fact]
        public void Recipe()
        {
            ObjectDB db = Host.Game();
            Recipe source = Host.Content.AxeEarlyRecipe;
            // The recipe keeps the early axe's station, level and costs but points at the new
            // item.
            Recipe recipe = Assert.Single(db.m_recipes, x => x.name == "Recipe_OHEA_AxeEarly");
            Assert.Same(Host.Item(db).GetComponent<ItemDrop>(), recipe.m_item);
            Assert.Same(source.m_craftingStation, recipe.m_craftingStation);
            Assert.Equal(source.m_minStationLevel, recipe.m_minStationLevel);
            Assert.Equal(source.m_resources.Select(x => (x.m_resItem, x.m_amount)), recipe.m_resources.Select(x => (x.m_resItem, x.m_amount)));
            // Costs match by item and amount, yet no requirement entry is shared with the source
            // recipe.
            Assert.Empty(recipe.m_resources.Intersect(source.m_resources));
            Assert.Contains("Registered OHEA_AxeEarly with native recipe at piece_workbench, level 2", Host.Log.ToString());
        }

        [Fact]
        public void Look()
        {
            GameObject item = Host.Item(Host.Game());
            // The item has exactly one child, named attach, placed like the bronze axe's attach.
            Transform attach = Assert.Single(item.transform.Cast<Transform>());
            Transform native = Host.Content.AxeBronze.transform.Find("attach");
            Assert.Equal("attach", attach.name);
            Assert.Equal(native.localPosition, attach.localPosition);
            Assert.Equal(native.localRotation, attach.localRotation);
            // Only one mesh is left, the bronze-look early axe, sitting directly under attach.
            MeshFilter mesh = Assert.Single(item.GetComponentsInChildren<MeshFilter>(true));
            Assert.Equal("axe_early_bronze", mesh.sharedMesh.name);
            Assert.Same(attach, mesh.transform.parent);
            // The trail runs from z .36 to .55 at x .19, so it covers the blade of the shorter
            // model.
            Assert.Equal(new Vector3(.19f, 0, .36f), attach.Find("equiped/trail/base").localPosition);
            Assert.Equal(new Vector3(.19f, 0, .55f), attach.Find("equiped/trail/tip").localPosition);
            BoxCollider box = mesh.GetComponent<BoxCollider>();
            // The collider fits the mesh bounds exactly.
            Assert.Equal(mesh.sharedMesh.bounds.center, box.center);
            Assert.Equal(mesh.sharedMesh.bounds.size, box.size);
        }

        [Fact]
        public void Icon()
        {
            // With the default Bronze model the item has a single rendered sprite whose name and
            // texture name both say Bronze.
            Sprite icon = Assert.Single(Host.Item(Host.Game()).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
            Assert.Equal("OHEA_Bronze_Icon", icon.name);
            Assert.Equal("OHEA_Bronze_IconTexture", icon.texture.name);
        }

        [Fact]
        public void Copy()
        {
            ZNetScene scene = Host.Scene();
            GameObject item = Host.Item(Host.Game());
            ObjectDB other = Host.Content.Database();
            // The target database is empty and has no game content of its own.
            ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
            // Removing the prefab from the scene first shows that copying a database puts it back.
            scene.m_prefabs.Remove(item);
            db.CopyOtherDB(other);
            Assert.Contains(item, db.m_items);
            Assert.Contains(db.m_recipes, x => x.name == "Recipe_OHEA_AxeEarly");
            // Lookup by hash works after the copy, so the hash table is rebuilt with the axe in
            // it.
            Assert.Same(item, db.GetItemPrefab(Host.Hash));
            Assert.Contains(item, scene.m_prefabs);
        }

        [Fact]
        public void Network()
        {
            GameObject item = Host.Item(Host.Game());
            ZNetScene scene = Host.Scene();
            Assert.Contains(item, scene.m_prefabs);
            Assert.Same(item, scene.GetPrefab(Host.Hash));
            // After removal, waking another ObjectDB puts the prefab back in the scene.
            scene.m_prefabs.Remove(item);
            Host.Game();
            Assert.Contains(item, scene.m_prefabs);
        }

        [Fact]
        public void SwingSpeed()
        {
            // The custom axe swings at 1.25 and keeps that speed after the Speed(1) event.
            Assert.Equal((true, 1.25f, 1.25f), Host.Swing(Host.Item(Host.Game()).GetComponent<ItemDrop>().m_itemData));
        }

        [Fact]
        public void WhatOtherPeersSee()
        {
            Host.Game();
            ZDO zdo = new ZDO();
            // The true argument builds an owner, whose visual changes are written to the ZDO.
            VisEquipment owner = GameContent.Equipment(zdo, true);
            owner.SetRightItemVisual(Host.Hash);
            owner.SetRightBackItem(Host.Hash);
            // The vanilla slots carry the bronze hash, so a peer without the plug-in sees a bronze
            // axe.
            Assert.Equal(Host.Bronze, zdo.GetInt(ZDOVars.s_rightItem));
            Assert.Equal(Host.Bronze, zdo.GetInt(ZDOVars.s_rightBackItem));
            // The custom hash goes to separate keys, which a peer with the plug-in uses to show
            // the new axe again.
            Assert.Equal(Host.Hash, zdo.GetInt(VanillaVisuals.HandKey));
            Assert.Equal(Host.Hash, zdo.GetInt(VanillaVisuals.BackKey));
            VisEquipment observer = GameContent.Equipment(zdo, false);
            // The observer is given only the vanilla bronze hash yet ends up showing the custom
            // item.
            observer.SetRightHandEquipped(zdo.GetInt(ZDOVars.s_rightItem));
            observer.SetBackEquipped(0, zdo.GetInt(ZDOVars.s_rightBackItem));
            Assert.Equal(Host.Hash, observer.m_currentRightItemHash);
            Assert.Equal(Host.Hash, observer.m_currentRightBackItemHash);
        }
    }

    // The rules and error paths that the jobs rest on.
    public class Rules
    {
        /// <summary>
        /// Set by a Harmony prefix on Camera.Render to hold the last camera rendered.
        /// </summary>
        private static Camera rendered;

        /// <summary>
        /// Harmony passes the patched camera in through the __instance parameter.
        /// </summary>
        private static void Rendered(Camera __instance) { rendered = __instance; }

        [Fact]
        public void Register()
        {
            ObjectDB db = Host.Content.Database();
            // Without the bronze template, waking the database must not create the axe.
            db.m_items.Remove(Host.Content.AxeBronze);
            db.gameObject.SetActive(true);
            Assert.DoesNotContain(db.m_items, x => x.name == Plugin.PrefabName);
            db.m_items.Add(Host.Content.AxeBronze);
            // A second Register on the same database adds no second item or recipe.
            Host.Plugin.Register(db);
            Host.Plugin.Register(db);
            Assert.Single(db.m_items, x => x.name == Plugin.PrefabName);
            Assert.Single(db.m_recipes, x => x.name == "Recipe_OHEA_AxeEarly");

            GameContent content = new GameContent();
            ItemDrop.ItemData data = content.AxeEarly.GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared;
            // The remaining checks show that CreateItem leaves the early axe's shared data, drop
            // prefab, name, type and attacks exactly as they were.
            Plugin.CreateItem(content.AxeEarly, content.AxeBronze, Host.Parent());
            Assert.Same(shared, content.AxeEarly.GetComponent<ItemDrop>().m_itemData.m_shared);
            Assert.Same(content.AxeEarly, data.m_dropPrefab);
            Assert.Equal("Early axe", shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, shared.m_itemType);
            Assert.Equal(("swing_axe_2h", 2, 0), (shared.m_attack.m_attackAnimation, shared.m_attack.m_attackChainLevels, shared.m_attack.m_attackRandomAnimations));
            Assert.Equal(("axe_2h_secondary", Attack.AttackType.Vertical), (shared.m_secondaryAttack.m_attackAnimation, shared.m_secondaryAttack.m_attackType));
        }

        [Fact]
        public void Look()
        {
            GameContent content = new GameContent();
            // Iron must change both the mesh and the icon; the finally block restores Bronze,
            // which the other tests expect.
            Host.Plugin.Model.Value = AxeAppearance.Iron;
            try
            {
                GameObject item = Plugin.CreateItem(content.AxeEarly, content.AxeBronze, Host.Parent());
                Assert.Equal("axe_early_iron", Assert.Single(item.GetComponentsInChildren<MeshFilter>(true)).sharedMesh.name);
                Assert.Equal("OHEA_Iron_Icon", item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
            }
            finally { Host.Plugin.Model.Value = AxeAppearance.Bronze; }

            GameObject third = new GameObject("third");
            third.AddComponent<MeshFilter>();
            // A third mesh under the source's attach makes the model unusable.
            third.transform.SetParent(content.AxeEarly.transform.Find("attach"), false);
            Transform parent = Host.Parent();
            Assert.Throws<InvalidOperationException>(() => Plugin.CreateItem(content.AxeEarly, content.AxeBronze, parent));
            // Nothing is left under the parent after the throw, so a failed build leaves no
            // partial object.
            Assert.Empty(parent.Cast<Transform>());
        }

        [Fact]
        public void Latch()
        {
            GameObject item = Host.Item(Host.Game());
            Plugin plugin = Host.Plugin;
            // Both fields are private; prefabs holds built items and failed latches a failed
            // registration.
            FieldInfo failed = AccessTools.Field(typeof(Plugin), "failed"), prefabs = AccessTools.Field(typeof(Plugin), "prefabs");
            object built = prefabs.GetValue(plugin);
            // An empty dictionary forces the next database to build the axe again.
            prefabs.SetValue(plugin, new Dictionary<string, GameObject>());
            try
            {
                ObjectDB db = Host.Content.Database();
                // A foreign object already using the axe's name causes the name/hash collision.
                db.m_items.Add(new GameObject(Plugin.PrefabName));
                db.gameObject.SetActive(true);
                Assert.Contains("registration failed: System.InvalidOperationException: One-Handed Early Axe prefab name/hash collision.", Host.Log.ToString());
                // The built prefabs come back, yet later databases and scenes still get no axe
                // because the failure stays latched.
                prefabs.SetValue(plugin, built);
                Assert.DoesNotContain(item, Host.Game().m_items);
                ZNetScene scene = Host.Scene();
                Assert.DoesNotContain(item, scene.m_prefabs);
                Assert.Null(scene.GetPrefab(Host.Hash));
            }
            finally
            {
                // Clearing the latch and restoring the built prefabs lets later tests register as
                // usual.
                failed.SetValue(plugin, false);
                prefabs.SetValue(plugin, built);
            }
        }

        [Fact]
        public void Icon()
        {
            GameContent content = new GameContent();
            Sprite native = content.AxeEarly.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            // With no graphics device the icon is not rendered and the native sprite stays.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            try { Assert.Same(native, Assert.Single(Plugin.CreateItem(content.AxeEarly, content.AxeBronze, Host.Parent()).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons)); }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }

            // The render's stage, camera and materials are destroyed and its target released.
            Harmony harmony = new Harmony("tests.render");
            // The prefix records the render camera so its cleanup can be checked afterwards.
            harmony.Patch(AccessTools.Method(typeof(Camera), "Render"), new HarmonyMethod(typeof(Rules), nameof(Rendered)));
            try { Plugin.CreateItem(content.AxeEarly, content.AxeBronze, Host.Parent()); }
            finally { harmony.UnpatchAll(harmony.Id); }
            GameObject stage = rendered.transform.parent.gameObject;
            // Unity objects test as false once destroyed, so the stage, the camera and every
            // material are gone.
            Assert.False(stage);
            Assert.False(rendered);
            Assert.All(stage.GetComponentInChildren<MeshRenderer>(true).sharedMaterials, x => Assert.False(x));
            Assert.Null(RenderTexture.active);
            // GetTemporary with the same size and format returns the camera's own target, which
            // shows it went back to the pool.
            RenderTexture target = RenderTexture.GetTemporary(128, 128, 24, RenderTextureFormat.ARGB32);
            Assert.Same(rendered.targetTexture, target);
            RenderTexture.ReleaseTemporary(target);

            // A failed render keeps the native icon and logs the failure.
            foreach (MeshRenderer renderer in content.AxeEarly.GetComponentsInChildren<MeshRenderer>(true)) renderer.sharedMaterials[0].mainTexture = null;
            // After that failure the item keeps the native sprite, and the log carries the reason.
            Assert.Same(native, Assert.Single(Plugin.CreateItem(content.AxeEarly, content.AxeBronze, Host.Parent()).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons));
            Assert.Contains("Single-axe icon rendering failed; retaining native icon: System.InvalidOperationException: Native axe atlas is missing.", Host.Log.ToString());
        }

        [Fact]
        public void Network()
        {
            Host.Game();
            ZNetScene scene = Host.Content.Scene();
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // Another object under the axe's hash in the scene's private table triggers the
            // collision.
            named[Host.Hash] = new GameObject(Plugin.PrefabName);
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Host.Plugin.Network(scene));
            Assert.Equal("One-Handed Early Axe prefab hash collision.", e.Message);
        }

        [Fact]
        public void SwingSpeed()
        {
            ItemDrop.ItemData weapon = Host.Item(Host.Game()).GetComponent<ItemDrop>().m_itemData;
            Humanoid human = GameContent.Player(weapon);
            ZSyncAnimation zanim = human.GetComponent<ZSyncAnimation>();
            CharacterAnimEvent events = human.GetComponent<CharacterAnimEvent>();
            Attack attack = new Attack();
            attack.Start(human, zanim, weapon);
            // The speed is put back to 1 so that any later change would show.
            zanim.SetSpeed(1);
            // Starting again during an attack returns false and leaves the speed alone.
            Assert.False(attack.Start(human, zanim, weapon));
            Assert.Equal(1, zanim.m_speed);
            human.m_currentAttack = null;
            // With no current attack, the Speed event leaves the speed at 1.
            events.Speed(1);
            Assert.Equal(1, zanim.m_speed);

            // The native bronze axe keeps the default speed of 1 throughout.
            Assert.Equal((true, 1f, 1f), Host.Swing(Host.Content.AxeBronze.GetComponent<ItemDrop>().m_itemData));
        }

        [Fact]
        public void WhatOtherPeersSee()
        {
            int club = "Club".GetStableHashCode();
            Host.Game();
            ZDO zdo = new ZDO();
            // A non-owner writes nothing, so both the vanilla slot and HandKey stay 0.
            GameContent.Equipment(zdo, false).SetRightItemVisual(Host.Hash);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_rightItem));
            Assert.Equal(0, zdo.GetInt(VanillaVisuals.HandKey));

            VisEquipment owner = GameContent.Equipment(zdo, true), observer = GameContent.Equipment(zdo, false);
            owner.SetRightItemVisual(Host.Hash);
            // Switching to the club clears HandKey and stores the club's hash unchanged.
            owner.SetRightItemVisual(club);
            Assert.Equal(club, zdo.GetInt(ZDOVars.s_rightItem));
            Assert.Equal(0, zdo.GetInt(VanillaVisuals.HandKey));

            owner.SetRightItemVisual(Host.Bronze);
            // Native bronze stays bronze for the observer, since HandKey is empty.
            observer.SetRightHandEquipped(zdo.GetInt(ZDOVars.s_rightItem));
            Assert.Equal(Host.Bronze, observer.m_currentRightItemHash);

            owner.SetRightItemVisual(Host.Hash);
            // With an empty ObjectDB created, the observer still shows bronze even though HandKey
            // names the custom axe.
            new GameObject("_GameMain").AddComponent<ObjectDB>();
            observer.SetRightHandEquipped(zdo.GetInt(ZDOVars.s_rightItem));
            Assert.Equal(Host.Bronze, observer.m_currentRightItemHash);
        }
    }
}
