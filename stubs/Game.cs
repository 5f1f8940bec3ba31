// Stand-in for the game's own types: not the game, only the members that the plug-in calls, plus
// the public fields a host fills and reads where the game keeps its own. Methods that the plug-in
// patches are never inlined, so a patch can't be skipped.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the string's UTF-16 units: the same value on every run and machine.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // FNV-1a gives other values than the game's own GetStableHashCode, so a hash taken
            // from the game does not match the one this stub makes for the same name.
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(int hash)
    {
        GameObject item;
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon }
        public enum AnimationState { OneHanded, TwoHandedAxe }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public ItemType m_attachOverride;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class CraftingStation : MonoBehaviour { }

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical }

    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;
    public AttackType m_attackType;
    private ItemDrop.ItemData m_weapon;
    private ZSyncAnimation m_zanim;

    // A character already in an attack can't start another.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        // Only the check for a running attack is kept here; the game's Start also weighs stamina
        // and the attack chain before it starts, so it can refuse where this stub returns true.
        if (character.InAttack()) return false;
        m_weapon = weapon;
        m_zanim = zanim;
        zanim.SetSpeed(1);
        character.m_currentAttack = this;
        return true;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public float m_speed = 1;

    public void SetSpeed(float speed) { m_speed = speed; }
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;

    public bool InAttack() { return m_currentAttack != null; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
}

// Called from the swing animation's events.
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) { m_character.GetComponent<ZSyncAnimation>().SetSpeed(speedScale); }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public void Set(int hash, int value) { m_ints[hash] = value; }

    public int GetInt(int hash, int defaultValue = 0)
    {
        int value;
        return m_ints.TryGetValue(hash, out value) ? value : defaultValue;
    }
}

public static class ZDOVars
{
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_owner; }
}

// The owner writes what it wears into its ZDO; every peer shows what it reads back.
public class VisEquipment : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_isPlayer;
    public int m_currentRightItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightItemVisual(int hash) { Write(ZDOVars.s_rightItem, hash); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightBackItem(int hash) { Write(ZDOVars.s_rightBackItem, hash); }

    /// <summary>
    /// Only the hash is recorded; the game's version also removes the old item model and attaches
    /// the new one to the hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightHandEquipped(int hash) { m_currentRightItemHash = hash; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBackEquipped(int leftItem, int rightItem)
    {
        // As with the right hand, only the hashes are recorded here, and no model is attached to
        // the back.
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
    }

    private void Write(int slot, int hash)
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(slot, hash);
    }
}
