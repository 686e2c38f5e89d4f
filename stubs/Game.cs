// Stand-in for the game's own assemblies: characters, hits, items, status effects, ZDOs and the
// world. Not the game: a small model that does the game's part for real. Character.Damage hands
// the hit to RPC_Damage, which checks dodge and evasion, asks BlockAttack, Glancing.Roll,
// ApplyArmor(GetBodyArmor()) and EnergyShield.Absorb, then ApplyDamage lowers health; a character
// at 0 health dies (OnDeath) on its next frame. Methods that the plug-in patches are NoInlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same across runs and machines (djb2 over the UTF-16 units).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows,
        ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows
    }
}

public static class Heightmap
{
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

/// <summary>
/// Biomes lie in rings around the world centre, one ring every 1000 units.
/// </summary>
public sealed class WorldGenerator
{
    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
        Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int ring = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1000.0);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }
}

/// <summary>
/// The day lasts 1800 seconds of network time.
/// </summary>
public sealed class EnvMan : MonoBehaviour
{
    public const double DayLength = 1800.0;
    public static EnvMan instance;
    public string m_forceEnv;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetDayFraction()
    {
        double seconds = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.realtimeSinceStartupAsDouble;
        return (float)(seconds % DayLength / DayLength);
    }

    /// <summary>
    /// A forced environment wins; otherwise the weather follows the local player's biome.
    /// </summary>
    public EnvSetup GetCurrentEnvironment()
    {
        if (m_forceEnv != null)
            return new EnvSetup { m_name = m_forceEnv };
        Player player = Player.m_localPlayer;
        var biome = player ? player.GetCurrentBiome() : Heightmap.Biome.Meadows;
        return new EnvSetup { m_name = biome == Heightmap.Biome.Swamp ? "SwampRain" :
            biome == Heightmap.Biome.Mountain ? "Snow" : biome == Heightmap.Biome.BlackForest ? "DeepForest Mist" : "Clear" };
    }
}

public sealed class EnvSetup
{
    public string m_name;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>
/// Networked values of one object, keyed by stable hash.
/// </summary>
public sealed class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDOID m_uid;
    public int m_prefab;

    public void Set(int key, object value) { values[key] = value; }
    public void Set(string key, object value) { values[key.GetStableHashCode()] = value; }
    public int GetPrefab() { return m_prefab; }
    public float GetFloat(int key, float defaultValue = 0f) { return values.TryGetValue(key, out object v) ? Convert.ToSingle(v) : defaultValue; }
    public int GetInt(int key, int defaultValue = 0) { return values.TryGetValue(key, out object v) ? Convert.ToInt32(v) : defaultValue; }
    public long GetLong(int key, long defaultValue = 0L) { return values.TryGetValue(key, out object v) ? Convert.ToInt64(v) : defaultValue; }
}

public static class ZDOVars
{
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long session;
    private uint next;

    public ZDOMan(long session) { this.session = session; }

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(session, ++next), m_prefab = prefab };
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }
    public void DestroyZDO(ZDO zdo) { objects.Remove(zdo.m_uid); }
}

/// <summary>
/// Gives its object a ZDO on Awake and makes it findable in ZNetScene until destroyed.
/// </summary>
public sealed class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    private void Awake()
    {
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        zdo = ZDOMan.instance.CreateNewZDO(prefab);
        ZNetScene.instance.Add(this, Utils.GetPrefabName(gameObject));
    }

    private void OnDestroy() { ZNetScene.instance?.Remove(zdo.m_uid); }

    public ZDO GetZDO() { return zdo; }
}

/// <summary>
/// Live objects by ZDOID, and one prefab object per prefab name seen.
/// </summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, GameObject> instances = new Dictionary<ZDOID, GameObject>();
    private readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    internal void Add(ZNetView view, string prefab)
    {
        instances[view.GetZDO().m_uid] = view.gameObject;
        if (!prefabs.ContainsKey(prefab.GetStableHashCode()))
            prefabs.Add(prefab.GetStableHashCode(), new GameObject(prefab));
    }

    internal void Remove(ZDOID id) { instances.Remove(id); }

    public GameObject FindInstance(ZDOID id) { return instances.TryGetValue(id, out GameObject found) ? found : null; }
    public GameObject GetPrefab(int hash) { return prefabs.TryGetValue(hash, out GameObject found) ? found : null; }
}

public sealed class DamageTypes
{
    public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
    public float m_fire, m_frost, m_lightning, m_poison, m_spirit;

    /// <summary>
    /// Scales every damage type by the same factor.
    /// </summary>
    public void Modify(float factor)
    {
        m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_chop *= factor; m_pickaxe *= factor;
        m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
    }
}

public sealed class HitData
{
    public enum HitType
    {
        Undefined = 0, EnemyHit = 1, PlayerHit = 2, Fall = 3, Burning = 5, Poisoned = 7,
        Turret = 16, Stalagtite = 18, Catapult = 19, CinderFire = 20, AshlandsOcean = 21
    }

    public DamageTypes m_damage = new DamageTypes();
    public HitType m_hitType = HitType.Undefined;
    public Skills.SkillType m_skill;
    public bool m_ranged;
    public bool m_dodgeable = true;
    public float m_backstabBonus = 1f;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>
    /// Chop and pickaxe damage only hurt trees and rocks, so they are left out.
    /// </summary>
    public float GetTotalDamage()
    {
        var d = m_damage;
        return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    public bool HaveAttacker() { return !m_attacker.IsNone(); }

    public Character GetAttacker()
    {
        GameObject found = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return found ? found.GetComponent<Character>() : null;
    }

    /// <summary>
    /// A block takes its power off the total, spread over the types in proportion.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockDamage(float damage)
    {
        float total = GetTotalDamage();
        if (total > 0f)
            m_damage.Modify(Math.Max(0f, total - damage) / total);
    }

    /// <summary>
    /// Armor takes its value off each physical and elemental type, but at most halves a type once
    /// armor reaches half of it (then the type deals v² / 4ac).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac)
    {
        if (ac <= 0f)
            return;
        var d = m_damage;
        d.m_blunt = Armored(d.m_blunt, ac); d.m_slash = Armored(d.m_slash, ac); d.m_pierce = Armored(d.m_pierce, ac);
        d.m_fire = Armored(d.m_fire, ac); d.m_frost = Armored(d.m_frost, ac); d.m_lightning = Armored(d.m_lightning, ac);
    }

    private static float Armored(float value, float ac)
    {
        return value <= 0f ? value : ac < value / 2f ? value - ac : value * value / (4f * ac);
    }
}

public class StatusEffect
{
    public string m_name;
}

public sealed class SE_Stats : StatusEffect
{
    public float m_healthUpFront, m_healthPerTick, m_healthOverTime;
    public float m_staminaUpFront, m_staminaOverTime, m_eitrUpFront, m_eitrOverTime;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
}

/// <summary>
/// Burning and poison of one character: each deals its damage in five ticks, one a second, as
/// attacker-less hits of type Burning or Poisoned.
/// </summary>
public sealed class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public const int Ticks = 5;
    private readonly Character character;
    private readonly Dictionary<int, (float perTick, int left, double next)> effects =
        new Dictionary<int, (float, int, double)>();

    public SEMan(Character character) { this.character = character; }

    public void AddDamageOverTime(int hash, float total)
    {
        if (total > 0f && (hash == s_statusEffectBurning || hash == s_statusEffectPoison))
            effects[hash] = (total / Ticks, Ticks, Time.realtimeSinceStartupAsDouble + 1.0);
    }

    public void RemoveAllStatusEffects() { effects.Clear(); }

    public void Update()
    {
        foreach (int hash in new List<int>(effects.Keys))
        {
            var effect = effects[hash];
            for (; effect.left > 0 && Time.realtimeSinceStartupAsDouble >= effect.next && !character.IsDead(); effect.next += 1.0)
            {
                effect.left--;
                var hit = new HitData { m_dodgeable = false };
                if (hash == s_statusEffectBurning)
                {
                    hit.m_hitType = HitData.HitType.Burning;
                    hit.m_damage.m_fire = effect.perTick;
                }
                else
                {
                    hit.m_hitType = HitData.HitType.Poisoned;
                    hit.m_damage.m_poison = effect.perTick;
                }
                character.Damage(hit);
            }
            if (effect.left > 0 && !character.IsDead())
                effects[hash] = effect;
            else
                effects.Remove(hash);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1;
        public bool m_equipped;

        public enum ItemType
        {
            OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Consumable
        }

        public sealed class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_armor, m_blockPower, m_timedBlockBonus = 1f;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) { if (!items.Contains(item)) items.Add(item); }
    public void RemoveItem(ItemDrop.ItemData item) { items.Remove(item); }
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return items.FindAll(item => item.m_equipped); }
}

/// <summary>
/// A creature's awareness; it turns alerted once it takes damage.
/// </summary>
public sealed class BaseAI : MonoBehaviour
{
    private bool alerted;

    public bool IsAlerted() { return alerted; }
    public void SetAlerted(bool value) { alerted = value; }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Leaves the world: the network stops and the game object goes away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (ZNet.instance)
            ZNet.instance.StopAll();
        Destroy(gameObject);
    }
}
