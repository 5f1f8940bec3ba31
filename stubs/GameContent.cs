// Stand-in for the game's content: the prefabs and the recipe that the plug-in reads, with plain
// invented values, and the players that use them. The start and the tests build on it.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using AnimationState = ItemDrop.ItemData.AnimationState;

public sealed class GameContent
{
    public readonly GameObject AxeEarly, AxeBronze, Wood, Flint;
    public readonly GameObject[] Items;
    public readonly Recipe AxeEarlyRecipe;

    public GameContent()
    {
        Wood = Item("Wood", "Wood");
        Flint = Item("Flint", "Flint");

        AxeEarly = Item("AxeEarly", "Early axe");
        ItemDrop.ItemData.SharedData early = AxeEarly.GetComponent<ItemDrop>().m_itemData.m_shared;
        early.m_description = "A heavy axe of flint and wood.";
        early.m_itemType = ItemType.TwoHandedWeapon;
        early.m_animationState = AnimationState.TwoHandedAxe;
        early.m_attack = new Attack { m_attackAnimation = "swing_axe_2h", m_attackChainLevels = 2 };
        early.m_secondaryAttack = new Attack { m_attackAnimation = "axe_2h_secondary", m_attackType = Attack.AttackType.Vertical };
        early.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100) };
        early.m_icons[0].name = "AxeEarly_Icon";
        Transform attach = Child(AxeEarly.transform, "attach");
        Part(attach, "iron", "UpgraderGlow");
        Part(attach, "bronze", "UpgraderGlow (1)");
        Child(AxeEarly.transform, "attach_skin");
        Child(AxeEarly.transform, "attach_back");

        AxeBronze = Item("AxeBronze", "Bronze axe");
        ItemDrop.ItemData.SharedData bronze = AxeBronze.GetComponent<ItemDrop>().m_itemData.m_shared;
        bronze.m_itemType = ItemType.OneHandedWeapon;
        bronze.m_animationState = AnimationState.OneHanded;
        bronze.m_attachOverride = ItemType.OneHandedWeapon;
        bronze.m_attack = new Attack { m_attackAnimation = "swing_axe", m_attackChainLevels = 3, m_attackRandomAnimations = 2 };
        bronze.m_secondaryAttack = new Attack { m_attackAnimation = "axe_secondary", m_attackType = Attack.AttackType.Vertical };
        Transform hand = Child(AxeBronze.transform, "attach");
        hand.localPosition = new Vector3(.01f, .03f, -.05f);
        hand.localRotation = Quaternion.Euler(0, 90, 10);
        Transform trail = Child(Child(hand, "equiped"), "trail");
        Child(trail, "base").localPosition = new Vector3(0, 0, .3f);
        Child(trail, "tip").localPosition = new Vector3(0, 0, .7f);

        Items = new[] { Wood, Flint, AxeEarly, AxeBronze };
        AxeEarlyRecipe = new Recipe
        {
            name = "Recipe_AxeEarly",
            m_item = AxeEarly.GetComponent<ItemDrop>(),
            m_craftingStation = new GameObject("piece_workbench").AddComponent<CraftingStation>(),
            m_minStationLevel = 2,
            m_resources = new[]
            {
                new Piece.Requirement { m_resItem = Wood.GetComponent<ItemDrop>(), m_amount = 4 },
                new Piece.Requirement { m_resItem = Flint.GetComponent<ItemDrop>(), m_amount = 6 }
            }
        };
    }

    // An inactive ObjectDB holding this content: activating it runs its Awake.
    public ObjectDB Database()
    {
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(Items);
        db.m_recipes.Add(AxeEarlyRecipe);
        return db;
    }

    // A player holding weapon in its right hand, with the animation parts that a swing drives.
    public static Humanoid Player(ItemDrop.ItemData weapon)
    {
        GameObject player = new GameObject("Player");
        Humanoid human = player.AddComponent<Humanoid>();
        human.m_rightItem = weapon;
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<CharacterAnimEvent>().m_character = human;
        return human;
    }

    // A player's equipment on zdo; only the owner writes into it.
    public static VisEquipment Equipment(ZDO zdo, bool owner)
    {
        GameObject player = new GameObject("Player");
        ZNetView view = player.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        view.m_owner = owner;
        VisEquipment equipment = player.AddComponent<VisEquipment>();
        equipment.m_nview = view;
        equipment.m_isPlayer = true;
        return equipment;
    }

    // An inactive ZNetScene with this content's items as its prefabs: activating it runs its Awake.
    public ZNetScene Scene()
    {
        GameObject network = new GameObject("_NetScene");
        network.SetActive(false);
        ZNetScene scene = network.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Items);
        return scene;
    }

    private static GameObject Item(string name, string title)
    {
        GameObject item = new GameObject(name);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = title;
        drop.m_itemData.m_dropPrefab = item;
        return item;
    }

    // A mesh part 0.70629 long on z, with a textured material and its glow child.
    private static void Part(Transform attach, string name, string glow)
    {
        GameObject part = Child(attach, name).gameObject;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "axe_early_" + name, bounds = new Bounds(new Vector3(0, .01f, .3f), new Vector3(.12f, .03f, .70629f)) };
        Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "axe_early_" + name + "_d" };
        part.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader { name = "Standard" }) { mainTexture = texture } };
        Child(part.transform, glow);
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }
}
