using System;
using System.Linq;
using OneHandedEarlyAxe;
using UnityEngine;

namespace OneHandedEarlyAxe.Example
{
    // Does the loader's and the game's part on the stand-ins in stubs/, and prints what comes back.
    internal static class Program
    {
        private static void Main()
        {
            // The loader: the config file is BepInEx/config/au.quarazo.onehandedearlyaxe.cfg here.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game client, with a graphics device.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            GameContent content = new GameContent();
            ObjectDB db = content.Database();
            db.gameObject.SetActive(true);
            ZNetScene scene = content.Scene();
            scene.gameObject.SetActive(true);
            // AddComponent on an active object runs this ObjectDB's Awake at once, so
            // ObjectDB.instance becomes copy, which Name later reads; its lists are still empty
            // then, and CopyOtherDB fills them and registers the hashes again.
            ObjectDB copy = new GameObject("_GameMain").AddComponent<ObjectDB>();
            copy.CopyOtherDB(db);

            foreach (ObjectDB database in new[] { db, copy })
            {
                Console.WriteLine("Items: " + string.Join(", ", database.m_items.Select(x => x.name)));
                Console.WriteLine("Recipes: " + string.Join(", ", database.m_recipes.Select(x => x.name)));
            }
            int hash = Plugin.PrefabName.GetStableHashCode();
            // If no registered item has this name, item is null and the reads below throw on it.
            GameObject item = copy.GetItemPrefab(hash);
            Console.WriteLine("GetItemPrefab finds " + Plugin.PrefabName + ": " + (item != null));
            Console.WriteLine("Scene's named prefabs hold it: " + (scene.GetPrefab(hash) != null));
            ItemDrop.ItemData weapon = item.GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            Console.WriteLine("Title: " + shared.m_name);
            Console.WriteLine("Description: " + shared.m_description.Replace("\n", " / "));
            Console.WriteLine("Type: " + shared.m_itemType + ", animation: " + shared.m_animationState + ", attack: " + shared.m_attack.m_attackAnimation);
            Console.WriteLine("Icons: " + string.Join(", ", shared.m_icons.Select(x => x.name)));
            Console.WriteLine("Meshes under attach: " + string.Join(", ", item.transform.Find("attach").GetComponentsInChildren<MeshFilter>(true).Select(x => x.sharedMesh.name)));
            // First throws when no recipe in the copy produces this item.
            Recipe recipe = copy.m_recipes.First(x => x.m_item == item.GetComponent<ItemDrop>());
            Console.WriteLine("Recipe: " + recipe.m_craftingStation.name + ", level " + recipe.m_minStationLevel + ", " +
                string.Join(", ", recipe.m_resources.Select(x => x.m_amount + " " + x.m_resItem.name)));

            Swing(weapon);
            Swing(content.AxeBronze.GetComponent<ItemDrop>().m_itemData);

            // Both players share one ZDO: only the owner's Set calls write into it, the observer
            // only reads the ints back, and a slot never written reads as 0.
            ZDO zdo = new ZDO();
            VisEquipment owner = GameContent.Equipment(zdo, true);
            owner.SetRightItemVisual(hash);
            owner.SetRightBackItem(hash);
            Console.WriteLine("Public slots: hand " + Name(zdo.GetInt(ZDOVars.s_rightItem)) + ", back " + Name(zdo.GetInt(ZDOVars.s_rightBackItem)));
            VisEquipment observer = GameContent.Equipment(zdo, false);
            observer.SetRightHandEquipped(zdo.GetInt(ZDOVars.s_rightItem));
            observer.SetBackEquipped(0, zdo.GetInt(ZDOVars.s_rightBackItem));
            Console.WriteLine("A modded peer shows: hand " + Name(observer.m_currentRightItemHash) + ", back " + Name(observer.m_currentRightBackItemHash));
        }

        /// <summary>
        /// Each call builds a new player with no current attack, so Start can begin; the second
        /// print shows the speed after the animation event has replaced the one Start set.
        /// </summary>
        private static void Swing(ItemDrop.ItemData weapon)
        {
            Humanoid human = GameContent.Player(weapon);
            ZSyncAnimation zanim = human.GetComponent<ZSyncAnimation>();
            bool started = weapon.m_shared.m_attack.Start(human, zanim, weapon);
            Console.WriteLine(weapon.m_dropPrefab.name + ": attack started " + started + ", speed " + zanim.m_speed);
            human.GetComponent<CharacterAnimEvent>().Speed(1);
            Console.WriteLine(weapon.m_dropPrefab.name + ": animation event Speed(1), speed " + zanim.m_speed);
        }

        /// <summary>
        /// Resolves through ObjectDB.instance, which is the copy by now; a hash with no item prints
        /// as its number.
        /// </summary>
        private static string Name(int hash)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(hash);
            return item ? item.name : hash.ToString();
        }
    }
}
