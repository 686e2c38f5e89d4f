/*
 * Records combat telemetry as JSON lines for the local player and stores it in per-day files on
 * the server. Harmony hooks on damage, block, armor, shield, death, potion, equip and network
 * methods fill per-hit captures, per-enemy engagement tallies and a rolling fight summary. Update
 * polls engagements, closes idle fights and takes periodic snapshots. Each record goes through
 * Begin and Finish into one JsonLines buffer, which Flush drains on a timer or size threshold: a
 * host appends it to a file itself, and a client sends it in a Batch RPC once a Hello/Ready
 * handshake confirms the server collects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PoVBalanceLog
{
    /// <summary>
    /// Holds all recording state in one instance. The static instance field is how the static
    /// Harmony patch classes reach it, and it is null before Awake and after OnDestroy. BepInEx
    /// loads it only alongside the PoV plugin and Jotunn, and Jotunn is told not to enforce that
    /// peers run it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(PovGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "calvetro.povbalancelog";
        public const string Name = "PoVBalanceLog";
        /// <summary>
        /// Written into every record as the mod field, next to the PoV plugin version read in
        /// Awake.
        /// </summary>
        public const string Version = "1.2.1";

        /// <summary>
        /// GUID of the PoV plugin. It serves as a hard dependency, as the source of the pov version
        /// field, and as the anchor for HarmonyBefore and HarmonyAfter ordering on the shared
        /// hooks.
        /// </summary>
        private const string PovGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Optional plugins found at runtime through the chainloader; when one is absent, the mind
        /// or season values stay null.
        /// </summary>
        private const string TacticsGuid = "calvetro.talverixtactics";
        private const string SeasonsGuid = "shudnal.Seasons";
        /// <summary>
        /// Output names for the tac block of an engage record. TacticKeys is built from this array,
        /// so index i of both refers to the same counter.
        /// </summary>
        private static readonly string[] TacticNames =
        {
            "attack", "lunge", "feint", "rock", "cry", "cry_allies",
            "dodge", "guard", "parry", "guard_broken", "ambush"
        };
        /// <summary>
        /// Each key is the stable hash of the prefixed tactic name, the form used for ZDO keys;
        /// ReadTactics reads one int counter per key.
        /// </summary>
        private static readonly int[] TacticKeys = Array.ConvertAll(
            TacticNames,
            name => ("talverix_tactics_n_" + name).GetStableHashCode());
        /// <summary>
        /// Indexed by the act code stored on the attacker's ZDO. Code 0 maps to null (no act), and
        /// LinkIncoming ignores codes outside 1..3, so a code of 2 reports as lunge.
        /// </summary>
        private static readonly string[] ActNames =
            { null, "rock", "lunge", "feint" };
        private static readonly int ActKey = "talverix_tactics_act".GetStableHashCode();
        /// <summary>
        /// Expiry of the current act, compared against ZNet time in ticks; an act whose expiry has
        /// passed is not reported.
        /// </summary>
        private static readonly int ActUntilKey =
            "talverix_tactics_act_until".GetStableHashCode();
        /// <summary>
        /// Toughness values stored on enemy ZDOs; ReadToughness reads the other three only when
        /// this multiplier is positive.
        /// </summary>
        private static readonly int ToughFactor =
            "talverix_toughness_multiplier".GetStableHashCode();
        private static readonly int ToughLevel =
            "talverix_toughness_reference_level".GetStableHashCode();
        private static readonly int ToughGuard =
            "talverix_toughness_guard".GetStableHashCode();
        private static readonly int ToughDamage =
            "talverix_toughness_damage".GetStableHashCode();
        /// <summary>
        /// Order must match the values array built in RecordOutgoing and the Target.Damage slots,
        /// since both are filled and written by index.
        /// </summary>
        private static readonly string[] DamageNames =
        {
            "blunt", "slash", "pierce", "chop", "pickaxe",
            "fire", "frost", "lightning", "poison", "spirit"
        };
        /// <summary>
        /// Paired by index with the float array that ReadMind returns; WriteEngage stops at the
        /// shorter of the two.
        /// </summary>
        private static readonly string[] MindNames =
        {
            "aggression", "courage", "cleverness", "retaliation", "cohesion"
        };
        /// <summary>
        /// Reads Humanoid's private secondary-attack flag so AttackKind can tell melee2 from melee.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryAttack =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Spelled in the same order as the Outcome enum, because (int)outcome indexes this array
        /// and the Fight.Counts and Target.In tallies.
        /// </summary>
        private static readonly string[] Outcomes =
            { "evaded", "blocked", "parried", "glancing", "hit" };
        /// <summary>
        /// Hashes of the burning and poison status effects. They are used to remember who applied
        /// an effect and to attribute later attacker-less Burning or Poisoned ticks.
        /// </summary>
        private static readonly int BurningHash = SEMan.s_statusEffectBurning;
        private static readonly int PoisonHash = SEMan.s_statusEffectPoison;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// UTF-8 without a byte-order mark, used both for hashing labels and for the bytes appended
        /// to log files.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// All timing constants are in seconds of Time.realtimeSinceStartupAsDouble. A fight ends
        /// after FightGap seconds without a hit in or out, and NoteDeath reports only incoming hits
        /// from this window.
        /// </summary>
        private const double FightGap = 10.0;
        /// <summary>
        /// Minimum spacing between PollTargets passes that are not forced.
        /// </summary>
        private const double TargetInterval = 0.5;
        /// <summary>
        /// An engagement with no hit either way for this long is written as disengaged.
        /// </summary>
        private const double EngageIdle = 15.0;
        /// <summary>
        /// A dodge or a restoring potion is credited only to engagements that were active within
        /// this many seconds.
        /// </summary>
        private const double ActionCredit = 5.0;
        /// <summary>
        /// Radius on the horizontal plane for counting players near an enemy when its engagement
        /// opens.
        /// </summary>
        private const float NearbyPlayers = 30f;
        /// <summary>
        /// A remembered burning or poison source is used for attribution only this long after it
        /// applied the effect.
        /// </summary>
        private const double AilmentMemory = 30.0;
        /// <summary>
        /// Open engagements keyed by enemy ZDOID. An entry lives from its first hit either way
        /// until PollTargets, NoteDeath or StopSession writes its engage record.
        /// </summary>
        private readonly Dictionary<ZDOID, Target> targets = new Dictionary<ZDOID, Target>();
        /// <summary>
        /// Scratch lists that PollTargets fills while enumerating targets, because the dictionary
        /// cannot change during enumeration. Its finally block empties them.
        /// </summary>
        private readonly List<ZDOID> endedTargets = new List<ZDOID>();
        private readonly List<ZDOID> lostTargets = new List<ZDOID>();
        private readonly List<ZDOID> idleTargets = new List<ZDOID>();
        /// <summary>
        /// Incoming hits in arrival order, oldest first. TrimRecent drops those older than
        /// FightGap, and NoteDeath reads and then clears the queue.
        /// </summary>
        private readonly Queue<RecentHit> recent = new Queue<RecentHit>();
        /// <summary>
        /// Last attacker that applied each ailment, keyed by status-effect hash, together with the
        /// realtime it happened; a later application overwrites the entry.
        /// </summary>
        private readonly Dictionary<int, (Actor source, double time)> ailmentSources =
            new Dictionary<int, (Actor, double)>();
        /// <summary>
        /// Site names already logged by Warn, so each failing site logs only once per plugin
        /// lifetime.
        /// </summary>
        private readonly HashSet<string> warnings = new HashSet<string>();
        /// <summary>
        /// The fight in progress, or null. TouchFight creates it and CloseFight ends it.
        /// </summary>
        private Fight fight;
        private double nextTargetPoll;
        /// <summary>
        /// Dodge state from the previous frame, so a dodge is credited only once, on its rising
        /// edge.
        /// </summary>
        private bool wasDodging;

        /// <summary>
        /// Declared in the priority CompleteHit applies, so a hit that was both dodged and blocked
        /// reports as evaded.
        /// </summary>
        private enum Outcome
        {
            Evaded,
            Blocked,
            Parried,
            Glancing,
            Hit
        }

        /// <summary>
        /// Client view of the server receiver. It is Pending until the Ready reply or the Hello
        /// deadline, and Missing after the deadline passes with no reply. It becomes Enabled or
        /// Disabled according to the server's Collect setting.
        /// </summary>
        private enum Remote
        {
            Pending,
            Missing,
            Disabled,
            Enabled
        }

        /// <summary>
        /// One incoming hit kept for the death report; Attacker holds the Actor value that
        /// described the attacker at the time.
        /// </summary>
        private struct RecentHit
        {
            public double Time;
            public Actor Attacker;
            public Outcome Outcome;
            public string HitType;
            public bool Dot;
            public float Total, HpLoss;
            public float? Absorbed;
            /// <summary>
            /// Damage the hit did to health and shield together; a null Absorbed counts as zero.
            /// </summary>
            public float Taken { get { return HpLoss + (Absorbed ?? 0f); } }
        }

        /// <summary>
        /// Start and Last are realtime seconds used for gaps and duration, while StartStamp and
        /// LastStamp are wall-clock seconds for the record. HpMin and HpMax track the player's
        /// lowest health and highest maximum during the fight.
        /// </summary>
        private sealed class Fight
        {
            public double Start, StartStamp, Last, LastStamp;
            public float Taken, Absorbed, Dealt, HpMin, HpMax;
            public int Potions, HitsIn;
            public string Biome;
            public readonly int[] Counts = new int[Outcomes.Length];
            public readonly Dictionary<ZDOID, FightEnemy> Enemies = new Dictionary<ZDOID, FightEnemy>();
        }

        /// <summary>
        /// A struct, so changing Killed on a copy read from Enemies has effect only after the copy
        /// is written back, as PollTargets does.
        /// </summary>
        private struct FightEnemy
        {
            public Actor Actor;
            public bool Killed;
        }

        /// <summary>
        /// Builds the value snapshot of a character that is stored with hits, engagements and
        /// kills. A missing character yields an Actor with only IsPlayer set: null (unknown) when
        /// an attacker was reported, false otherwise.
        /// </summary>
        private Actor Describe(Character character, bool hasAttacker = true)
        {
            if (!character)
                return new Actor { IsPlayer = hasAttacker ? null : new bool?(false) };
            Actor actor = new Actor
            {
                Prefab = Utils.GetPrefabName(character.gameObject),
                Boss = character.IsBoss(),
                Stars = character.GetLevel() - 1,
                Biome = GetBiome(character.transform.position),
                IsPlayer = character.IsPlayer()
            };
            // A failed read, or a level of zero or below, leaves Level null, which is written as
            // plev null.
            actor.Level = ReadPoV("creature combat level", character, CombatLevel);
            if ((actor.Level ?? 0) <= 0)
                actor.Level = null;
            // A failure here leaves Mods null, which writes as null, while a creature without
            // modifiers gets an empty array.
            try { actor.Mods = ModifierNames(character); }
            catch (Exception error) { Warn("creature modifiers", error); }
            return actor;
        }

        private static int CombatLevel(Character character)
        {
            return PassiveTree.CreatureLevels.Combat(character);
        }

        private static string[] ModifierNames(Character character)
        {
            var mods = PassiveTree.RarityMods.On(character);
            if (mods == PassiveTree.RarityMods.Mod.None)
                return Array.Empty<string>();
            var names = new List<string>();
            foreach (var mod in PassiveTree.RarityMods.Each(mods))
                names.Add(mod.ToString());
            return names.ToArray();
        }

        /// <summary>
        /// Asks the world generator for the biome at a position. A result of None, or a missing
        /// generator, returns null so the field writes as null.
        /// </summary>
        private static string GetBiome(Vector3 pos)
        {
            var biome = WorldGenerator.instance?.GetBiome(pos) ?? Heightmap.Biome.None;
            return biome != Heightmap.Biome.None ? biome.ToString() : null;
        }

        /// <summary>
        /// Prefers the biome the player is registered in and falls back to the world generator at
        /// the player's position.
        /// </summary>
        private static string GetBiome(Player player)
        {
            var biome = player.GetCurrentBiome();
            return biome != Heightmap.Biome.None ? biome.ToString() : GetBiome(player.transform.position);
        }

        /// <summary>
        /// Extends the current fight or starts a new one, and every hit in or out calls it first.
        /// now is realtime, stamp is wall-clock seconds, and hp and max are the player's current
        /// and maximum health.
        /// </summary>
        private void TouchFight(Player player, double now, double stamp,
                                float hp, float max)
        {
            // A fight idle for FightGap or longer is closed at its last activity rather than now.
            // The forced poll first ends dead enemies, so they appear as killed in that fight
            // record.
            if (fight != null && now - fight.Last >= FightGap)
            {
                PollTargets(now, true);
                CloseFight(fight.Last, fight.LastStamp, false);
            }
            if (fight == null)
            {
                fight = new Fight
                {
                    Start = now,
                    StartStamp = stamp,
                    Biome = GetBiome(player),
                    HpMin = hp,
                    HpMax = max
                };
            }
            // Incoming hits pass the realtime taken when the hit started, which can be earlier
            // than an outgoing hit noted since then, so Last only moves forward.
            if (now >= fight.Last)
            {
                fight.Last = now;
                fight.LastStamp = stamp;
            }
            fight.HpMin = Math.Min(fight.HpMin, hp);
            fight.HpMax = Math.Max(fight.HpMax, max);
        }

        /// <summary>
        /// Adds an enemy to the fight list once. Players, unknown attackers (IsPlayer null) and
        /// hits without an id are skipped, and the first description seen is kept.
        /// </summary>
        private void AddFightEnemy(ZDOID id, Actor actor)
        {
            if (id.IsNone() || actor.IsPlayer != false || fight.Enemies.ContainsKey(id))
                return;
            fight.Enemies.Add(id, new FightEnemy { Actor = actor });
        }

        /// <summary>
        /// recent is in arrival order, so trimming stops at the first hit still inside the window.
        /// </summary>
        private void TrimRecent(double now)
        {
            while (recent.Count > 0 && now - recent.Peek().Time > FightGap)
                recent.Dequeue();
        }

        /// <summary>
        /// Folds a finished incoming hit into the recent list and the fight totals. It needs a live
        /// local player and runs after the hit record is written.
        /// </summary>
        private void NoteIncoming(HitCapture hit, Outcome outcome)
        {
            Player player = Player.m_localPlayer;
            if (!player)
                return;
            double now = Time.realtimeSinceStartupAsDouble;
            TrimRecent(now);
            recent.Enqueue(new RecentHit
            {
                Time = now,
                Attacker = hit.Attacker,
                Outcome = outcome,
                HitType = hit.HitType,
                Dot = hit.Dot,
                Total = hit.Total,
                HpLoss = hit.HpLoss,
                Absorbed = hit.ShieldAbsorbed
            });
            // Falls back to the live health values when the capture has none.
            TouchFight(player, hit.Time, hit.Stamp,
                hit.HpAfter ?? player.GetHealth(), hit.HpMax ?? player.GetMaxHealth());
            if (hit.HpBefore != null)
                fight.HpMin = Math.Min(fight.HpMin, hit.HpBefore.Value);
            // Taken counts health only; shield absorption is summed separately.
            fight.Taken += hit.HpLoss;
            fight.Absorbed += hit.ShieldAbsorbed ?? 0f;
            fight.Counts[(int)outcome]++;
            fight.HitsIn++;
            AddFightEnemy(hit.AttackerId, hit.Attacker);
        }

        /// <summary>
        /// Writes the shared actor fields into whatever object is currently open; the callers open
        /// and close that object.
        /// </summary>
        private void WriteActor(Actor actor)
        {
            json.S("prefab", actor.Prefab);
            json.B("boss", actor.Boss);
            json.I("stars", actor.Stars);
            json.I("plev", actor.Level);
            json.S("biome", actor.Biome);
            json.Strings("mods", actor.Mods);
        }

        /// <summary>
        /// Writes the fight record and flushes at once. end is realtime used for the duration,
        /// stamp is the wall-clock end, and died marks a fight ended by the player's death.
        /// </summary>
        private void CloseFight(double end, double stamp, bool died)
        {
            Fight f = fight;
            if (f == null)
                return;
            // The field is cleared before writing, so a write that throws still ends the fight.
            fight = null;
            Begin("fight", stamp);
            json.N("start", f.StartStamp);
            json.N("end", stamp);
            // Example: a fight that started at realtime 100.0, whose last hit came at 112.5, is
            // closed by the idle check with dur 12.5.
            json.N("dur", end - f.Start);
            json.N("taken", f.Taken);
            json.N("absorbed", f.Absorbed);
            json.N("dealt", f.Dealt);
            json.Object("hits_in");
            json.I("total", f.HitsIn);
            // One count per outcome, keyed by the Outcomes names.
            for (int i = 0; i < Outcomes.Length; i++)
                json.I(Outcomes[i], f.Counts[i]);
            json.EndObject();
            json.Array("enemies");
            foreach (var enemy in f.Enemies.Values)
            {
                json.Object();
                json.S("prefab", enemy.Actor.Prefab);
                json.I("stars", enemy.Actor.Stars);
                json.B("boss", enemy.Actor.Boss);
                json.S("biome", enemy.Actor.Biome);
                json.B("killed", enemy.Killed);
                json.EndObject();
            }
            json.EndArray();
            json.N("hp_min", f.HpMin);
            json.N("hp_max", f.HpMax);
            json.I("potions", f.Potions);
            json.B("died", died);
            json.S("biome", f.Biome);
            Finish();
            Flush();
        }

        /// <summary>
        /// Writes the death record from hits in the last FightGap seconds, then closes every
        /// engagement and the fight. It is called from a prefix on the local player's OnDeath, so
        /// it sees the state before the death is processed.
        /// </summary>
        private void NoteDeath(Player player)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            double stamp = Stamp();
            TrimRecent(now);
            float max = player.GetMaxHealth();
            float? shieldCap = ReadPoV("shield max", ShieldMax);
            float? armor = ReadPoV(
                "body armor", player, EffectiveArmor);
            string biome = GetBiome(player);
            // worst is the hit with the largest health-plus-shield damage among those with a known
            // attacker prefab, and a tie goes to the later hit. last is the final hit, whatever
            // its attacker. With Taken values 30, 45 and 45, the third hit is worst.
            RecentHit? worst = null;
            RecentHit? last = null;
            foreach (var hit in recent)
            {
                last = hit;
                if (hit.Attacker.Prefab != null && (worst == null || hit.Taken >= worst.Value.Taken))
                    worst = hit;
            }
            // With no attributable hit, the cause object is still written, with every field null.
            Actor cause = worst?.Attacker ?? new Actor();
            Begin("death", stamp);
            json.Object("cause");
            json.S("prefab", cause.Prefab);
            json.I("stars", cause.Stars);
            json.B("boss", cause.Boss);
            json.Strings("mods", cause.Mods);
            json.N("taken", worst?.Taken);
            json.S("ht", worst?.HitType);
            json.EndObject();
            json.Object("blow");
            json.S("prefab", last?.Attacker.Prefab);
            json.S("ht", last?.HitType);
            json.N("taken", last?.Taken);
            json.EndObject();
            json.Array("last");
            foreach (var hit in recent)
            {
                json.Object();
                // Seconds before death, clamped at zero.
                json.N("dt", Math.Max(0, now - hit.Time));
                json.S("prefab", hit.Attacker.Prefab);
                json.I("stars", hit.Attacker.Stars);
                json.S("ht", hit.HitType);
                json.B("dot", hit.Dot);
                json.S("out", Outcomes[(int)hit.Outcome]);
                json.N("raw_total", hit.Total);
                json.N("hp_loss", hit.HpLoss);
                json.N("shield_absorbed", hit.Absorbed);
                json.EndObject();
            }
            json.EndArray();
            json.N("hp_max", max);
            json.N("shield_max", shieldCap);
            json.N("armor", armor);
            json.S("biome", biome);
            Finish();
            // Recent hits belong to this life only. The forced poll marks enemies that died in the
            // same moment as killed before the remaining engagements close as player_died.
            recent.Clear();
            PollTargets(now, true);
            EndAll("player_died", now);
            if (fight != null)
            {
                // A fight still active within FightGap ends with the death at the current time. An
                // older fight is closed as it stood, without the died flag.
                if (now - fight.Last < FightGap)
                {
                    fight.HpMin = Math.Min(fight.HpMin, player.GetHealth());
                    CloseFight(now, stamp, true);
                }
                else
                    CloseFight(fight.Last, fight.LastStamp, false);
            }
            Flush();
        }

        /// <summary>
        /// Per-act tallies of direct hits taken while the attacker was in that act.
        /// </summary>
        private sealed class ActStat { public int Hits; public float Taken; }

        /// <summary>
        /// All state of one engagement with one enemy, from the first hit either way to its engage
        /// record. LastFrac, StamMin and HpMin are fractions in 0..1. T75, T50 and T25 are seconds
        /// from the start to the first poll that saw health at or below that fraction, and stay
        /// null if it was never reached.
        /// </summary>
        private sealed class Target
        {
            public Character Character;
            public Actor Actor;
            public string Eid;
            public double Start, LastActive;
            public float MaxHealth, Dealt, DotDealt, MaxHit, Regen;
            public bool Others;
            public bool Staggering;
            public int Hits, Sneak, Staggers, FoeBlocks;
            public double? T75, T50, T25;
            public readonly float[] Damage = new float[DamageNames.Length];
            public readonly Dictionary<string, int> Weapons = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Kinds = new Dictionary<string, int>();
            /// <summary>
            /// DistMin starts at MaxValue so the first measured hit sets it. The dist block is
            /// written only when DistCount is above zero.
            /// </summary>
            public float DistMin = float.MaxValue, DistMax, DistSum;
            public int DistCount;
            public float LastFrac = 1f;
            public readonly int[] In = new int[Outcomes.Length];
            public float Taken, Absorbed, MaxTaken;
            public readonly Dictionary<string, ActStat> Acts = new Dictionary<string, ActStat>();
            /// <summary>
            /// Tactic counters on the enemy's ZDO at open and at the latest poll. Both stay null
            /// when the enemy had no ZDO at open, and tac then writes as null.
            /// </summary>
            public int[] TacStart, TacLast;
            public int Dodges, Potions, Food;
            public float StamMin = 1f, HpMin = 1f;
            /// <summary>
            /// Foes is the largest number of open engagements seen while this one was open,
            /// counting itself.
            /// </summary>
            public int Hour, Players, Foes;
            public string Phase, Season, Env;
            /// <summary>
            /// Set only once a positive toughness multiplier has been read.
            /// </summary>
            public float? Tough, Guard, Strength;
            public int? ToughRef;
            public float[] Mind;
        }

        /// <summary>
        /// Returns the open engagement for id, or opens one with a fresh eid and a snapshot of the
        /// context: food count, nearby players, season, environment, time of day, toughness,
        /// tactics and mind. Both incoming and outgoing hits open engagements through here.
        /// </summary>
        private Target OpenTarget(ZDOID id, Character character, Player player, double now)
        {
            if (targets.TryGetValue(id, out Target existing))
                return existing;
            ZDO zdo = character.GetComponent<ZNetView>()?.GetZDO();
            var target = new Target
            {
                Character = character,
                Actor = Describe(character),
                Eid = sessionTag + "-" + (++engageSeq).ToString(Invariant),
                Start = now,
                LastActive = now,
                MaxHealth = character.GetMaxHealth(),
                LastFrac = character.GetHealthPercentage(),
                Food = player.GetFoods().Count,
                Players = Player.GetPlayersInRangeXZ(character.transform.position, NearbyPlayers),
                Season = CurrentSeason(),
                Env = EnvMan.instance?.GetCurrentEnvironment()?.m_name,
                Mind = ReadMind(character)
            };
            var env = EnvMan.instance;
            if (env)
            {
                // Example: a day fraction of 0.5 gives hour 12, and the % 24 wraps a fraction of
                // 1.0 to hour 0.
                float fraction = env.GetDayFraction();
                target.Hour = (int)(fraction * 24f) % 24;
                // Phase bands on the day fraction: below 0.215 or from 0.785 up is night, 0.215 to
                // 0.285 is dawn, 0.715 to 0.785 is dusk, and the rest is day. A fraction of 0.25
                // gives dawn.
                target.Phase = fraction < 0.215f || fraction >= 0.785f ? "night" :
                    fraction < 0.285f ? "dawn" : fraction >= 0.715f ? "dusk" : "day";
            }
            if (zdo != null)
            {
                ReadToughness(target, zdo);
                target.TacStart = ReadTactics(zdo);
                // TacLast starts as a copy, so an engagement that is never polled reports no
                // tactic deltas.
                target.TacLast = (int[])target.TacStart.Clone();
            }
            targets.Add(id, target);
            // Raises Foes on every open engagement to the new count. With A open, opening B sets
            // both to 2; after A ends, opening C sets C to 2 and B stays at 2.
            int foes = targets.Count;
            foreach (var other in targets.Values)
                other.Foes = Math.Max(other.Foes, foes);
            return target;
        }

        /// <summary>
        /// Copies toughness from the ZDO when the multiplier is positive. Zero, negative or NaN
        /// returns without touching earlier values, so once set the fields keep the last positive
        /// reading.
        /// </summary>
        private static void ReadToughness(Target target, ZDO zdo)
        {
            float factor = zdo.GetFloat(ToughFactor, 0f);
            if (!(factor > 0f))
                return;
            target.Tough = factor;
            target.ToughRef = zdo.GetInt(ToughLevel, 0);
            target.Guard = zdo.GetFloat(ToughGuard, 0f);
            target.Strength = zdo.GetFloat(ToughDamage, 1f);
        }

        /// <summary>
        /// Reads the current value of every tactic counter, using 0 when a key is absent.
        /// </summary>
        private static int[] ReadTactics(ZDO zdo)
        {
            int[] counts = new int[TacticKeys.Length];
            for (int i = 0; i < counts.Length; i++)
                counts[i] = zdo.GetInt(TacticKeys[i], 0);
            return counts;
        }

        /// <summary>
        /// Handles a hit the local player deals. Zero damage, dead targets and targets without a
        /// ZDOID are ignored. The rest extend the fight and add to its dealt total, but players and
        /// tamed creatures open no engagement.
        /// </summary>
        private void NoteOutgoing(Player player, Character character, HitData hit)
        {
            float damage = hit.GetTotalDamage();
            if (!(damage > 0f) || character.IsDead())
                return;
            ZDOID id = character.GetZDOID();
            if (id.IsNone())
                return;
            double now = Time.realtimeSinceStartupAsDouble;
            TouchFight(player, now, Stamp(), player.GetHealth(), player.GetMaxHealth());
            fight.Dealt += damage;
            if (character.IsPlayer() || character.IsTamed())
                return;
            Target target = OpenTarget(id, character, player, now);
            target.Dealt += damage;
            RecordOutgoing(target, player, character, hit, damage, now);
            AddFightEnemy(id, target.Actor);
        }

        /// <summary>
        /// Adds an outgoing hit to an engagement. Hit types other than PlayerHit count only as
        /// damage over time. Player hits add to the hit count, per-type damage, weapon and
        /// attack-kind counts, sneak count and distance range.
        /// </summary>
        private void RecordOutgoing(Target target, Player player, Character character,
                                    HitData hit, float damage, double now)
        {
            target.LastActive = now;
            if (hit.m_hitType != HitData.HitType.PlayerHit)
            {
                target.DotDealt += damage;
                return;
            }
            target.Hits++;
            target.MaxHit = Math.Max(target.MaxHit, damage);
            var t = hit.m_damage;
            float[] values =
            {
                t.m_blunt, t.m_slash, t.m_pierce, t.m_chop, t.m_pickaxe,
                t.m_fire, t.m_frost, t.m_lightning, t.m_poison, t.m_spirit
            };
            for (int i = 0; i < values.Length; i++)
                target.Damage[i] += values[i];
            var item = player.GetCurrentWeapon();
            // The weapon key is the drop prefab name when the item has one, else its shared name,
            // else none when nothing is wielded.
            string weapon = item?.m_dropPrefab ? item.m_dropPrefab.name : item?.m_shared.m_name ?? "none";
            Bump(target.Weapons, weapon);
            Bump(target.Kinds, AttackKind(player, hit));
            // A backstab bonus above 1 against an enemy whose AI is not alerted counts as a sneak
            // hit.
            if (hit.m_backstabBonus > 1f && character.GetBaseAI() is BaseAI ai && !ai.IsAlerted())
                target.Sneak++;
            // Distance is measured between the two transforms at the moment of the hit. It feeds
            // min, max and the average, which is written as DistSum / DistCount.
            float distance = Vector3.Distance(player.transform.position, character.transform.position);
            target.DistMin = Math.Min(target.DistMin, distance);
            target.DistMax = Math.Max(target.DistMax, distance);
            target.DistSum += distance;
            target.DistCount++;
        }

        /// <summary>
        /// Classifies by the hit's skill first. Other skills fall back to thrown for ranged hits,
        /// then to melee2 when the player's current attack is the secondary one.
        /// </summary>
        private static string AttackKind(Player player, HitData hit)
        {
            switch (hit.m_skill)
            {
            case Skills.SkillType.Bows:
                return "bow";
            case Skills.SkillType.Crossbows:
                return "crossbow";
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
                return "spell";
            case Skills.SkillType.Unarmed:
                return "fist";
            default:
                return hit.m_ranged ? "thrown" :
                    SecondaryAttack(player) ? "melee2" : "melee";
            }
        }

        /// <summary>
        /// Adds one to a count, treating an absent key as zero.
        /// </summary>
        private static void Bump(Dictionary<string, int> counts, string key)
        {
            counts.TryGetValue(key, out int value);
            counts[key] = value + 1;
        }

        /// <summary>
        /// Ties an incoming hit to its attacker's engagement and returns the engagement id and the
        /// attacker's current act for the hit record. Only attackers known to be non-players with
        /// an id qualify. An attacker not yet tracked must be loaded in the scene, alive and
        /// untamed to open an engagement. Otherwise the result is (null, null).
        /// </summary>
        private (string eid, string act) LinkIncoming(HitCapture hit, Outcome outcome)
        {
            Player player = Player.m_localPlayer;
            if (!player || hit.AttackerId.IsNone() || hit.Attacker.IsPlayer != false)
                return (null, null);
            double now = Time.realtimeSinceStartupAsDouble;
            if (!targets.TryGetValue(hit.AttackerId, out Target target))
            {
                GameObject instance = ZNetScene.instance?.FindInstance(hit.AttackerId);
                Character character = instance ? instance.GetComponent<Character>() : null;
                if (!character || character.IsDead() || character.IsTamed())
                    return (null, null);
                target = OpenTarget(hit.AttackerId, character, player, now);
            }
            target.LastActive = now;
            string act = null;
            ZDO zdo = ZDOMan.instance?.GetZDO(hit.AttackerId);
            // An act counts only when its code is 1..3 and its expiry tick is later than the
            // current network time.
            if (zdo != null && ZNet.instance)
            {
                int code = zdo.GetInt(ActKey, 0);
                if (code > 0 && code < ActNames.Length &&
                    zdo.GetLong(ActUntilKey, 0) > ZNet.instance.GetTime().Ticks)
                    act = ActNames[code];
            }
            // Damage-over-time ticks add only to health taken. Direct hits also count the outcome,
            // shield absorption, the largest single hit and per-act totals.
            if (hit.Dot)
                target.Taken += hit.HpLoss;
            else
            {
                target.In[(int)outcome]++;
                target.Taken += hit.HpLoss;
                target.Absorbed += hit.ShieldAbsorbed ?? 0f;
                // Example: 12 health lost plus 8 absorbed makes a 20-point hit.
                target.MaxTaken = Math.Max(target.MaxTaken, hit.HpLoss + (hit.ShieldAbsorbed ?? 0f));
                if (act != null)
                {
                    if (!target.Acts.TryGetValue(act, out ActStat stat))
                        target.Acts[act] = stat = new ActStat();
                    stat.Hits++;
                    stat.Taken += hit.HpLoss + (hit.ShieldAbsorbed ?? 0f);
                }
            }
            return (target.Eid, act);
        }

        /// <summary>
        /// Credits a dodge to every recently active engagement on the frame the player enters a
        /// dodge; holding the dodge across frames counts once.
        /// </summary>
        private void TrackPlayerActions(Player player, double now)
        {
            bool dodging = player && player.InDodge();
            if (dodging && !wasDodging)
                CreditOpen(now, target => target.Dodges++);
            wasDodging = dodging;
        }

        /// <summary>
        /// Applies credit to engagements whose last hit either way is less than ActionCredit
        /// seconds old.
        /// </summary>
        private void CreditOpen(double now, Action<Target> credit)
        {
            foreach (var target in targets.Values)
                if (now - target.LastActive < ActionCredit)
                    credit(target);
        }

        /// <summary>
        /// Refreshes one engagement from the live enemy, its ZDO and the player. The health part is
        /// skipped once the enemy is dead or gone.
        /// </summary>
        private void PollEngagement(Target target, Player player, ZDO zdo)
        {
            Character character = target.Character;
            if (character && !character.IsDead())
            {
                // MaxHealth only grows, so a maximum raised mid-fight is kept.
                target.MaxHealth = Math.Max(target.MaxHealth, character.GetMaxHealth());
                float fraction = character.GetHealthPercentage();
                double elapsed = Time.realtimeSinceStartupAsDouble - target.Start;
                // Regen sums every rise in health fraction greater than 0.001 between polls. A
                // rise from 0.40 to 0.55 adds 0.15, which is written as regen 15.
                if (fraction > target.LastFrac + 0.001f)
                    target.Regen += fraction - target.LastFrac;
                target.LastFrac = fraction;
                // Example: health 1.0 at open and 0.6 on a poll 3.2 s later sets T75 to 3.2; 0.4
                // at 5.0 s then sets T50 to 5.0.
                if (fraction <= 0.75f && target.T75 == null) target.T75 = elapsed;
                if (fraction <= 0.5f && target.T50 == null) target.T50 = elapsed;
                if (fraction <= 0.25f && target.T25 == null) target.T25 = elapsed;
                // Counts transitions into stagger, so one long stagger spanning several polls
                // counts once.
                bool staggering = character.IsStaggering();
                if (staggering && !target.Staggering) target.Staggers++;
                target.Staggering = staggering;
            }
            if (zdo != null)
                ReadToughness(target, zdo);
            // Only engagements that had a ZDO at open refresh tactics, which keeps TacStart and
            // TacLast both set or both null.
            if (zdo != null && target.TacLast != null)
                target.TacLast = ReadTactics(zdo);
            // Player stamina and health minima count only while the engagement has had a hit in
            // the last five seconds.
            if (player && Time.realtimeSinceStartupAsDouble - target.LastActive < 5.0)
            {
                target.StamMin = Math.Min(target.StamMin, player.GetStaminaPercentage());
                target.HpMin = Math.Min(target.HpMin, player.GetHealthPercentage());
            }
        }

        /// <summary>
        /// Polls all engagements at most once every TargetInterval unless forced. It then ends
        /// those that are over and writes their engage records, plus kill records where they apply.
        /// </summary>
        private void PollTargets(double now, bool force = false)
        {
            if (targets.Count == 0 || (!force && now < nextTargetPoll))
                return;
            nextTargetPoll = now + TargetInterval;
            Player player = Player.m_localPlayer;
            try
            {
            foreach (var entry in targets)
            {
                Target target = entry.Value;
                ZDO zdo = ZDOMan.instance?.GetZDO(entry.Key);
                // Others turns true once the enemy's ZDO lists more than one attacker, and then
                // stays true.
                if (!target.Others)
                    target.Others = (zdo?.GetInt(ZDOVars.s_attackers, 0) ?? 0) > 1;
                PollEngagement(target, player, zdo);
                // Ending rules: a dead enemy is killed, and a destroyed enemy whose ZDO is also
                // gone counts as killed. A destroyed enemy whose ZDO still exists is gone. A live
                // enemy idle for EngageIdle is disengaged.
                if (target.Character && target.Character.IsDead())
                    endedTargets.Add(entry.Key);
                else if (!target.Character)
                    (zdo == null ? endedTargets : lostTargets).Add(entry.Key);
                else if (now - target.LastActive >= EngageIdle)
                    idleTargets.Add(entry.Key);
            }
            foreach (ZDOID id in lostTargets)
            {
                WriteEngage(targets[id], "gone", now);
                targets.Remove(id);
            }
            foreach (ZDOID id in idleTargets)
            {
                // Disengaged engagements end at their last activity, so dur excludes the idle
                // wait.
                WriteEngage(targets[id], "disengaged", targets[id].LastActive);
                targets.Remove(id);
            }
            foreach (ZDOID id in endedTargets)
            {
                Target target = targets[id];
                targets.Remove(id);
                // The fight enemy entry is a struct copy, hence the write back.
                if (fight != null && fight.Enemies.TryGetValue(id, out FightEnemy enemy))
                {
                    enemy.Killed = true;
                    fight.Enemies[id] = enemy;
                }
                WriteEngage(target, "killed", now);
                // A kill record is written only when the player dealt damage to that enemy.
                if (target.Dealt > 0f)
                {
                    Begin("kill", Stamp());
                    WriteActor(target.Actor);
                    json.N("hp_max", target.MaxHealth);
                    json.N("ttk", now - target.Start);
                    json.N("dealt", target.Dealt);
                    // share is the player's damage over the enemy's maximum health: 150 dealt to a
                    // 100-health enemy gives 1.5.
                    json.N("share", target.MaxHealth > 0 ? (double)target.Dealt / target.MaxHealth : (double?)null);
                    json.B("others", target.Others);
                    json.S("eid", target.Eid);
                    json.I("hits", target.Hits);
                    json.S("weapon", Top(target.Weapons));
                    json.S("kind", Top(target.Kinds));
                    Finish();
                }
            }
            }
            finally
            {
                // The scratch lists are emptied even when a write throws, so the next pass starts
                // clean.
                endedTargets.Clear();
                lostTargets.Clear();
                idleTargets.Clear();
            }
        }

        /// <summary>
        /// Returns the key with the highest count. Ties keep the first key enumerated, and an empty
        /// dictionary returns null.
        /// </summary>
        private static string Top(Dictionary<string, int> counts)
        {
            string value = null;
            int count = 0;
            foreach (var entry in counts)
                if (entry.Value > count)
                {
                    count = entry.Value;
                    value = entry.Key;
                }
            return value;
        }

        /// <summary>
        /// Writes one engage record with the outcome killed, gone, disengaged, player_died or left;
        /// now is realtime used for the duration.
        /// </summary>
        private void WriteEngage(Target t, string outcome, double now)
        {
            Begin("engage", Stamp());
            json.S("eid", t.Eid);
            json.S("out", outcome);
            WriteActor(t.Actor);
            json.N("dur", now - t.Start);
            json.N("hp_max", t.MaxHealth);
            // Killed engagements report 0 health left; others report the last polled fraction as a
            // percentage.
            json.I("hp_left", outcome == "killed" ? 0 : Pct(t.LastFrac));
            json.N("t75", t.T75);
            json.N("t50", t.T50);
            json.N("t25", t.T25);
            json.I("regen", Pct(t.Regen));
            json.I("staggers", t.Staggers);
            json.B("others", t.Others);
            if (t.Tough != null)
            {
                json.Object("tough");
                json.N("mult", t.Tough);
                json.I("ref", t.ToughRef);
                // Guard is stored as a fraction and written as a percentage; a null value writes
                // null.
                json.I("defence", t.Guard == null ? (int?)null : Pct(t.Guard.Value));
                json.N("damage", t.Strength);
                json.EndObject();
            }
            if (t.Mind != null)
            {
                json.Object("mind");
                for (int i = 0; i < MindNames.Length && i < t.Mind.Length; i++)
                    json.I(MindNames[i], Pct(t.Mind[i]));
                json.EndObject();
            }
            json.Object("ctx");
            json.I("hour", t.Hour);
            json.S("phase", t.Phase);
            json.S("season", t.Season);
            json.S("env", t.Env);
            json.I("players", t.Players);
            json.I("foes", t.Foes);
            json.EndObject();
            json.Object("dealt");
            json.N("total", t.Dealt);
            json.N("dot", t.DotDealt);
            json.I("hits", t.Hits);
            json.I("sneak", t.Sneak);
            json.N("max_hit", t.MaxHit);
            json.I("foe_blocks", t.FoeBlocks);
            json.Object("types");
            // Only damage types that were actually dealt are written.
            for (int i = 0; i < DamageNames.Length; i++)
                if (t.Damage[i] > 0f)
                    json.N(DamageNames[i], t.Damage[i]);
            json.EndObject();
            WriteCounts("weapons", t.Weapons);
            WriteCounts("kinds", t.Kinds);
            if (t.DistCount > 0)
            {
                json.Object("dist");
                json.N("min", t.DistMin);
                json.N("avg", t.DistSum / t.DistCount);
                json.N("max", t.DistMax);
                json.EndObject();
            }
            json.EndObject();
            json.Object("taken");
            json.N("hp", t.Taken);
            json.N("absorbed", t.Absorbed);
            json.N("max_hit", t.MaxTaken);
            json.Object("hits");
            for (int i = 0; i < Outcomes.Length; i++)
                json.I(Outcomes[i], t.In[i]);
            json.EndObject();
            if (t.Acts.Count > 0)
            {
                json.Object("acts");
                foreach (var entry in t.Acts)
                {
                    json.Object(entry.Key);
                    json.I("hits", entry.Value.Hits);
                    json.N("taken", entry.Value.Taken);
                    json.EndObject();
                }
                json.EndObject();
            }
            json.EndObject();
            // tac holds the positive increase of each counter since open; a counter going from 4
            // to 6 writes 2.
            if (t.TacStart != null)
            {
                json.Object("tac");
                for (int i = 0; i < TacticNames.Length; i++)
                {
                    int delta = t.TacLast[i] - t.TacStart[i];
                    if (delta > 0)
                        json.I(TacticNames[i], delta);
                }
                json.EndObject();
            }
            else
                json.Null("tac");
            json.Object("me");
            json.I("dodges", t.Dodges);
            json.I("potions", t.Potions);
            json.I("food", t.Food);
            json.I("stam_min", Pct(t.StamMin));
            json.I("hp_min", Pct(t.HpMin));
            json.EndObject();
            Finish();
        }

        private void WriteCounts(string key, Dictionary<string, int> counts)
        {
            json.Object(key);
            foreach (var entry in counts)
                json.I(entry.Key, entry.Value);
            json.EndObject();
        }

        /// <summary>
        /// Converts a fraction to a rounded percentage: 0.456 gives 46.
        /// </summary>
        private static int Pct(float value) { return Mathf.RoundToInt(value * 100f); }

        /// <summary>
        /// Writes every open engagement with the same outcome, then clears them all.
        /// </summary>
        private void EndAll(string outcome, double now)
        {
            if (targets.Count == 0)
                return;
            foreach (var target in targets.Values)
                WriteEngage(target, outcome, now);
            targets.Clear();
        }

        /// <summary>
        /// Binds once to a static Mind(Character) method on a type looked up by name in the tactics
        /// plugin's assembly, and calls it for each new engagement. A missing plugin, type or
        /// method leaves mindReader null. An exception during a call warns once and disables
        /// further calls.
        /// </summary>
        private float[] ReadMind(Character character)
        {
            if (!mindBound)
            {
                mindBound = true;
                if (Chainloader.PluginInfos.TryGetValue(TacticsGuid, out PluginInfo info))
                    mindReader = info.Instance.GetType().Assembly.GetType("TalverixTactics.TacticsApi")?
                        .GetMethod("Mind", new[] { typeof(Character) });
            }
            if (mindReader == null)
                return null;
            try { return mindReader.Invoke(null, new object[] { character }) as float[]; }
            catch (Exception error) { Warn("WiresAI mind", error); mindReader = null; return null; }
        }

        /// <summary>
        /// Binds once to a static seasonState field on the seasons plugin type and to a
        /// parameterless GetCurrentSeason on that field's type. It returns the season name in lower
        /// case. A failing call warns and stops further lookups.
        /// </summary>
        private string CurrentSeason()
        {
            if (!seasonBound)
            {
                seasonBound = true;
                if (Chainloader.PluginInfos.TryGetValue(SeasonsGuid, out PluginInfo info))
                {
                    seasonState = AccessTools.DeclaredField(info.Instance.GetType(), "seasonState");
                    seasonGet = seasonState == null ? null :
                        AccessTools.DeclaredMethod(seasonState.FieldType, "GetCurrentSeason", Type.EmptyTypes);
                }
            }
            if (seasonGet == null)
                return null;
            try
            {
                object state = seasonState.GetValue(null);
                return state == null ? null : seasonGet.Invoke(state, null)?.ToString().ToLowerInvariant();
            }
            catch (Exception error) { Warn("Seasons season", error); seasonGet = null; return null; }
        }

        /// <summary>
        /// Lazy reflection state for the optional plugins. The bound flags are never reset, so each
        /// lookup is attempted once per plugin lifetime.
        /// </summary>
        private bool mindBound, seasonBound;
        private MethodInfo mindReader, seasonGet;
        private FieldInfo seasonState;

        /// <summary>
        /// State of one incoming hit from its start to CompleteHit. Data is the HitData object
        /// currently carrying the hit, which hooks compare by reference through Match. Parent is
        /// the capture that was current when this one began, and it is restored on completion. Most
        /// nullable fields stay null when their stage never ran.
        /// </summary>
        private sealed class HitCapture
        {
            public HitCapture Parent;
            public HitData Data;
            public float Total, Phys, Elem, Spirit, Poison, HpLoss;
            public float? BaseTotal, HpBefore, HpAfter, HpMax;
            public float? ShieldBefore, ShieldMax, ShieldAbsorbed, AfterBlock;
            public float? AfterArmor, AfterArmorPhys, Armor, Pen;
            public float? MeasuredArmor, MeasuredPen;
            public bool Dodge, Glancing, Blocking, Blocked, Parried, Applied, Dot;
            public Actor Attacker;
            public ZDOID AttackerId;
            public string Kind, HitType;
            public Vector3 Pos;
            public double Time, Stamp;
        }

        /// <summary>
        /// Physical damage is blunt plus slash plus pierce.
        /// </summary>
        private static float Physical(HitData hit)
        {
            return hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
        }

        /// <summary>
        /// Groups hit types for the kind field. CinderFire, AshlandsOcean and one type given only
        /// by number count as aoe, and any other type falls back on the ranged flag.
        /// </summary>
        private static string HitKind(HitData hit)
        {
            switch (hit.m_hitType)
            {
            case HitData.HitType.EnemyHit:
            case HitData.HitType.PlayerHit:
                return hit.m_ranged ? "projectile" : "melee";
            case HitData.HitType.Turret:
            case HitData.HitType.Stalagtite:
            case HitData.HitType.Catapult:
                return "projectile";
            case HitData.HitType.CinderFire:
            case HitData.HitType.AshlandsOcean:
            case (HitData.HitType)22:
                return "aoe";
            default:
                return hit.m_ranged ? "projectile" : "other";
            }
        }

        /// <summary>
        /// Describes who caused an incoming hit. A loaded attacker is described fully. An attacker
        /// that is reported but not loaded is named from its ZDO prefab, with IsPlayer true only
        /// for the Player prefab. An attacker-less Burning or Poisoned hit takes the remembered
        /// source within AilmentMemory and sets dot. Anything else becomes an Actor with IsPlayer
        /// false.
        /// </summary>
        private Actor ResolveAttacker(HitData hit, bool hasAttacker, Character attacker, out bool dot)
        {
            dot = false;
            if (attacker)
                return Describe(attacker);
            if (hasAttacker)
            {
                var actor = new Actor { IsPlayer = null };
                try
                {
                    var zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
                    var prefab = zdo == null ? null : ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
                    if (prefab)
                    {
                        actor.Prefab = prefab.name;
                        actor.IsPlayer = prefab.name == "Player";
                    }
                }
                catch (Exception error) { Warn("attacker prefab", error); }
                return actor;
            }
            int hash = hit.m_hitType == HitData.HitType.Burning ? BurningHash :
                hit.m_hitType == HitData.HitType.Poisoned ? PoisonHash : 0;
            if (hash != 0 && ailmentSources.TryGetValue(hash, out var source) &&
                Time.realtimeSinceStartupAsDouble - source.time <= AilmentMemory)
            {
                dot = true;
                return source.source;
            }
            return new Actor { IsPlayer = false };
        }

        /// <summary>
        /// Begins a capture for a hit on the local player and makes it current. rpc is true from
        /// the RPC_Damage hook and false for direct ApplyDamage calls, and only RPC hits can be
        /// dodges or record ailment sources. Hits with neither an attacker nor damage return null.
        /// </summary>
        private HitCapture StartHit(Player player, HitData hit, bool rpc)
        {
            if (hit == null)
                return null;
            float total = hit.GetTotalDamage();
            bool hasAttacker = hit.HaveAttacker();
            if (!hasAttacker && total == 0f)
                return null;
            Character attacker = hasAttacker ? hit.GetAttacker() : null;
            float before = player.GetHealth();
            // HpAfter starts equal to HpBefore, so a hit that never reaches ApplyDamage reports no
            // health change. Dodge requires a dodgeable RPC hit landing during dodge invincibility
            // on a living player.
            var sample = new HitCapture
            {
                Parent = incoming,
                Data = hit,
                Time = Time.realtimeSinceStartupAsDouble,
                Stamp = Stamp(),
                Attacker = ResolveAttacker(hit, hasAttacker, attacker, out bool dot),
                Dot = dot,
                AttackerId = attacker ? attacker.GetZDOID() : ZDOID.None,
                Kind = HitKind(hit),
                HitType = hit.m_hitType.ToString(),
                Pos = player.transform.position,
                HpBefore = before,
                HpAfter = before,
                HpMax = player.GetMaxHealth(),
                ShieldBefore = ReadPoV("shield current", ShieldCurrent),
                ShieldMax = ReadPoV("shield max", ShieldMax),
                ShieldAbsorbed = 0f,
                Dodge = rpc && hit.m_dodgeable && !player.IsDead() &&
                    before > 0f && player.IsDodgeInvincible()
            };
            ReadAmounts(sample, hit);
            // Only RPC hits with a loaded attacker update the ailment source.
            if (rpc && attacker && (hit.m_statusEffectHash == BurningHash || hit.m_statusEffectHash == PoisonHash))
                ailmentSources[hit.m_statusEffectHash] = (sample.Attacker, sample.Time);
            incoming = sample;
            return sample;
        }

        private static void ReadAmounts(HitCapture sample, HitData hit)
        {
            sample.Total = hit.GetTotalDamage();
            sample.Phys = Physical(hit);
            sample.Elem = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning;
            sample.Spirit = hit.m_damage.m_spirit;
            sample.Poison = hit.m_damage.m_poison;
        }

        /// <summary>
        /// Finds the current capture when the hooked call carries the same HitData object. Any
        /// other object, or no current capture, yields null.
        /// </summary>
        private static HitCapture Match(HitData hit)
        {
            return incoming?.Data == hit ? incoming : null;
        }

        /// <summary>
        /// Turns a finished capture into a hit record and updates engagements and the fight. It is
        /// called from the finalizers, so it also runs when the hooked method threw. Nothing is
        /// written once recording has stopped.
        /// </summary>
        private void CompleteHit(HitCapture hit)
        {
            if (!recording)
                return;
            // Outcome priority: a dodge or PoV's evasion marker first, then parry, block, glancing
            // and hit. A failed marker read counts as not evaded.
            Outcome value = hit.Dodge || ReadPoV("evasion marker", hit.Data, WasEvaded) == true ? Outcome.Evaded :
                hit.Parried ? Outcome.Parried : hit.Blocked ? Outcome.Blocked :
                hit.Glancing ? Outcome.Glancing : Outcome.Hit;
            var link = LinkIncoming(hit, value);
            Begin("hit", hit.Stamp);
            json.Object("atk");
            WriteActor(hit.Attacker);
            json.B("player", hit.Attacker.IsPlayer);
            json.EndObject();
            json.S("kind", hit.Kind);
            json.S("ht", hit.HitType);
            json.B("dot", hit.Dot);
            json.S("out", Outcomes[(int)value]);
            if (link.eid != null)
                json.S("eid", link.eid);
            if (link.act != null)
                json.S("act", link.act);
            json.Object("raw");
            json.N("total", hit.Total);
            json.N("phys", hit.Phys);
            json.N("elem", hit.Elem);
            json.N("spirit", hit.Spirit);
            json.N("poison", hit.Poison);
            json.EndObject();
            json.N("raw_base", hit.BaseTotal);
            json.N("after_block", hit.AfterBlock);
            if (hit.AfterArmor != null)
            {
                json.Object("after_armor");
                json.N("total", hit.AfterArmor);
                json.N("phys", hit.AfterArmorPhys);
                json.EndObject();
            }
            else
                json.Null("after_armor");
            json.N("pen", hit.Pen);
            json.N("armor", hit.Armor);
            json.N("shield_absorbed", hit.ShieldAbsorbed);
            json.N("hp_loss", hit.HpLoss);
            json.N("hp_before", hit.HpBefore);
            json.N("hp_after", hit.HpAfter);
            json.N("hp_max", hit.HpMax);
            json.N("shield_before", hit.ShieldBefore);
            json.N("shield_max", hit.ShieldMax);
            json.Array("pos");
            json.N(hit.Pos.x);
            json.N(hit.Pos.y);
            json.N(hit.Pos.z);
            json.EndArray();
            Finish();
            // Must follow Finish: TouchFight inside NoteIncoming can close the previous fight, and
            // that record's Begin would cut off an unfinished hit record.
            NoteIncoming(hit, value);
        }

        /// <summary>
        /// One level of RPC_Damage nesting; Outer is the frame that was active when this one began.
        /// </summary>
        private sealed class RpcFrame
        {
            public HitCapture Capture;
            public RpcFrame Outer;
        }

        /// <summary>
        /// Returns the innermost frame's capture for the local player when the HitData passed now
        /// is a different object from the one the capture holds; otherwise returns null.
        /// </summary>
        private static HitCapture FrameCapture(Character target, HitData hit)
        {
            if (hit == null || target != Player.m_localPlayer)
                return null;
            HitCapture capture = rpcFrame?.Capture;
            return capture != null && capture.Data != hit ? capture : null;
        }

        /// <summary>
        /// Per-thread state: the capture that Match uses as current, and the innermost RPC frame.
        /// </summary>
        [ThreadStatic]
        private static HitCapture incoming;
        [ThreadStatic]
        private static RpcFrame rpcFrame;
        private static Plugin instance;

        /// <summary>
        /// Binds the config, records the PoV version and installs each nested patch class
        /// separately, so a class that fails to apply only warns.
        /// </summary>
        private void Awake()
        {
            instance = this;
            collect = Config.Bind(
                "Telemetry",
                "Collect",
                true,
                new ConfigDescription(
                    "Collect combat telemetry. In multiplayer the server controls this setting.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Retention counts calendar days including today; Prune applies it on the server.
            retentionDays = Config.Bind(
                "Telemetry",
                "Retention days",
                30,
                new ConfigDescription(
                    "Server only. Keep this many calendar days of telemetry, including today.",
                    new AcceptableValueRange<int>(1, 36500),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            maxFileMb = Config.Bind(
                "Telemetry",
                "Max file MB",
                20,
                new ConfigDescription(
                    "Server only. Maximum size in MiB per player label per day.",
                    new AcceptableValueRange<int>(1, 1024),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            if (Chainloader.PluginInfos.TryGetValue(PovGuid, out PluginInfo pov))
                povVersion = pov.Metadata.Version.ToString();
            harmony = new Harmony(Guid);
            foreach (var type in GetType().GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
                if (Attribute.IsDefined(type, typeof(HarmonyPatch)))
                {
                    try { harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception error) { Warn("install " + type.Name, error); }
                }
        }

        /// <summary>
        /// Per-frame driver. It runs the handshake or publishes Collect, and starts recording when
        /// possible. While recording it polls engagements, dodges, the fight idle check, snapshots
        /// and the flush timer. Any exception is warned once under update and ends the frame.
        /// </summary>
        private void Update()
        {
            try
            {
                // routed stays null until Connect binds a session, so nothing runs before the
                // network exists.
                if (shuttingDown || routed == null)
                    return;
                ZNet net = ZNet.instance;
                if (!net)
                    return;
                double now = Time.realtimeSinceStartupAsDouble;
                // The host pushes Collect changes to clients; a client keeps the Hello handshake
                // going until it has an answer.
                if (net.IsServer())
                    PublishCollect(net);
                else
                    CheckRemote(net, now);
                Player player = Player.m_localPlayer;
                // Retried every frame until PreparePlayer can start, since it returns early while
                // the label or permission is missing.
                if (!recording && player && !player.IsDead())
                    PreparePlayer(player, now);
                if (!recording)
                    return;
                // Losing permission mid-session, for example when the server turns Collect off,
                // drops everything unflushed.
                if (!Allowed(net))
                {
                    DiscardRecording();
                    return;
                }
                PollTargets(now);
                TrackPlayerActions(player, now);
                // Same idle rule as in TouchFight, applied here for when no new hit arrives.
                if (fight != null && now - fight.Last >= FightGap)
                    CloseFight(fight.Last, fight.LastStamp, false);
                // A respawn snapshot does not reset the interval; only the timed snapshot moves
                // nextSnapshot.
                if (player && !player.IsDead() && (snapshotPending || now >= nextSnapshot))
                {
                    snapshotPending = false;
                    if (now >= nextSnapshot)
                        nextSnapshot = now + SnapshotInterval;
                    Snapshot(player);
                }
                if (now >= nextFlush)
                    Flush();
            }
            catch (Exception error) { Warn("update", error); }
        }

        /// <summary>
        /// After the local player spawns, this either queues a snapshot for the running session or
        /// tries to start one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnHook
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterSpawn(Player __instance)
            {
                try
                {
                    Plugin plugin = Plugin.instance;
                    if (plugin == null || __instance != Player.m_localPlayer)
                        return;
                    if (plugin.recording)
                        plugin.snapshotPending = true;
                    else
                        plugin.PreparePlayer(__instance, Time.realtimeSinceStartupAsDouble);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Final records are written before the Harmony patches are removed.
        /// </summary>
        private void OnDestroy()
        {
            try { StopSession(); }
            catch (Exception error) { Warn("plugin shutdown", error); }
            harmony.UnpatchSelf();
            instance = null;
        }

        /// <summary>
        /// Both shutdown paths close the session before the game and network go down, so the last
        /// records can still be sent. StopSession acts only once per connection.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Shutdown")]
        private static class GameShutdownHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeGameShutdown()
            {
                try { instance?.StopSession(); }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "StopAll")]
        private static class NetStopHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeNetworkStop()
            {
                try { instance?.StopSession(); }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Each ZNet.Awake gives Connect a chance to bind to a new routed RPC instance.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class NetStartHook
        {
            [HarmonyPostfix]
            private static void AfterNetworkStart(ZNet __instance)
            {
                try { instance?.Connect(__instance); }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// A disconnected peer must send Hello again before the server accepts its batches.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class DisconnectHook
        {
            [HarmonyPostfix]
            private static void AfterPeerDisconnect(ZNetPeer peer)
            {
                try { instance?.receivers.Remove(peer); }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Starts a recording session for the local player once its label is known and collection
        /// is allowed. The label and world hash are computed once per connection. A player id of 0
        /// means the id is not yet known, so the method returns and Update tries again.
        /// </summary>
        private void PreparePlayer(Player player, double now)
        {
            if (shuttingDown || routed == null || !ZNet.instance || player.IsDead())
                return;
            if (label == null)
            {
                long id = player.GetPlayerID();
                if (id == 0L)
                    return;
                label = PlayerLabel(id);
                string world = ZNet.instance.GetWorldName();
                // An empty world name leaves the world field null.
                worldHash = string.IsNullOrEmpty(world) ? null :
                    HashTag("PoVBalanceLog:world:" + world);
                Logger.LogInfo("PoVBalanceLog: your label is " + label);
            }
            if (recording || !Allowed(ZNet.instance))
                return;
            recording = true;
            // The session tag is four hex characters from hashing the start time, so engagement
            // ids differ between sessions.
            sessionTag = HashTag("PoVBalanceLog:session:" +
                Stamp().ToString("R", Invariant)).Substring(0, 4);
            engageSeq = 0;
            nextFlush = now + FlushInterval;
            WriteSession("start");
            nextSnapshot = now + SnapshotInterval;
            Snapshot(player);
        }

        /// <summary>
        /// Decides whether records may be kept. A client waits silently while the handshake is
        /// pending. Otherwise collection needs Collect on locally and either hosting or a server
        /// that answered Enabled. The first refusal logs its reason once per connection.
        /// </summary>
        private bool Allowed(ZNet net)
        {
            if (!net.IsServer() && remote == Remote.Pending)
                return false;
            if (collect.Value && (net.IsServer() || remote == Remote.Enabled))
                return true;
            if (!unavailableLogged)
            {
                unavailableLogged = true;
                Logger.LogInfo(remote == Remote.Missing ?
                    "PoVBalanceLog: server has no telemetry receiver; collection disabled." :
                    "PoVBalanceLog: collection disabled (Collect=false).");
            }
            return false;
        }

        /// <summary>
        /// Ends the session once: it writes left engage records, closes any fight, writes a stop
        /// record and flushes, then discards all state even if a write failed. shuttingDown stays
        /// set until Connect binds a new routed RPC instance, which blocks Update and
        /// PreparePlayer.
        /// </summary>
        private void StopSession()
        {
            if (shuttingDown)
                return;
            shuttingDown = true;
            try
            {
            if (recording && ZNet.instance && Allowed(ZNet.instance))
            {
                double now = Time.realtimeSinceStartupAsDouble;
                PollTargets(now, true);
                EndAll("left", now);
                if (fight != null)
                    CloseFight(now, Stamp(), false);
                WriteSession("stop");
                Flush();
            }
            }
            finally
            {
                DiscardRecording();
            }
        }

        /// <summary>
        /// Drops all session state, including unflushed records, without writing anything.
        /// </summary>
        private void DiscardRecording()
        {
            recording = snapshotPending = false;
            json.Clear();
            fight = null;
            recent.Clear();
            targets.Clear();
            endedTargets.Clear();
            lostTargets.Clear();
            nextTargetPoll = 0f;
            wasDodging = false;
        }

        /// <summary>
        /// Session start and stop records carry the hashed world name and whether the server
        /// reported being dedicated.
        /// </summary>
        private void WriteSession(string action)
        {
            Begin("session", Stamp());
            json.S("event", action);
            json.S("world", worldHash);
            json.B("server", remoteDedicated);
            Finish();
        }

        /// <summary>
        /// Opens a record with the common envelope. v must come first, t second and p somewhere
        /// after, because HasRecordEnvelope on the server checks for exactly that.
        /// </summary>
        private void Begin(string type, double ts)
        {
            json.Begin();
            json.I("v", 1);
            json.S("t", type);
            json.N("ts", ts);
            json.S("p", label);
            json.S("mod", Version);
            json.S("pov", povVersion);
        }

        /// <summary>
        /// Ends the record and flushes early once the completed text reaches FlushChars characters.
        /// </summary>
        private void Finish()
        {
            json.Finish();
            if (json.Length >= FlushChars)
                Flush();
        }

        /// <summary>
        /// Wall-clock UTC time in seconds with fractions since the Unix epoch; DateTime ticks are
        /// 100 ns, hence the division by 10^7.
        /// </summary>
        private static double Stamp()
        {
            return (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / 10000000.0;
        }

        /// <summary>
        /// Anonymised player label: p- followed by eight hex characters of a hash of the id with a
        /// fixed prefix. Client and server compute it the same way, which is how OnBatch checks a
        /// batch's label.
        /// </summary>
        private static string PlayerLabel(long id)
        {
            return "p-" + HashTag("PoVBalanceLog:" + id.ToString(Invariant));
        }

        /// <summary>
        /// Hex of the first four bytes of the SHA-256 of the UTF-8 text, high nibble first, giving
        /// eight lowercase characters.
        /// </summary>
        private static string HashTag(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Utf8.GetBytes(text));
                char[] label = new char[8];
                for (int i = 0; i < 4; i++)
                {
                    label[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                    label[i * 2 + 1] = "0123456789abcdef"[hash[i] & 15];
                }
                return new string(label);
            }
        }

        /// <summary>
        /// Sees every damage call before it runs, at Last priority; only hits the local player
        /// deals to another character go on.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class OutgoingHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void BeforeOutgoing(Character __instance, HitData hit)
            {
                try
                {
                    Plugin plugin = instance;
                    Player player = Player.m_localPlayer;
                    if (plugin == null || !plugin.recording || !player ||
                        __instance == player || hit == null || !hit.HaveAttacker() ||
                        hit.GetAttacker() != player)
                        return;
                    plugin.NoteOutgoing(player, __instance, hit);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Runs at First priority, so the death record is built before the death is processed.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeDeath(Player __instance)
            {
                try
                {
                    Plugin plugin = instance;
                    if (plugin != null && plugin.recording && __instance == Player.m_localPlayer)
                        plugin.NoteDeath(__instance);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class PotionHook
        {
            [HarmonyPostfix]
            private static void AfterPotion(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    Plugin plugin = instance;
                    if (plugin == null || !plugin.recording || !__result || __instance != Player.m_localPlayer)
                        return;
                    // Counts only consumables whose stats effect restores or boosts health,
                    // stamina or eitr, whether up front, over time or by a regen multiplier above
                    // 1.
                    if (item?.m_shared.m_consumeStatusEffect is SE_Stats stats &&
                        (stats.m_healthUpFront > 0f || stats.m_healthPerTick > 0f ||
                         stats.m_healthOverTime > 0f || stats.m_staminaUpFront > 0f ||
                         stats.m_staminaOverTime > 0f || stats.m_eitrUpFront > 0f ||
                         stats.m_eitrOverTime > 0f || stats.m_healthRegenMultiplier > 1f ||
                         stats.m_staminaRegenMultiplier > 1f || stats.m_eitrRegenMultiplier > 1f))
                    {
                        double now = Time.realtimeSinceStartupAsDouble;
                        plugin.CreditOpen(now, target => target.Potions++);
                        // The fight gets the potion only while it is still within FightGap.
                        if (plugin.fight != null && now - plugin.fight.Last < FightGap)
                            plugin.fight.Potions++;
                    }
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Counts blocks made by a non-player enemy against the local player's attacks, on that
        /// enemy's open engagement.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class FoeBlockHook
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterBlock(Humanoid __instance, Character attacker, bool __result)
            {
                try
                {
                    Plugin plugin = instance;
                    if (plugin == null || !plugin.recording || !__result || __instance is Player ||
                        !attacker || attacker != Player.m_localPlayer)
                        return;
                    if (plugin.targets.TryGetValue(__instance.GetZDOID(), out Target target))
                        target.FoeBlocks++;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Brackets the player's RPC_Damage. The prefix runs ahead of First-priority prefixes and
        /// of the PoV plugin's, starts a capture and pushes a frame. The finalizer runs after the
        /// method even if it threw; it pops the frame, restores the previous capture and completes
        /// the hit.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class IncomingHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First + 1000),
             HarmonyBefore(PovGuid)]
            private static void BeforeIncoming(Character __instance, HitData hit,
                                               out RpcFrame __state)
            {
                __state = null;
                try
                {
                    Plugin plugin = instance;
                    Player player = Player.m_localPlayer;
                    if (plugin == null || !plugin.recording || !player ||
                        __instance != player || !player.IsOwner())
                        return;
                    // Frames form a stack through Outer, so a hit received while another is being
                    // processed restores the outer one on exit.
                    __state = new RpcFrame
                    {
                        Capture = plugin.StartHit(player, hit, true),
                        Outer = rpcFrame
                    };
                    rpcFrame = __state;
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static void FinishIncoming(RpcFrame __state)
            {
                try
                {
                    if (__state == null)
                        return;
                    rpcFrame = __state.Outer;
                    HitCapture capture = __state.Capture;
                    if (capture == null)
                        return;
                    // incoming returns to the capture that was current before StartHit made this
                    // one current.
                    incoming = capture.Parent;
                    instance?.CompleteHit(capture);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Runs just after First-priority prefixes. If one of them replaced the HitData argument,
        /// the capture follows the new object, keeps its old total as BaseTotal and re-reads the
        /// amounts: an entry total of 40 rescaled to 55 records raw_base 40 and raw total 55.
        /// Dodged or zero-damage replacements are followed without re-reading.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ScaledHitHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First - 1)]
            private static void FollowScaledHit(Character __instance, HitData hit)
            {
                try
                {
                    HitCapture capture = FrameCapture(__instance, hit);
                    if (capture == null)
                        return;
                    capture.Data = hit;
                    if (capture.Dodge || !(hit.GetTotalDamage() > 0f))
                        return;
                    capture.BaseTotal = capture.Total;
                    ReadAmounts(capture, hit);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// The last prefix follows any later replacement of the HitData argument, so the block,
        /// armor and shield hooks still match it; the recorded amounts do not change.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class FinalHitHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void FollowFinalHit(Character __instance, HitData hit)
            {
                try
                {
                    HitCapture capture = FrameCapture(__instance, hit);
                    if (capture != null)
                        capture.Data = hit;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Detects blocks and parries on the local player's hits. The prefix marks the capture as
        /// blocking and decides whether the block was timed: the block item needs a timed-block
        /// bonus above 1, and the block timer must be set (not -1) and below PoV's parry window.
        /// The postfix, after the PoV plugin, records damage after blocking and marks a parry only
        /// when the block succeeded and BlockDamage ran. The finalizer clears the flag.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockHook
        {
            private static readonly System.Reflection.FieldInfo BlockTimer =
                AccessTools.Field(typeof(Humanoid), "m_blockTimer");

            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void BeforeBlock(Humanoid __instance, HitData hit,
                                            Character attacker, out bool __state)
            {
                __state = false;
                try
                {
                    HitCapture capture = Match(hit);
                    if (capture == null || __instance != Player.m_localPlayer)
                        return;
                    capture.Blocking = true;
                    if (!attacker)
                        return;
                    var item = __instance.LeftItem ?? __instance.GetCurrentWeapon();
                    if (item == null || item.m_shared.m_timedBlockBonus <= 1f)
                        return;
                    // A missing private field throws, so the failure is warned and parry detection
                    // is skipped.
                    if (BlockTimer == null)
                        throw new MissingFieldException(typeof(Humanoid).Name, "m_blockTimer");
                    float timer = (float)BlockTimer.GetValue(__instance);
                    __state = timer != -1f && timer < PassiveTree.ParryWindow.Seconds(__instance);
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyPostfix, HarmonyPriority(Priority.Last),
             HarmonyAfter(PovGuid)]
            private static void AfterBlock(Humanoid __instance, HitData hit,
                                           bool __result, bool __state)
            {
                try
                {
                    HitCapture capture = Match(hit);
                    if (capture == null || __instance != Player.m_localPlayer)
                        return;
                    capture.AfterBlock = hit.GetTotalDamage();
                    capture.Parried = __result && capture.Blocked && __state;
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyFinalizer]
            private static void FinishBlock(Humanoid __instance, HitData hit)
            {
                try
                {
                    HitCapture capture = Match(hit);
                    if (capture != null && __instance == Player.m_localPlayer)
                        capture.Blocking = false;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// A BlockDamage call while the capture is inside BlockAttack marks it as blocked.
        /// </summary>
        [HarmonyPatch(typeof(HitData), "BlockDamage")]
        private static class BlockDamageHook
        {
            [HarmonyPostfix]
            private static void MarkSuccessfulBlock(HitData __instance)
            {
                try
                {
                    HitCapture capture = Match(__instance);
                    if (capture != null && capture.Blocking)
                        capture.Blocked = true;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        private static bool WasEvaded(HitData hit)
        {
            return PassiveTree.Evasion.WasEvaded(hit);
        }

        private static float EvasionRating(Player player)
        {
            return PassiveTree.Evasion.Rating(
                player, PassiveTree.Progress.Current?.Stats);
        }

        private static int Level()
        {
            return PassiveTree.Progress.Current?.Level ?? 0;
        }

        /// <summary>
        /// A positive glancing roll on the local player marks the capture as glancing.
        /// </summary>
        [HarmonyPatch(typeof(PassiveTree.Glancing), "Roll")]
        private static class GlancingHook
        {
            [HarmonyPostfix]
            private static void AfterGlancing(Character c, HitData hit, float __result)
            {
                try
                {
                    HitCapture capture = Match(hit);
                    if (capture != null && c == Player.m_localPlayer && __result > 0f)
                        capture.Glancing = true;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// A late postfix, so the armor value includes changes made by earlier postfixes. It stores
        /// that value, with PoV's pending penetration, on the current capture for the armor hook to
        /// pick up.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class BodyArmorHook
        {
            [HarmonyPostfix, HarmonyPriority(Priority.VeryLow)]
            private static void BeforePenetration(Player __instance, float __result)
            {
                try
                {
                    if (incoming == null || __instance != Player.m_localPlayer)
                        return;
                    incoming.MeasuredArmor = __result;
                    incoming.MeasuredPen = PassiveTree.ArmorPen.Pending;
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        [HarmonyPatch(typeof(HitData), "ApplyArmor", new[] { typeof(float) })]
        private static class ArmorHook
        {
            // The measured armor and penetration are copied at the moment armor applies to this
            // hit; the postfix then records the total and physical damage that remain.
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void AtArmor(HitData __instance)
            {
                try
                {
                    HitCapture capture = Match(__instance);
                    if (capture == null)
                        return;
                    capture.Armor = capture.MeasuredArmor;
                    capture.Pen = capture.MeasuredPen;
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterArmor(HitData __instance)
            {
                try
                {
                    HitCapture capture = Match(__instance);
                    if (capture == null)
                        return;
                    capture.AfterArmor = __instance.GetTotalDamage();
                    capture.AfterArmorPhys = Physical(__instance);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Measures shield absorption as the drop in the hit's total across Absorb, clamped at zero
        /// and summed over repeated calls.
        /// </summary>
        [HarmonyPatch(typeof(PassiveTree.EnergyShield), "Absorb")]
        private static class ShieldHook
        {
            [HarmonyPrefix]
            private static void BeforeShield(HitData hit, out float? __state)
            {
                __state = null;
                try
                {
                    if (Match(hit) != null)
                        __state = hit.GetTotalDamage();
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyPostfix]
            private static void AfterShield(HitData hit, float? __state)
            {
                try
                {
                    HitCapture capture = Match(hit);
                    if (capture != null && __state != null)
                        capture.ShieldAbsorbed +=
                            Mathf.Max(0f, __state.Value - hit.GetTotalDamage());
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        /// <summary>
        /// Measures health lost. The prefix runs at First priority and before the PoV plugin. It
        /// saves health and either joins the current capture or starts a standalone one for damage
        /// that did not come through RPC_Damage. The postfix sets HpBefore on the first application
        /// only and sums the drop over every application. The finalizer completes only standalone
        /// captures; RPC captures complete in the RPC finalizer.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class HealthHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First),
             HarmonyBefore(PovGuid)]
            private static void BeforeHealth(Character __instance, HitData hit,
                                             out ApplyState __state)
            {
                __state = new ApplyState();
                try
                {
                    Plugin plugin = instance;
                    Player player = Player.m_localPlayer;
                    if (plugin == null || !plugin.recording || !player ||
                        __instance != player || !player.IsOwner())
                        return;
                    __state.Health = player.GetHealth();
                    HitCapture capture = Match(hit);
                    __state.Capture = capture ?? plugin.StartHit(player, hit, false);
                    __state.Standalone = capture == null;
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterHealth(Character __instance, ApplyState __state)
            {
                try
                {
                    HitCapture capture = __state.Capture;
                    if (capture == null)
                        return;
                    if (!capture.Applied)
                        capture.HpBefore = __state.Health;
                    capture.Applied = true;
                    float after = __instance.GetHealth();
                    capture.HpAfter = after;
                    // Example: health going from 100 to 80, then from 80 to 75 on a second call,
                    // gives HpBefore 100, HpAfter 75 and HpLoss 25.
                    capture.HpLoss += Mathf.Max(0, __state.Health - after);
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyFinalizer]
            private static void FinishDirectDamage(ApplyState __state)
            {
                try
                {
                    HitCapture capture = __state.Capture;
                    if (capture == null || !__state.Standalone)
                        return;
                    incoming = capture.Parent;
                    instance?.CompleteHit(capture);
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        private struct ApplyState
        {
            public HitCapture Capture;
            public bool Standalone;
            public float Health;
        }

        /// <summary>
        /// Buffer of newline-terminated JSON objects. complete marks the end of the last finished
        /// record, and only text up to that point is counted, drained or sent.
        /// </summary>
        private sealed class JsonLines
        {
            private readonly System.Text.StringBuilder text =
                new System.Text.StringBuilder(4096);
            private int complete;

            public int Length { get { return complete; } }

            public void Begin()
            {
                // Starting a record truncates the buffer to the last finished record, discarding
                // any record left open by a writer that threw.
                text.Length = complete;
                text.Append('{');
            }

            public void Finish()
            {
                text.Append("}\n");
                complete = text.Length;
            }

            /// <summary>
            /// Returns the completed text and empties the buffer.
            /// </summary>
            public string Drain()
            {
                string result = text.ToString(0, complete);
                Clear();
                return result;
            }

            public void Clear()
            {
                text.Clear();
                complete = 0;
            }

            public void Object(string key) { Name(key); text.Append('{'); }
            public void Object() { Delimit(); text.Append('{'); }
            public void EndObject() { text.Append('}'); }
            public void Array(string key) { Name(key); text.Append('['); }
            public void EndArray() { text.Append(']'); }

            public void S(string key, string value) { Name(key); Quote(value); }
            public void S(string value) { Delimit(); Quote(value); }
            public void N(string key, double? value) { Name(key); Number(value); }
            public void N(double value) { Delimit(); Number(value); }
            public void I(string key, int? value) { Name(key); text.Append(value?.ToString(Invariant) ?? "null"); }
            public void B(string key, bool? value)
            {
                Name(key);
                text.Append(value == null ? "null" : value.Value ? "true" : "false");
            }
            public void Null(string key) { Name(key); text.Append("null"); }

            public void Strings(string key, string[] values)
            {
                if (values == null)
                {
                    Null(key);
                    return;
                }
                Array(key);
                foreach (string value in values)
                    S(value);
                EndArray();
            }

            /// <summary>
            /// Adds a comma unless the value opens its object or array. The buffer is never empty
            /// here, because writes follow Begin.
            /// </summary>
            private void Delimit()
            {
                char previous = text[text.Length - 1];
                if (previous != '{' && previous != '[')
                    text.Append(',');
            }

            private void Name(string name)
            {
                Delimit();
                text.Append('"').Append(name).Append("\":");
            }

            private void Number(double? value)
            {
                // Writes one decimal place in invariant culture: 3.14159 writes 3.1 and 2 writes
                // 2.0. Null, NaN and infinities write null.
                text.Append(value != null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)
                    ? value.Value.ToString("0.0", Invariant) : "null");
            }

            private void Quote(string value)
            {
                if (value == null)
                {
                    text.Append("null");
                    return;
                }
                text.Append('"');
                foreach (char c in value)
                {
                    switch (c)
                    {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    default:
                        if (c < 32 || char.IsSurrogate(c))
                            text.Append("\\u").Append("0123456789abcdef"[c >> 12])
                                .Append("0123456789abcdef"[(c >> 8) & 15])
                                .Append("0123456789abcdef"[(c >> 4) & 15])
                                .Append("0123456789abcdef"[c & 15]);
                        else
                            text.Append(c);
                        break;
                    }
                }
                text.Append('"');
            }
        }

        private readonly JsonLines json = new JsonLines();
        private readonly Dictionary<ZNetPeer, PeerLabel> receivers =
            new Dictionary<ZNetPeer, PeerLabel>();
        private ConfigEntry<bool> collect;
        private ConfigEntry<int> retentionDays, maxFileMb;
        private Harmony harmony;
        /// <summary>
        /// Labels that reached the daily size cap; the set is cleared when the date changes.
        /// </summary>
        private readonly HashSet<string> capped = new HashSet<string>();
        private string povVersion, label, worldHash, sessionTag;
        private bool recording, snapshotPending, unavailableLogged, shuttingDown;
        private int engageSeq;
        private double nextSnapshot, nextFlush;
        private const double SnapshotInterval = 600.0;

        private const string HelloRpc = "PoVBalanceLog_Hello";
        private const string ReadyRpc = "PoVBalanceLog_Ready";
        private const string BatchRpc = "PoVBalanceLog_Batch";
        private const double FlushInterval = 5.0;
        private const int FlushChars = 32768;
        /// <summary>
        /// Largest batch package in bytes, checked by both sender and receiver.
        /// </summary>
        private const int MaxWireBytes = 1048576;
        private const string DateFormat = "yyyy-MM-dd";
        private ZRoutedRpc routed;
        private Remote remote;
        private bool remoteDedicated, publishedCollect, reportedWrite;
        private double helloDeadline;
        private DateTime previousFileDate;

        /// <summary>
        /// Server cache of one peer's player id and its label, refreshed when the id changes.
        /// </summary>
        private sealed class PeerLabel
        {
            public long Id;
            public string Label;
        }

        /// <summary>
        /// Value description of a character; null fields write as null.
        /// </summary>
        private struct Actor
        {
            public string Prefab, Biome;
            public bool? Boss, IsPlayer;
            public int? Stars;
            public int? Level;
            public string[] Mods;
        }

        /// <summary>
        /// The equip and unequip hooks count nesting depth, so one snapshot is taken when the
        /// outermost call ends and an item actually changed. The prefix returns the plugin only
        /// when it entered, so the finalizer balances the depth exactly once.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeEquip(Humanoid __instance, out Plugin __state)
            {
                __state = null;
                try { __state = EnterEquipment(__instance); }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item,
                                           bool __result, Plugin __state)
            {
                // Counts as a change only when the call succeeded and the item ended up equipped.
                try { if (__state != null && __result && item != null && __instance.IsItemEquiped(item)) __state.equipmentChanged = true; }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last), HarmonyAfter(PovGuid)]
            private static void FinishEquip(Humanoid __instance, Plugin __state)
            {
                try { __state?.LeaveEquipment(__instance); }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class UnequipHook
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeUnequip(Humanoid __instance, ItemDrop.ItemData item,
                                              out UnequipState __state)
            {
                __state = new UnequipState();
                try
                {
                    if (item == null)
                        return;
                    __state.Log = EnterEquipment(__instance);
                    // Remembers whether the item was equipped before, so the finalizer can tell
                    // whether it came off.
                    if (__state.Log != null)
                        __state.Equipped = __instance.IsItemEquiped(item);
                }
                catch (Exception error) { PatchWarning(error); }
            }

            [HarmonyFinalizer, HarmonyPriority(Priority.Last), HarmonyAfter(PovGuid)]
            private static void FinishUnequip(Humanoid __instance, ItemDrop.ItemData item,
                                              UnequipState __state)
            {
                Plugin plugin = __state.Log;
                if (plugin == null)
                    return;
                try
                {
                    // The inner finally keeps the depth balanced even if the equipped check
                    // throws.
                    try
                    {
                    if (__state.Equipped && !__instance.IsItemEquiped(item))
                        plugin.equipmentChanged = true;
                    }
                    finally
                    {
                        plugin.LeaveEquipment(__instance);
                    }
                }
                catch (Exception error) { PatchWarning(error); }
            }
        }

        private struct UnequipState
        {
            public Plugin Log;
            public bool Equipped;
        }

        private int equipmentDepth;
        private bool equipmentChanged;

        /// <summary>
        /// Enters only while recording and only for the living local player; the returned plugin
        /// doubles as proof that the depth was raised.
        /// </summary>
        private static Plugin EnterEquipment(Humanoid character)
        {
            Plugin plugin = instance;
            if (plugin == null || !plugin.recording || character != Player.m_localPlayer ||
                character.IsDead())
                return null;
            plugin.equipmentDepth++;
            return plugin;
        }

        private void LeaveEquipment(Humanoid character)
        {
            // Only the outermost exit with a recorded change takes a snapshot; nested calls add no
            // extra snapshot.
            if (--equipmentDepth != 0 || !equipmentChanged)
                return;
            equipmentChanged = false;
            if (recording && character == Player.m_localPlayer && !character.IsDead())
                Snapshot((Player)character);
        }

        /// <summary>
        /// Root folder of the logs, named after the plugin under the BepInEx root; the server
        /// writes one subfolder per date.
        /// </summary>
        private static string LogRoot { get { return Path.Combine(Paths.BepInExRootPath, Name); } }

        /// <summary>
        /// Binds to a new network session when ZNet wakes with a different routed RPC instance. It
        /// closes the old session, resets the handshake and registers the three RPCs, and on a
        /// server it prunes expired days.
        /// </summary>
        private void Connect(ZNet net)
        {
            if (routed == ZRoutedRpc.instance)
                return;
            StopSession();
            routed = ZRoutedRpc.instance;
            if (routed == null)
                return;
            label = worldHash = null;
            reportedWrite = false;
            unavailableLogged = false;
            shuttingDown = remoteDedicated = false;
            helloDeadline = 0.0;
            remote = Remote.Pending;
            receivers.Clear();
            // Starts equal to the current Collect value, so PublishCollect sends only on a later
            // change.
            publishedCollect = collect.Value;
            routed.Register(HelloRpc, new Action<long>(OnHello));
            routed.Register<bool, bool>(ReadyRpc, OnReady);
            routed.Register<ZPackage>(BatchRpc, OnBatch);
            if (net.IsServer())
            {
                Prune();
                Logger.LogInfo("PoVBalanceLog: server receiver ready; Collect=" + collect.Value + ".");
            }
        }

        /// <summary>
        /// Client handshake: once the server peer is ready, this sends Hello a single time and
        /// allows five seconds for Ready. No answer by then marks the server as Missing.
        /// </summary>
        private void CheckRemote(ZNet net, double now)
        {
            if (remote != Remote.Pending)
                return;
            if (helloDeadline == 0.0)
            {
                ZNetPeer server = net.GetServerPeer();
                if (server == null || !server.IsReady())
                    return;
                helloDeadline = now + 5.0;
                routed.InvokeRoutedRPC(server.m_uid, HelloRpc);
            }
            else if (now >= helloDeadline)
                remote = Remote.Missing;
        }

        /// <summary>
        /// Server side of Hello. It registers a ready peer as a receiver, which OnBatch requires,
        /// and answers with Collect and whether the server is dedicated.
        /// </summary>
        private void OnHello(long sender)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (!net || !net.IsServer())
                    return;
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || !peer.IsReady())
                    return;
                if (!receivers.ContainsKey(peer))
                    receivers.Add(peer, new PeerLabel());
                Reply(net, peer);
            }
            catch (Exception error) { Warn("RPC hello", error); }
        }

        private void Reply(ZNet net, ZNetPeer peer)
        {
            routed.InvokeRoutedRPC(peer.m_uid, ReadyRpc, collect.Value, net.IsDedicated());
        }

        /// <summary>
        /// When Collect changes on the host, this re-sends Ready to every ready receiver, so
        /// clients switch between Enabled and Disabled.
        /// </summary>
        private void PublishCollect(ZNet net)
        {
            if (publishedCollect == collect.Value)
                return;
            publishedCollect = collect.Value;
            foreach (ZNetPeer peer in receivers.Keys)
                if (peer.IsReady())
                    Reply(net, peer);
        }

        /// <summary>
        /// Client side of Ready, accepted only from the server peer. A late answer after the
        /// deadline still counts and turns Missing into Enabled or Disabled.
        /// </summary>
        private void OnReady(long sender, bool enabled, bool dedicated)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer() || net.GetServerPeer()?.m_uid != sender)
                    return;
                bool wasPending = remote == Remote.Pending || remote == Remote.Missing;
                remote = enabled ? Remote.Enabled : Remote.Disabled;
                remoteDedicated = dedicated;
                if (wasPending && enabled)
                    Logger.LogInfo("PoVBalanceLog: server telemetry receiver confirmed.");
            }
            catch (Exception error) { Warn("RPC ready", error); }
        }

        /// <summary>
        /// Moves completed records out, discarding the buffer when collection is no longer allowed.
        /// The host appends its own records under its label. A client sends its label and lines as
        /// one Batch package when the server peer is ready, and keeps them until then.
        /// </summary>
        private void Flush()
        {
            nextFlush = Time.realtimeSinceStartupAsDouble + FlushInterval;
            if (json.Length == 0)
                return;
            ZNet net = ZNet.instance;
            if (!net || !Allowed(net))
            {
                json.Clear();
                return;
            }
            if (net.IsServer())
            {
                Append(label, json.Drain());
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || !server.IsReady())
                return;
            ZPackage batch = new ZPackage();
            batch.Write(label);
            batch.Write(json.Drain());
            // A package over MaxWireBytes is not sent and is warned about once; its records are
            // already gone from the buffer.
            if (batch.Size() <= MaxWireBytes)
                routed.InvokeRoutedRPC(server.m_uid, BatchRpc, batch);
            else
                Warn("batch size", new InvalidDataException(
                    "A record exceeds the telemetry packet limit."));
        }

        /// <summary>
        /// Server side of Batch. It requires Collect on, a peer that said Hello, and a resolvable
        /// player id. The batch's label must equal the label the server computes for that id, the
        /// package must have no trailing bytes, and every line must pass HasRecordEnvelope;
        /// otherwise the batch is ignored.
        /// </summary>
        private void OnBatch(long sender, ZPackage batch)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || !collect.Value ||
                    batch == null || batch.Size() > MaxWireBytes)
                    return;
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || !receivers.TryGetValue(peer, out PeerLabel peerLabel))
                    return;
                long id = peer.m_playerID;
                // When the peer has no player id yet, the id stored on its character's ZDO is used
                // instead.
                if (id == 0L)
                    id = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                if (id == 0L)
                    return;
                if (peerLabel.Id != id)
                {
                    peerLabel.Label = PlayerLabel(id);
                    peerLabel.Id = id;
                }
                // A batch carrying any label other than the sender's own is dropped.
                if (batch.ReadString() != peerLabel.Label)
                    return;
                string lines = batch.ReadString();
                if (batch.GetPos() != batch.Size() ||
                    !HasRecordEnvelope(lines, peerLabel.Label))
                    return;
                Append(peerLabel.Label, lines);
            }
            catch (Exception error) { Warn("RPC batch", error); }
        }

        /// <summary>
        /// Checks that the text consists of whole newline-terminated lines with no carriage
        /// returns. Each line must start with the version-1 envelope up to the type value, end in a
        /// closing brace, and carry exactly the expected label as its p field.
        /// </summary>
        private static bool HasRecordEnvelope(string lines, string playerLabel)
        {
            const string prefix = "{\"v\":1,\"t\":\"";
            const string playerField = ",\"p\":\"";
            // The trailing newline guarantees IndexOf finds a newline for every line start, so end
            // is never -1 in the loop.
            if (lines.Length == 0 || lines[lines.Length - 1] != '\n' ||
                lines.IndexOf('\r') >= 0)
                return false;
            int start = 0;
            while (start < lines.Length)
            {
                int end = lines.IndexOf('\n', start);
                if (end - start <= prefix.Length || lines[end - 1] != '}' ||
                    string.CompareOrdinal(lines, start, prefix, 0, prefix.Length) != 0)
                    return false;
                int field = lines.IndexOf(playerField, start + prefix.Length,
                    end - start - prefix.Length, StringComparison.Ordinal);
                if (field < 0)
                    return false;
                field += playerField.Length;
                // The label must be followed by a closing quote before the line ends, so a longer
                // label that merely starts with it fails.
                if (field + playerLabel.Length >= end ||
                    lines[field + playerLabel.Length] != '"' ||
                    string.CompareOrdinal(lines, field, playerLabel,
                        0, playerLabel.Length) != 0)
                    return false;
                start = end + 1;
            }
            return true;
        }

        /// <summary>
        /// Appends records to LogRoot/yyyy-MM-dd/&lt;label&gt;.jsonl under the size cap. Once the
        /// cap is reached, the label is skipped for the rest of the day. Errors warn once and drop
        /// the batch.
        /// </summary>
        private void Append(string playerLabel, string lines)
        {
            try
            {
                DateTime day = DateTime.Today;
                if (previousFileDate != day)
                {
                    previousFileDate = day;
                    capped.Clear();
                }
                if (capped.Contains(playerLabel))
                    return;
                string directory = Path.Combine(LogRoot, day.ToString(DateFormat, Invariant));
                Directory.CreateDirectory(directory);
                bool wrote = false;
                using (var file = new FileStream(Path.Combine(directory, playerLabel + ".jsonl"),
                    FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // Bytes left under the cap. A batch that does not fit is cut after its last
                    // complete line within the remaining space. Example: with a 20 MiB cap
                    // (20971520 bytes) and a file of 20971500 bytes, 20 remain; a 50-byte batch
                    // whose last newline within its first 20 bytes sits at index 14 writes 15
                    // bytes. No newline there, or no space left, writes nothing.
                    long available = maxFileMb.Value * 1024L * 1024L - file.Length;
                    byte[] bytes = Utf8.GetBytes(lines);
                    int length = bytes.Length;
                    if (length > available)
                    {
                        length = (available > 0 ? Array.LastIndexOf(bytes, (byte)'\n', (int)available - 1) : -1) + 1;
                        if (capped.Add(playerLabel))
                            Logger.LogWarning("PoVBalanceLog: daily file cap reached for " +
                                playerLabel + " on " + day.ToString(DateFormat, Invariant) +
                                "; dropping further records.");
                    }
                    if (length > 0)
                    {
                        file.Write(bytes, 0, length);
                        wrote = true;
                    }
                }
                if (wrote && !reportedWrite)
                {
                    reportedWrite = true;
                    Logger.LogInfo("PoVBalanceLog: telemetry written under " + directory + ".");
                }
            }
            catch (Exception error) { Warn("file append", error); }
        }

        /// <summary>
        /// Deletes dated log folders older than the retention window; keep is today minus (days −
        /// 1), so with 30 days the folders from 29 days ago onward stay. Folders whose names are
        /// not dates, and reparse points, are left alone.
        /// </summary>
        private void Prune()
        {
            try
            {
                DateTime keep = DateTime.Today.AddDays(1 - retentionDays.Value);
                if (!Directory.Exists(LogRoot))
                    return;
                foreach (string directory in Directory.EnumerateDirectories(LogRoot))
                    if (DateTime.TryParseExact(Path.GetFileName(directory), DateFormat,
                            Invariant, System.Globalization.DateTimeStyles.None, out DateTime day) &&
                        day < keep && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                        Directory.Delete(directory, true);
            }
            catch (Exception error) { Warn("retention", error); }
        }

        /// <summary>
        /// Logs one warning per site per plugin lifetime; later failures at the same site are
        /// silent.
        /// </summary>
        private void Warn(string site, Exception error)
        {
            if (warnings.Add(site))
                Logger.LogWarning("PoVBalanceLog: " + site + ": " + error.GetType().Name + ": " + error.Message);
        }

        /// <summary>
        /// Patch methods report under their own method name through CallerMemberName.
        /// </summary>
        private static void PatchWarning(Exception error,
            [System.Runtime.CompilerServices.CallerMemberName] string site = null)
        {
            instance?.Warn(site, error);
        }

        /// <summary>
        /// Wraps a read from the PoV plugin: an exception is warned once under site and yields
        /// null, which writes as null.
        /// </summary>
        private T? ReadPoV<T>(string site, Func<T> read) where T : struct
        {
            try { return read(); }
            catch (Exception error) { Warn(site, error); return null; }
        }

        private T? ReadPoV<TArg, T>(string site, TArg arg, Func<TArg, T> read)
            where T : struct
        {
            try { return read(arg); }
            catch (Exception error) { Warn(site, error); return null; }
        }

        private static float ShieldCurrent() { return PassiveTree.EnergyShield.Current; }
        private static float ShieldMax() { return PassiveTree.EnergyShield.Max; }
        private static float EffectiveArmor(Player player)
        {
            return player.GetBodyArmor() *
                PassiveTree.ArmorEffect.Factor(PassiveTree.Progress.Current?.Stats);
        }

        /// <summary>
        /// Estimates maximum health without food from base food health and PoV stats: (base +
        /// FoodHealth) × (1 + HealthMult) × MulOf(HealthMult) × (1 − PotionCapacityLoss clamped to
        /// 0..0.9). Example: 25, 5, 0.2, 1 and 0.1 give 30 × 1.2 × 0.9 = 32.4. Without stats it
        /// returns the base, and with one particular stat flag present it returns 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float WithoutFood(Player player)
        {
            float baseHealth = player.GetBaseFoodHP();
            var stats = PassiveTree.Progress.Current?.Stats;
            if (stats == null)
                return baseHealth;
            if (stats.Has(PassiveTree.Stat.TalverixLifeflask))
                return 1f;
            return (baseHealth + stats.Get(PassiveTree.Stat.FoodHealth)) *
                (1f + stats.Get(PassiveTree.Stat.HealthMult)) *
                stats.MulOf(PassiveTree.Stat.HealthMult) *
                (1f - Mathf.Clamp(stats.Get(PassiveTree.Stat.PotionCapacityLoss), 0f, 0.9f));
        }

        private static string ItemPrefab(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;
        }

        /// <summary>
        /// Writes a character snapshot: level, health, armor, evasion, shield, stamina and eitr
        /// maxima, equipped gear and active foods. With no food eaten, maximum health is used as
        /// the base, and a level of 0 or less writes null.
        /// </summary>
        private void Snapshot(Player player)
        {
            int? level = ReadPoV("player level", Level);
            float max = player.GetMaxHealth();
            var foods = player.GetFoods();
            float? baseHealth = foods.Count == 0 ? max : ReadPoV(
                "health without food", player, WithoutFood);
            float? armor = ReadPoV(
                "body armor", player, EffectiveArmor);
            float? evasion = ReadPoV(
                "evasion rating", player, EvasionRating);
            float? shieldCap = ReadPoV("shield max", ShieldMax);
            float stamina = player.GetMaxStamina();
            float eitr = player.GetMaxEitr();
            var gear = player.GetInventory().GetEquippedItems();
            string biome = GetBiome(player);
            Begin("snap", Stamp());
            json.I("lvl", level > 0 ? level : null);
            json.N("hp_max", max);
            json.N("hp_base", baseHealth);
            json.N("armor", armor);
            json.N("evasion", evasion);
            json.N("shield_max", shieldCap);
            json.N("stamina_max", stamina);
            json.N("eitr_max", eitr);
            json.Array("gear");
            // Gear entries take the form prefab:quality, so a quality 3 item writes its prefab
            // name followed by :3; items without a drop prefab write null.
            foreach (var item in gear)
            { string prefab = ItemPrefab(item); json.S(prefab == null ? null :
                prefab + ":" + item.m_quality.ToString(Invariant)); }
            json.EndArray();
            json.Array("food");
            foreach (Player.Food food in foods)
                json.S(ItemPrefab(food.m_item));
            json.EndArray();
            json.S("biome", biome);
            Finish();
        }
    }
}
