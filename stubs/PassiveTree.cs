// Stand-in for the PoV passive-tree plug-in that the telemetry plug-in depends on: player
// progress and stats, creature levels and rarity modifiers, evasion, glancing blows, armor
// penetration and the energy shield. Small rules computed from their inputs, not the plug-in's.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin(Guid, "PoV", "3.4.0")]
    public sealed class PovPlugin : BaseUnityPlugin
    {
        public const string Guid = "treextr.pathofvalheiman";
    }

    public enum Stat { FoodHealth, HealthMult, PotionCapacityLoss, TalverixLifeflask, Armor, Evasion }

    /// <summary>
    /// Each stat has an additive sum (Get) and a product of multipliers (MulOf).
    /// </summary>
    public sealed class Stats
    {
        private readonly Dictionary<Stat, float> sums = new Dictionary<Stat, float>();
        private readonly Dictionary<Stat, float> products = new Dictionary<Stat, float>();

        public bool Has(Stat stat) { return sums.ContainsKey(stat) || products.ContainsKey(stat); }
        public float Get(Stat stat) { return sums.TryGetValue(stat, out float value) ? value : 0f; }
        public float MulOf(Stat stat) { return products.TryGetValue(stat, out float value) ? value : 1f; }
        public void Add(Stat stat, float value) { sums[stat] = Get(stat) + value; }
        public void Multiply(Stat stat, float factor) { products[stat] = MulOf(stat) * factor; }
    }

    /// <summary>
    /// The local player's tree: level and the stats its nodes grant.
    /// </summary>
    public sealed class Progress
    {
        public static Progress Current;
        public int Level;
        public readonly Stats Stats = new Stats();
    }

    public static class CreatureLevels
    {
        private static readonly Heightmap.Biome[] Tiers =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// A player's combat level is its tree level. A creature's is 10 per biome tier where it
        /// stands (Meadows 1, Black Forest 10, ...), plus 5 per star and 5 for a boss.
        /// </summary>
        public static int Combat(Character character)
        {
            if (character.IsPlayer())
                return Progress.Current?.Level ?? 0;
            var biome = WorldGenerator.instance?.GetBiome(character.transform.position) ?? Heightmap.Biome.Meadows;
            int tier = Math.Max(0, Array.IndexOf(Tiers, biome));
            return Math.Max(1, tier * 10) + 5 * (character.GetLevel() - 1) + (character.IsBoss() ? 5 : 0);
        }
    }

    /// <summary>
    /// Rarity modifiers are kept on the creature's ZDO as flags under "pov_rarity".
    /// </summary>
    public static class RarityMods
    {
        [Flags]
        public enum Mod { None = 0, Fast = 1, Armored = 2, Vampiric = 4, Shielded = 8, Enraged = 16 }

        public static readonly int Key = "pov_rarity".GetStableHashCode();

        public static Mod On(Character character)
        {
            var zdo = character.GetComponent<ZNetView>()?.GetZDO();
            return zdo == null ? Mod.None : (Mod)zdo.GetInt(Key, 0);
        }

        public static IEnumerable<Mod> Each(Mod mods)
        {
            foreach (Mod mod in Enum.GetValues(typeof(Mod)))
                if (mod != Mod.None && (mods & mod) == mod)
                    yield return mod;
        }
    }

    public static class ParryWindow
    {
        /// <summary>
        /// Seconds after raising a block in which it counts as a parry; the tree keeps the
        /// game's own window.
        /// </summary>
        public static float Seconds(Humanoid humanoid) { return Humanoid.TimedBlockWindow; }
    }

    /// <summary>
    /// The local player evades a dodgeable hit with chance rating / (rating + 100).
    /// </summary>
    public static class Evasion
    {
        private static readonly System.Random Dice = new System.Random();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object> Evaded =
            new System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object>();

        public static float Rating(Player player, Stats stats) { return stats == null ? 0f : stats.Get(Stat.Evasion); }

        public static bool Roll(Character character, HitData hit)
        {
            if (character != Player.m_localPlayer)
                return false;
            float rating = Rating((Player)character, Progress.Current?.Stats);
            if (!(rating > 0f) || Dice.NextDouble() >= rating / (rating + 100f))
                return false;
            Evaded.AddOrUpdate(hit, null);
            return true;
        }

        public static bool WasEvaded(HitData hit) { return Evaded.TryGetValue(hit, out _); }
    }

    /// <summary>
    /// A hit on a player from a creature at least 10 combat levels below glances off for 30% less.
    /// </summary>
    public static class Glancing
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Roll(Character c, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (!c.IsPlayer() || !attacker || CreatureLevels.Combat(c) - CreatureLevels.Combat(attacker) < 10)
                return 0f;
            hit.m_damage.Modify(0.7f);
            return 0.3f;
        }
    }

    /// <summary>
    /// While a hit is applied, Pending holds the attacker's penetration: 1% of armor per combat
    /// level, at most half.
    /// </summary>
    public static class ArmorPen
    {
        public static float Pending;

        public static float Of(Character attacker)
        {
            return attacker ? Mathf.Clamp(CreatureLevels.Combat(attacker) * 0.01f, 0f, 0.5f) : 0f;
        }
    }

    public static class ArmorEffect
    {
        public static float Factor(Stats stats) { return stats == null ? 1f : (1f + stats.Get(Stat.Armor)) * stats.MulOf(Stat.Armor); }
    }

    /// <summary>
    /// The local player's shield takes damage before health until it is empty.
    /// </summary>
    public static class EnergyShield
    {
        public static float Current, Max;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Absorb(HitData hit)
        {
            float total = hit.GetTotalDamage();
            float absorbed = Math.Min(Current, total);
            if (!(absorbed > 0f))
                return;
            hit.m_damage.Modify((total - absorbed) / total);
            Current -= absorbed;
        }
    }
}
