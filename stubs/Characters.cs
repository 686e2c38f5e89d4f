// Stand-in for the game's characters: Character, Humanoid (items and blocking) and Player (foods,
// potions, dodge, armor). Part of the game stand-in described in Game.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected float m_health = 100f, m_maxHealth = 100f;
    protected bool m_dead;
    public int m_level = 1;
    public bool m_boss, m_tamed;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    private double staggerUntil;
    private readonly HashSet<ZDOID> attackers = new HashSet<ZDOID>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    /// <summary>
    /// Burns and poisons tick, and a character left at 0 health dies.
    /// </summary>
    protected virtual void Update()
    {
        m_seman.Update();
        if (!m_dead && m_health <= 0f)
            OnDeath();
    }

    public bool IsBoss() { return m_boss; }
    public int GetLevel() { return m_level; }
    public bool IsPlayer() { return this is Player; }
    public bool IsTamed() { return m_tamed; }
    public bool IsDead() { return m_dead; }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth; }
    public float GetHealthPercentage() { return m_maxHealth > 0f ? m_health / m_maxHealth : 0f; }
    public bool IsStaggering() { return Time.realtimeSinceStartupAsDouble < staggerUntil; }
    public bool IsOwner() { return m_nview; }
    public ZDOID GetZDOID() { return m_nview ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public virtual bool IsDodgeInvincible() { return false; }

    public void SetMaxHealth(float health) { m_maxHealth = m_health = health; }
    public void SetHealth(float health) { m_health = Math.Min(health, m_maxHealth); }

    /// <summary>
    /// Entry point for a hit from anyone; the owner (always this machine here) runs RPC_Damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview)
            RPC_Damage(ZNet.instance ? ZNet.instance.GetUID() : 0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || !IsOwner())
            return;
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && (IsDodgeInvincible() || PassiveTree.Evasion.Roll(this, hit)))
            return;
        float burn = hit.m_damage.m_fire, poison = hit.m_damage.m_poison;
        if (this is Humanoid humanoid)
        {
            humanoid.RefreshBlockTimer();
            humanoid.BlockAttack(hit, attacker);
        }
        // An unaware creature takes the backstab bonus, and any hit makes it aware.
        BaseAI ai = GetBaseAI();
        if (ai && !ai.IsAlerted())
        {
            if (hit.m_backstabBonus > 1f)
                hit.m_damage.Modify(hit.m_backstabBonus);
            ai.SetAlerted(true);
        }
        PassiveTree.Glancing.Roll(this, hit);
        if (this is Player player)
        {
            PassiveTree.ArmorPen.Pending = PassiveTree.ArmorPen.Of(attacker);
            hit.ApplyArmor(player.GetBodyArmor() * (1f - PassiveTree.ArmorPen.Pending));
            PassiveTree.ArmorPen.Pending = 0f;
            if (player == Player.m_localPlayer)
                PassiveTree.EnergyShield.Absorb(hit);
        }
        // One hit taking at least a third of maximum health staggers for a second.
        if (hit.GetTotalDamage() >= m_maxHealth / 3f)
            staggerUntil = Time.realtimeSinceStartupAsDouble + 1.0;
        if (hit.HaveAttacker() && attackers.Add(hit.m_attacker))
            m_nview.GetZDO().Set(ZDOVars.s_attackers, attackers.Count);
        ApplyDamage(hit, true, true);
        m_seman.AddDamageOverTime(hit.m_statusEffectHash,
            hit.m_statusEffectHash == SEMan.s_statusEffectBurning ? burn : poison);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead())
            return;
        m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects();
    }
}

public class Humanoid : Character
{
    private float m_blockTimer = -1f;
    private bool m_currentAttackIsSecondary;
    private double? blockStart;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    protected readonly Inventory m_inventory = new Inventory();

    /// <summary>
    /// The vanilla window for a timed block, in seconds since the block was raised.
    /// </summary>
    public const float TimedBlockWindow = 0.25f;

    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public Inventory GetInventory() { return m_inventory; }

    /// <summary>
    /// The right hand's item, or a bow in the left; null when unarmed.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem ?? (m_leftItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_leftItem : null);
    }

    /// <summary>
    /// Raises the block as if it had been held for the given seconds; 0 is a fresh (timed) block.
    /// </summary>
    public void StartBlocking(double heldSeconds) { blockStart = Time.realtimeSinceStartupAsDouble - heldSeconds; }
    public void StopBlocking() { blockStart = null; }
    public void StartAttack(bool secondaryAttack) { m_currentAttackIsSecondary = secondaryAttack; }

    internal void RefreshBlockTimer()
    {
        m_blockTimer = blockStart == null ? -1f : (float)(Time.realtimeSinceStartupAsDouble - blockStart.Value);
    }

    /// <summary>
    /// A raised block with a shield (or else the weapon) takes its block power off the hit; a
    /// timed block multiplies the power by the item's timed-block bonus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = m_leftItem ?? GetCurrentWeapon();
        if (blockStart == null || blocker == null)
            return false;
        bool timed = m_blockTimer != -1f && m_blockTimer < TimedBlockWindow;
        hit.BlockDamage(blocker.m_shared.m_blockPower * (timed ? blocker.m_shared.m_timedBlockBonus : 1f));
        return true;
    }

    /// <summary>
    /// Puts the item in its slot, first taking off what was there (both hands for a two-handed
    /// weapon).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsDead())
            return false;
        m_inventory.AddItem(item);
        if (item.m_equipped)
            return true;
        var type = item.m_shared.m_itemType;
        switch (type)
        {
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            UnequipItem(m_rightItem, triggerEquipEffects);
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                UnequipItem(m_leftItem, triggerEquipEffects);
            m_rightItem = item;
            break;
        case ItemDrop.ItemData.ItemType.Bow:
        case ItemDrop.ItemData.ItemType.Shield:
            if (m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                UnequipItem(m_rightItem, triggerEquipEffects);
            UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
            break;
        case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
        case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
        case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
        case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
        case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
        default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }
}

public class Player : Humanoid
{
    public const float BaseHealth = 25f, BaseStamina = 50f, MaxFoods = 3;
    public static Player m_localPlayer;
    private static readonly List<Player> Players = new List<Player>();
    private readonly List<Food> m_foods = new List<Food>();
    private long m_playerID;
    private float m_stamina = BaseStamina;
    private double dodgeStart = double.NegativeInfinity;
    public Heightmap.Biome m_currentBiome;

    public sealed class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health, m_stamina, m_eitr;
    }

    protected override void Awake()
    {
        base.Awake();
        Players.Add(this);
        SetMaxHealth(BaseHealth);
    }

    private void OnDestroy()
    {
        Players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public void SetPlayerID(long id)
    {
        m_playerID = id;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
    }

    public long GetPlayerID() { return m_playerID; }

    /// <summary>
    /// Called once the player stands in the world, at first spawn and after each respawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_currentBiome = WorldGenerator.instance?.GetBiome(transform.position) ?? Heightmap.Biome.None;
    }

    /// <summary>
    /// Back at full base health with no food, as after a death.
    /// </summary>
    public void Respawn()
    {
        m_dead = false;
        m_foods.Clear();
        SetMaxHealth(BaseHealth);
        m_stamina = BaseStamina;
        OnSpawned();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        base.OnDeath();
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int count = 0;
        foreach (var player in Players)
        {
            float dx = player.transform.position.x - point.x, dz = player.transform.position.z - point.z;
            if (dx * dx + dz * dz < range * range)
                count++;
        }
        return count;
    }

    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
    public List<Food> GetFoods() { return m_foods; }
    public float GetBaseFoodHP() { return BaseHealth; }
    public float GetMaxStamina() { return BaseStamina + Sum(food => food.m_stamina); }
    public float GetMaxEitr() { return Sum(food => food.m_eitr); }
    public float GetStaminaPercentage() { return m_stamina / GetMaxStamina(); }

    private float Sum(Func<Food, float> part)
    {
        float total = 0f;
        foreach (var food in m_foods)
            total += part(food);
        return total;
    }

    /// <summary>
    /// A dodge costs 15 stamina and lasts 0.7 s, the first 0.5 s of which no dodgeable hit lands.
    /// </summary>
    public bool Dodge()
    {
        if (IsDead() || m_stamina < 15f)
            return false;
        m_stamina -= 15f;
        dodgeStart = Time.realtimeSinceStartupAsDouble;
        return true;
    }

    public bool InDodge() { return Time.realtimeSinceStartupAsDouble - dodgeStart < 0.7; }
    public override bool IsDodgeInvincible() { return Time.realtimeSinceStartupAsDouble - dodgeStart < 0.5; }

    /// <summary>
    /// Armor of all equipped items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in m_inventory.GetEquippedItems())
            armor += item.m_shared.m_armor;
        return armor;
    }

    /// <summary>
    /// Food fills a free food slot (three at most, one of each kind) and raises the maxima; a
    /// potion applies its up-front health and stamina. Either is used up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || IsDead())
            return false;
        var shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            if (m_foods.Count >= MaxFoods || m_foods.Exists(food => food.m_item.m_shared.m_name == shared.m_name))
                return false;
            m_foods.Add(new Food { m_item = item, m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
            float max = BaseHealth + Sum(food => food.m_health);
            m_health += max - m_maxHealth;
            m_maxHealth = max;
        }
        else if (shared.m_consumeStatusEffect is SE_Stats stats)
        {
            SetHealth(m_health + stats.m_healthUpFront);
            m_stamina = Math.Min(GetMaxStamina(), m_stamina + stats.m_staminaUpFront);
        }
        else
            return false;
        inventory?.RemoveItem(item);
        return true;
    }
}
