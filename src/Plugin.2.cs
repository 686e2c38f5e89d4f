/*
 * Records combat telemetry for the local player as JSON lines and stores them on the server in one
 * file per player label per day. Harmony hooks on damage, blocking, armor, shield, health,
 * equipment, death, potion and network methods fill a HitCapture that is chained through
 * thread-static fields while a hit moves through the damage pipeline. Finished hits, kills,
 * fights, deaths and periodic snapshots become records in a JsonLines buffer. Flush either appends
 * that buffer directly on the server or sends it as a batch RPC, which the server checks against
 * the sender's player ID before appending. Connect must run for each new routed RPC instance
 * before Update does any work, and a client collects only after the server's ready reply enables
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PoVBalanceLog;

/// <summary>
/// Hard dependencies keep this plugin from loading without the PoV plugin and Jotunn. NotEnforced
/// with no version strictness means Jotunn does not block connections over this plugin, so the
/// hello and ready handshake is what tells a client whether the server has a receiver.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(PovGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Description of a combatant as written into records. Nullable fields become JSON null, so
    /// null means unknown rather than zero or false.
    /// </summary>
    private struct Actor {
        public string Prefab;
        public string Biome;
        public bool? Boss;
        public bool? IsPlayer;
        public int? Stars;
        public int? Level;
        public string[] Mods;
    }

    /// <summary>
    /// Tally of the local player's damage against one creature. It stays in targets from the first
    /// outgoing hit until PollTargets sees the creature dead or gone.
    /// </summary>
    private sealed class Target {
        public Character Character;
        public Actor Actor;
        public double Start;
        /// <summary>
        /// Maximum health captured at the first hit and used later for the share of health dealt.
        /// </summary>
        public float MaxHealth;
        public float Dealt;
        /// <summary>
        /// Becomes true once the creature's ZDO reports more than one attacker, and never goes back
        /// to false.
        /// </summary>
        public bool Others;
    }

    /// <summary>
    /// The integer values index both Outcomes and Fight.Counts, so the names array must list them
    /// in this same order.
    /// </summary>
    private enum Outcome {
        Evaded,
        Blocked,
        Parried,
        Glancing,
        Hit,
    }

    /// <summary>
    /// Client view of the server receiver: Pending until a ready reply or a timeout, Missing after
    /// the hello deadline passes without a reply, otherwise Disabled or Enabled according to the
    /// server's Collect value.
    /// </summary>
    private enum Remote {
        Pending,
        Missing,
        Disabled,
        Enabled,
    }

    /// <summary>
    /// Keyed by the creature's ZDOID, which is what stays the same between polls.
    /// </summary>
    private readonly Dictionary<ZDOID, Target> targets = new();
    /// <summary>
    /// These scratch lists are filled while iterating targets and applied afterwards, because a
    /// dictionary cannot be changed inside its own foreach.
    /// </summary>
    private readonly List<ZDOID> endedTargets = new();
    private readonly List<ZDOID> lostTargets = new();
    /// <summary>
    /// Innermost incoming-hit capture on this thread. StartHit pushes a capture by linking Parent,
    /// and the finalizers pop it by restoring Parent, so nested damage calls each see their own
    /// capture.
    /// </summary>
    [ThreadStatic] private static HitCapture incoming;

    /// <summary>
    /// Compact copy of an incoming hit kept for the death report.
    /// </summary>
    private struct RecentHit {
        public double Time;
        public Actor Attacker;
        public Outcome Outcome;
        public string HitType;
        public bool Dot;
        public float Total;
        public float HpLoss;
        public float? Absorbed;
        /// <summary>
        /// Counts shield absorption as damage taken; for example, HpLoss 12 with Absorbed 8 gives
        /// 20, and a null Absorbed adds nothing.
        /// </summary>
        public float Taken => HpLoss + (Absorbed ?? 0f);
    }
    /// <summary>
    /// Holds hits oldest first; TrimRecent keeps only the last FightGap seconds of them.
    /// </summary>
    private readonly Queue<RecentHit> recent = new();
    /// <summary>
    /// Seconds a burning or poison source stays eligible to be credited with later attacker-less
    /// tick damage.
    /// </summary>
    private const double AilmentMemory = 30;
    /// <summary>
    /// Keyed by status effect hash, so only the most recent attacker that applied each effect type
    /// is remembered, together with the time it did so.
    /// </summary>
    private readonly Dictionary<int, (Actor Actor, double Time)> ailmentSources = new();
    /// <summary>
    /// These two hashes are the only keys ever stored in ailmentSources.
    /// </summary>
    private static readonly int BurningHash = SEMan.s_statusEffectBurning;
    private static readonly int PoisonHash = SEMan.s_statusEffectPoison;

    /// <summary>
    /// Running totals for one fight, which lasts while events keep arriving less than FightGap
    /// seconds apart. Start and Last are realtime seconds used for duration and gap checks, while
    /// the Stamp fields are the wall clock values written to the record.
    /// </summary>
    private sealed class Fight {
        public double Start;
        public double StartStamp;
        public double Last;
        public double LastStamp;
        public float Taken;
        public float Absorbed;
        public float Dealt;
        /// <summary>
        /// HpMin is the lowest current health seen during the fight, and HpMax is the highest
        /// maximum health seen.
        /// </summary>
        public float HpMin;
        public float HpMax;
        /// <summary>
        /// Incremented by PotionHook while the fight is active.
        /// </summary>
        public int Potions;
        /// <summary>
        /// One slot per Outcome, indexed by the outcome's integer value.
        /// </summary>
        public readonly int[] Counts = new int[Outcomes.Length];
        public int HitsIn;
        public readonly Dictionary<ZDOID, FightEnemy> Enemies = new();
        /// <summary>
        /// Taken from the player when the fight starts and not updated afterwards.
        /// </summary>
        public string Biome;
    }

    /// <summary>
    /// This is a value type, so a change to Killed has to be written back into Enemies, as
    /// PollTargets does.
    /// </summary>
    private struct FightEnemy {
        public Actor Actor;
        public bool Killed;
    }

    /// <summary>
    /// Seconds without combat events that end a fight; the same window also bounds recent.
    /// </summary>
    private const double FightGap = 10;
    private Fight fight;
    /// <summary>
    /// PollTargets runs at most once every TargetInterval seconds unless a caller forces it.
    /// </summary>
    private double nextTargetPoll;
    private const double TargetInterval = 0.5;

    public const string Guid = "calvetro.povbalancelog";
    public const string Name = "PoVBalanceLog";
    public const string Version = "1.1.0";
    private const string PovGuid = "prirazo.pathofvalheiman";
    /// <summary>
    /// Static handle the Harmony hook classes use to reach the running plugin. OnDestroy sets it to
    /// null, so every hook checks it first.
    /// </summary>
    private static Plugin instance;

    private ConfigEntry<bool> collect;
    private ConfigEntry<int> retentionDays;
    private ConfigEntry<int> maxFileMb;
    private Harmony harmony;
    /// <summary>
    /// Version of the PoV plugin, read in Awake and written into every record; it stays null if the
    /// plugin info is not found.
    /// </summary>
    private string povVersion;
    /// <summary>
    /// Hashed label written as p in every record and used as the server file name. It is null until
    /// PreparePlayer sees a nonzero player ID, and Connect clears it.
    /// </summary>
    private string label;
    private string worldHash;
    /// <summary>
    /// True from the session start in PreparePlayer until DiscardRecording; most hooks do nothing
    /// while it is false.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Set on respawn so the next Update writes a snapshot without waiting for the interval.
    /// </summary>
    private bool snapshotPending;
    /// <summary>
    /// Makes the collection-unavailable message appear once per connection.
    /// </summary>
    private bool unavailableLogged;
    /// <summary>
    /// Blocks a second StopSession and any new session until Connect clears it for the next network
    /// session.
    /// </summary>
    private bool shuttingDown;
    private double nextSnapshot;
    private double nextFlush;
    /// <summary>
    /// Ten minutes between periodic snapshots.
    /// </summary>
    private const double SnapshotInterval = 10 * 60.0;
    /// <summary>
    /// Nesting depth of equip and unequip calls. A snapshot fires only when the outermost call
    /// leaves and equipmentChanged was set somewhere inside it.
    /// </summary>
    private int equipmentDepth;
    private bool equipmentChanged;
    /// <summary>
    /// Both sides register and invoke these names, so they must match between client and server.
    /// </summary>
    private const string HelloRpc = "PoVBalanceLog_Hello";
    private const string ReadyRpc = "PoVBalanceLog_Ready";
    private const string BatchRpc = "PoVBalanceLog_Batch";
    /// <summary>
    /// Seconds between flushes, also reused as the client's hello timeout in CheckRemote.
    /// </summary>
    private const double FlushInterval = 5;
    /// <summary>
    /// Count of buffered characters in finished records; reaching it makes Finish flush at once.
    /// </summary>
    private const int FlushChars = 32 * 1024;
    /// <summary>
    /// Largest batch package either side handles. A client does not send an oversized package, and
    /// the server ignores one.
    /// </summary>
    private const int MaxWireBytes = 1024 * 1024;
    /// <summary>
    /// Also used to name day folders; Prune only recognises folders that parse with this format, so
    /// changing it leaves older folders unpruned.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Connect compares the current routed RPC instance with this one to detect a new network
    /// session; Update does nothing while it is null.
    /// </summary>
    private ZRoutedRpc routed;
    private Remote remote;
    /// <summary>
    /// Reported by the server in its ready reply and written as server in session records.
    /// </summary>
    private bool remoteDedicated;
    /// <summary>
    /// Last Collect value sent to clients, so PublishCollect only resends after a change.
    /// </summary>
    private bool publishedCollect;
    /// <summary>
    /// Makes the telemetry-written message appear once per connection.
    /// </summary>
    private bool reportedWrite;
    /// <summary>
    /// Zero until the hello is sent; after that, the realtime at which a silent server counts as
    /// Missing.
    /// </summary>
    private double helloDeadline;
    /// <summary>
    /// The day that capped applies to; the first append on a new day empties capped.
    /// </summary>
    private DateTime previousFileDate;

    private readonly JsonLines json = new();
    /// <summary>
    /// Peers that sent a hello, each with a cached label for its verified player ID. Batches are
    /// accepted only from peers in this map.
    /// </summary>
    private readonly Dictionary<ZNetPeer, PeerLabel> receivers = new();
    /// <summary>
    /// Labels that reached today's size cap. The set is held in memory only, so a restart allows
    /// writing to the same file again.
    /// </summary>
    private readonly HashSet<string> capped = new();

    /// <summary>
    /// Builds an Actor from a live character. Each PoV-specific read is isolated, so a failure
    /// costs only that field.
    /// </summary>
    private Actor Describe(Character character, bool hasAttacker = true) {
        // With no character every field is null, except IsPlayer, which is false when the hit had
        // no attacker at all.
        if (!character) return new Actor {
            Prefab = null,
            Boss = null,
            Stars = null,
            Level = null,
            Biome = null,
            IsPlayer = hasAttacker ? null : false,
            Mods = null,
        };
        // Stars counts from zero, so a game level of 1 gives 0 stars.
        var actor = new Actor {
            Prefab = Utils.GetPrefabName(character.gameObject),
            Boss = character.IsBoss(),
            Stars = character.GetLevel() - 1,
            Biome = GetBiome(character.transform.position),
            IsPlayer = character.IsPlayer(),
            Level = SafePov("creature combat level", character,
                character => CombatLevel(character)),
        };
        // A combat level of zero or below becomes null. The pattern `is <= 0` does not match null,
        // so a failed read also stays null.
        if (actor.Level is <= 0) actor = new Actor {
            Prefab = actor.Prefab,
            Boss = actor.Boss,
            Stars = actor.Stars,
            Biome = actor.Biome,
            Level = null,
            IsPlayer = actor.IsPlayer,
        };
        // Modifiers are read last. If this throws, the warning is logged once and Mods stays null,
        // which writes JSON null rather than an empty array.
        try {
            actor = new Actor {
                Prefab = actor.Prefab,
                Boss = actor.Boss,
                Stars = actor.Stars,
                Biome = actor.Biome,
                Level = actor.Level,
                IsPlayer = actor.IsPlayer,
                Mods = ModifierNames(character),
            };
        } catch (Exception e) {
            Warn("creature modifiers", e);
        }
        return actor;
    }

    private static int CombatLevel(Character character) =>
        PassiveTree.CreatureLevels.Combat(character);

    /// <summary>
    /// Returns an empty array when On reports zero; otherwise it returns one name per entry that
    /// Each yields, using that entry's ToString.
    /// </summary>
    private static string[] ModifierNames(Character character) {
        var mods = PassiveTree.RarityMods.On(character);
        if (mods == 0) return Array.Empty<string>();
        var names = new List<string>();
        foreach (var mod in PassiveTree.RarityMods.Each(mods)) names.Add(mod.ToString());
        return names.ToArray();
    }

    /// <summary>
    /// A missing world generator and a biome value of 0 both produce null.
    /// </summary>
    private static string GetBiome(Vector3 pos) {
        var biome = WorldGenerator.instance?.GetBiome(pos) ?? 0;
        return biome == 0 ? null : biome.ToString();
    }

    /// <summary>
    /// Prefers the player's current biome and falls back to a lookup by position when that biome is
    /// 0.
    /// </summary>
    private static string GetBiome(Player player) {
        var biome = player.GetCurrentBiome();
        return biome == 0 ? GetBiome(player.transform.position) : biome.ToString();
    }

    /// <summary>
    /// Writes the shared actor keys into the currently open object. Level is written as plev, and
    /// null Mods becomes JSON null.
    /// </summary>
    private void WriteActor(Actor actor) {
        json.S("prefab", actor.Prefab);
        json.B("boss", actor.Boss);
        json.I("stars", actor.Stars);
        json.I("plev", actor.Level);
        json.S("biome", actor.Biome);
        json.Strings("mods", actor.Mods);
    }

    /// <summary>
    /// Starts or extends the current fight for an event at time now and wall clock stamp. The hp
    /// and max values feed the health range.
    /// </summary>
    private void TouchFight(Player player, double now, double stamp,
        float hp, float max) {
        // A fight idle for FightGap or longer is closed first, at its last event. The forced poll
        // runs beforehand so kills that already happened are credited to that old fight.
        if (fight != null && now - fight.Last >= FightGap) {
            PollTargets(now, true);
            CloseFight(fight.Last, fight.LastStamp, false);
        }
        fight ??= new Fight {
            Start = now,
            StartStamp = stamp,
            Biome = GetBiome(player),
            HpMin = hp,
            HpMax = max,
        };
        // NoteIncoming passes the hit's start time, which can be earlier than Last. This check
        // keeps Last from moving backwards.
        if (now >= fight.Last) {
            fight.Last = now;
            fight.LastStamp = stamp;
        }
        fight.HpMin = Math.Min(fight.HpMin, hp);
        fight.HpMax = Math.Max(fight.HpMax, max);
    }

    /// <summary>
    /// Adds each creature once per fight. A none ID and any actor whose IsPlayer is not exactly
    /// false are skipped, which excludes both players and unknown attackers. Callers must already
    /// have created fight through TouchFight.
    /// </summary>
    private void AddFightEnemy(ZDOID id, Actor actor) {
        if (id.IsNone() || actor.IsPlayer != false || fight.Enemies.ContainsKey(id)) return;
        fight.Enemies.Add(id, new FightEnemy { Actor = actor });
    }

    /// <summary>
    /// Oldest hits come first, so the loop stops at the first hit within FightGap; for example,
    /// with now at 100 and hits at 85 and 95, only the hit at 85 is dropped.
    /// </summary>
    private void TrimRecent(double now) {
        while (recent.Count > 0 && now - recent.Peek().Time > FightGap) recent.Dequeue();
    }

    /// <summary>
    /// Adds a finished incoming hit to recent and to the fight totals. Nothing happens when there
    /// is no local player.
    /// </summary>
    private void NoteIncoming(HitCapture hit, Outcome outcome) {
        var player = Player.m_localPlayer;
        if (!player) return;
        var now = Time.realtimeSinceStartupAsDouble;
        TrimRecent(now);
        recent.Enqueue(new RecentHit {
            Time = now,
            Attacker = hit.Attacker,
            Outcome = outcome,
            HitType = hit.HitType,
            Dot = hit.Dot,
            Total = hit.Total,
            HpLoss = hit.HpLoss,
            Absorbed = hit.ShieldAbsorbed,
        });
        // The fight is keyed to the hit's own start time and stamp. Captured health values are
        // used when present, and live player values otherwise.
        TouchFight(player, hit.Time, hit.Stamp, hit.HpAfter ?? player.GetHealth(),
            hit.HpMax ?? player.GetMaxHealth());
        // The health before the hit also lowers HpMin, so the starting health of a hit counts as
        // well.
        if (hit.HpBefore is {} before) fight.HpMin = Math.Min(fight.HpMin, before);
        fight.Taken += hit.HpLoss;
        fight.Absorbed += hit.ShieldAbsorbed ?? 0;
        fight.Counts[(int)outcome]++;
        fight.HitsIn++;
        AddFightEnemy(hit.AttackerId, hit.Attacker);
    }

    /// <summary>
    /// Counts damage the local player deals. Zero damage, dead targets and targets without a ZDO ID
    /// are ignored.
    /// </summary>
    private void NoteOutgoing(Player player, Character character, HitData hit) {
        var total = hit.GetTotalDamage();
        if (total <= 0 || character.IsDead()) return;
        var id = character.GetZDOID();
        if (id.IsNone()) return;
        var now = Time.realtimeSinceStartupAsDouble;
        TouchFight(player, now, Stamp(), player.GetHealth(), player.GetMaxHealth());
        fight.Dealt += total;
        // Damage to players and tamed creatures still adds to the fight's dealt total, but those
        // targets get no Target entry and do not count as fight enemies.
        if (character.IsPlayer() || character.IsTamed()) return;
        // A Target is created on the first hit with the maximum health at that moment; later hits
        // only add to Dealt.
        if (!targets.TryGetValue(id, out var target)) {
            target = new Target {
                Character = character,
                Actor = Describe(character),
                Start = now,
                MaxHealth = character.GetMaxHealth(),
            };
            targets.Add(id, target);
        }
        target.Dealt += total;
        AddFightEnemy(id, target.Actor);
    }

    /// <summary>
    /// Checks tracked targets. A live reference to a dead character ends the target. A destroyed
    /// character whose ZDO is also gone ends it as well. A destroyed character whose ZDO still
    /// exists is dropped quietly, without a kill record.
    /// </summary>
    private void PollTargets(double now, bool force = false) {
        if (targets.Count == 0 || !force && now < nextTargetPoll) return;
        nextTargetPoll = now + TargetInterval;
        try {
            // Others is refreshed for every target on each poll, before deciding whether that
            // target has ended.
            foreach (var pair in targets) {
                var target = pair.Value;
                var zdo = ZDOMan.instance?.GetZDO(pair.Key);
                if (!target.Others)
                    target.Others = (zdo?.GetInt(ZDOVars.s_attackers, 0) ?? 0) > 1;
                if (target.Character && target.Character.IsDead()) endedTargets.Add(pair.Key);
                else if (!target.Character) (zdo == null ? endedTargets : lostTargets).Add(pair.Key);
            }
            foreach (var id in lostTargets) targets.Remove(id);
            foreach (var id in endedTargets) {
                var target = targets[id];
                targets.Remove(id);
                // Ended targets are marked as killed in the fight, then written as kill records.
                if (fight != null && fight.Enemies.TryGetValue(id, out var enemy)) {
                    enemy.Killed = true;
                    fight.Enemies[id] = enemy;
                }
                Begin("kill", Stamp());
                WriteActor(target.Actor);
                json.N("hp_max", target.MaxHealth);
                // Measured up to the poll that noticed the end, so it can be as much as
                // TargetInterval late.
                json.N("ttk", now - target.Start);
                json.N("dealt", target.Dealt);
                // Fraction of maximum health dealt; for example, 150 dealt against 100 maximum
                // gives 1.5. A maximum of zero or less writes null.
                json.N("share", target.MaxHealth <= 0
                    ? null
                    : (double)target.Dealt / target.MaxHealth);
                json.B("others", target.Others);
                Finish();
            }
        } finally {
            // The scratch lists are cleared even when writing throws, so the next poll does not
            // see stale IDs.
            endedTargets.Clear();
            lostTargets.Clear();
        }
    }

    /// <summary>
    /// Writes one fight record. Here end is realtime used for the duration, and stamp is the wall
    /// clock written as end.
    /// </summary>
    private void CloseFight(double end, double stamp, bool died) {
        var combat = fight;
        if (combat == null) return;
        // Clearing fight before writing means a throw during writing still leaves no fight open.
        fight = null;
        Begin("fight", stamp);
        json.N("start", combat.StartStamp);
        json.N("end", stamp);
        json.N("dur", end - combat.Start);
        json.N("taken", combat.Taken);
        json.N("absorbed", combat.Absorbed);
        json.N("dealt", combat.Dealt);
        // Holds the total of incoming hits followed by one count per outcome name, in Outcomes
        // order.
        json.Object("hits_in");
        json.I("total", combat.HitsIn);
        for (var i = 0; i < Outcomes.Length; i++) json.I(Outcomes[i], combat.Counts[i]);
        json.EndObject();
        json.Array("enemies");
        foreach (var enemy in combat.Enemies.Values) {
            json.Object();
            json.S("prefab", enemy.Actor.Prefab);
            json.I("stars", enemy.Actor.Stars);
            json.B("boss", enemy.Actor.Boss);
            json.S("biome", enemy.Actor.Biome);
            json.B("killed", enemy.Killed);
            json.EndObject();
        }
        json.EndArray();
        json.N("hp_min", combat.HpMin);
        json.N("hp_max", combat.HpMax);
        json.I("potions", combat.Potions);
        json.B("died", died);
        json.S("biome", combat.Biome);
        Finish();
        Flush();
    }

    /// <summary>
    /// Writes a death record from the recent hits. Afterwards it clears them, polls targets with
    /// force and closes any open fight.
    /// </summary>
    private void NoteDeath(Player player) {
        var now = Time.realtimeSinceStartupAsDouble;
        var stamp = Stamp();
        TrimRecent(now);
        var max = player.GetMaxHealth();
        var shieldMax = SafePov("shield max", ShieldMax);
        var armor = SafePov("body armor", player,
            player => EffectiveArmor(player));
        var biome = GetBiome(player);
        RecentHit? cause = null;
        RecentHit? blow = null;
        // cause is the hit with a known attacker prefab and the largest Taken; blow is simply the
        // last hit, whatever its source.
        foreach (var hit in recent) {
            blow = hit;
            if (hit.Attacker.Prefab == null ||
                cause is {} current && hit.Taken < current.Taken) continue;
            cause = hit;
        }
        Begin("death", stamp);
        json.Object("cause");
        json.S("prefab", cause?.Attacker.Prefab);
        json.I("stars", cause?.Attacker.Stars);
        json.B("boss", cause?.Attacker.Boss);
        json.Strings("mods", cause?.Attacker.Mods);
        json.N("taken", cause?.Taken);
        json.S("ht", cause?.HitType);
        json.EndObject();
        json.Object("blow");
        json.S("prefab", blow?.Attacker.Prefab);
        json.S("ht", blow?.HitType);
        json.N("taken", (double?)blow?.Taken);
        json.EndObject();
        json.Array("last");
        foreach (var hit in recent) {
            json.Object();
            // Age of each hit in seconds, clamped at zero.
            json.N("dt", Math.Max(0, now - hit.Time));
            json.S("prefab", hit.Attacker.Prefab);
            json.I("stars", hit.Attacker.Stars);
            json.S("ht", hit.HitType);
            json.B("dot", hit.Dot);
            json.S("out", Outcomes[(int)hit.Outcome]);
            json.N("raw_total", hit.Total);
            json.N("hp_loss", hit.HpLoss);
            json.N("shield_absorbed", (double?)hit.Absorbed);
            json.EndObject();
        }
        json.EndArray();
        json.N("hp_max", max);
        json.N("shield_max", (double?)shieldMax);
        json.N("armor", (double?)armor);
        json.S("biome", biome);
        Finish();
        recent.Clear();
        PollTargets(now, true);
        if (fight != null) {
            // Within FightGap of the last event, the death ends the fight now with died set and
            // current health folded in. Otherwise the idle fight closes at its last event without
            // the death.
            if (now - fight.Last < FightGap) {
                fight.HpMin = Math.Min(fight.HpMin, player.GetHealth());
                CloseFight(now, stamp, true);
            } else CloseFight(fight.Last, fight.LastStamp, false);
        }
        Flush();
    }

    private static float Physical(HitData hit) =>
        hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;

    /// <summary>
    /// Maps the game's hit type to a coarse kind. Enemy and player hits split on the ranged flag,
    /// and the fire and ocean types plus the enum value right after AshlandsOcean count as aoe.
    /// Turret, stalactite and catapult hits count as projectile, and everything else falls back to
    /// the ranged flag.
    /// </summary>
    private static string HitKind(HitData hit) => hit.m_hitType switch {
        HitData.HitType.EnemyHit or HitData.HitType.PlayerHit => hit.m_ranged ? "projectile" : "melee",
        HitData.HitType.CinderFire or HitData.HitType.AshlandsOcean
            or HitData.HitType.AshlandsOcean + 1 => "aoe",
        HitData.HitType.Turret or HitData.HitType.Stalagtite or HitData.HitType.Catapult
            => "projectile",
        _ => hit.m_ranged ? "projectile" : "other",
    };

    // Missing remote damage may belong to a burn or poison that began earlier.
    private Actor ResolveAttacker(HitData hit, bool hasAttacker, Character attacker,
        out bool dot) {
        // There are three cases. A live attacker is described in full. An attacker ID that no
        // longer resolves to a character falls back to its ZDO prefab name, or else to an actor
        // with only IsPlayer null. No attacker at all is credited to a recent burning or poison
        // source.
        dot = false;
        if (attacker) return Describe(attacker);
        if (hasAttacker) {
            var missing = new Actor { IsPlayer = null };
            try {
                var zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
                // IsPlayer here depends only on whether the prefab is named Player.
                var prefab = zdo != null ? ZNetScene.instance?.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab) return new Actor {
                    Prefab = prefab.name,
                    IsPlayer = prefab.name == "Player",
                };
            } catch (Exception e) {
                Warn("attacker prefab", e);
            }
            return missing;
        }
        // Only the burning and poisoned hit types map to an ailment hash; any other type keeps 0
        // and skips the lookup.
        var hash = hit.m_hitType == HitData.HitType.Burning ? BurningHash
            : hit.m_hitType == HitData.HitType.Poisoned ? PoisonHash : 0;
        // Attribution to a source marks the hit as dot. With no recent source, the hit counts as
        // environmental, with IsPlayer false.
        if (hash != 0 && ailmentSources.TryGetValue(hash, out var source) &&
            Time.realtimeSinceStartupAsDouble - source.Time <= AilmentMemory) {
            dot = true;
            return source.Actor;
        }
        return new Actor { IsPlayer = false };
    }

    /// <summary>
    /// Creates the capture for an incoming hit and makes it the innermost one. It returns null for
    /// a null hit; rpc separates the RPC_Damage path from direct ApplyDamage calls.
    /// </summary>
    private HitCapture StartHit(Player player, HitData hit, bool rpc) {
        if (hit == null) return null;
        var total = hit.GetTotalDamage();
        // Some valid damage RPCs omit the optional attacker while carrying fixed damage.
        var hasAttacker = hit.HaveAttacker();
        if (!hasAttacker && total == 0) return null;
        var attacker = hasAttacker ? hit.GetAttacker() : null;
        // Health before and after both start at the current value; HealthHook replaces them once
        // damage is applied.
        var hp = player.GetHealth();
        var sample = new HitCapture {
            Parent = incoming,
            Data = hit,
            Time = Time.realtimeSinceStartupAsDouble,
            Stamp = Stamp(),
            Attacker = ResolveAttacker(hit, hasAttacker, attacker, out var dot),
            Dot = dot,
            AttackerId = attacker ? attacker.GetZDOID() : ZDOID.None,
            Kind = HitKind(hit),
            HitType = hit.m_hitType.ToString(),
            Pos = player.transform.position,
            HpBefore = hp,
            HpAfter = hp,
            HpMax = player.GetMaxHealth(),
            ShieldBefore = SafePov("shield current", ShieldCurrent),
            ShieldMax = SafePov("shield max", ShieldMax),
            ShieldAbsorbed = 0,
            Dodge = rpc && hit.m_dodgeable && !player.IsDead() && hp > 0 &&
                player.IsDodgeInvincible(),
        };
        ReadAmounts(sample, hit);
        // Attach only this incoming hit, then remember the attacker for later
        // mortality. An outgoing child packet cannot overwrite the ailment source.
        if (rpc && attacker && (hit.m_statusEffectHash == BurningHash ||
            hit.m_statusEffectHash == PoisonHash)) {
            ailmentSources[hit.m_statusEffectHash] = (sample.Attacker, sample.Time);
        }
        incoming = sample;
        return sample;
    }

    /// <summary>
    /// Elem is the sum of fire, frost and lightning, while spirit and poison are kept separate.
    /// ScaledHitHook calls this again to overwrite the amounts from the scaled copy.
    /// </summary>
    private static void ReadAmounts(HitCapture sample, HitData hit) {
        sample.Total = hit.GetTotalDamage();
        sample.Phys = Physical(hit);
        sample.Elem = hit.m_damage.m_fire + hit.m_damage.m_frost +
            hit.m_damage.m_lightning;
        sample.Spirit = hit.m_damage.m_spirit;
        sample.Poison = hit.m_damage.m_poison;
    }

    /// <summary>
    /// Reference identity, not value, decides whether a HitData belongs to the innermost capture;
    /// any other object, such as an outgoing hit, gives null.
    /// </summary>
    private static HitCapture Match(HitData hit) =>
        ReferenceEquals(incoming?.Data, hit) ? incoming : null;

    /// <summary>
    /// Returns without writing once recording has stopped, so a hit that finishes after shutdown is
    /// dropped.
    /// </summary>
    private void CompleteHit(HitCapture hit) {
        if (!recording) return;
        // Picks one outcome by priority: evaded, then parried, blocked, glancing and plain hit. A
        // failed evasion read counts as not evaded.
        var outcome = hit.Dodge || SafePov("evasion marker", hit.Data,
                hit => WasEvaded(hit)) == true ? Outcome.Evaded
            : hit.Parried ? Outcome.Parried
            : hit.Blocked ? Outcome.Blocked
            : hit.Glancing ? Outcome.Glancing
            : Outcome.Hit;
        Begin("hit", hit.Stamp);
        json.Object("atk");
        WriteActor(hit.Attacker);
        json.B("player", hit.Attacker.IsPlayer);
        json.EndObject();
        json.S("kind", hit.Kind);
        json.S("ht", hit.HitType);
        json.B("dot", hit.Dot);
        json.S("out", Outcomes[(int)outcome]);
        json.Object("raw");
        json.N("total", hit.Total);
        json.N("phys", hit.Phys);
        json.N("elem", hit.Elem);
        json.N("spirit", hit.Spirit);
        json.N("poison", hit.Poison);
        json.EndObject();
        json.N("raw_base", hit.BaseTotal);
        json.N("after_block", hit.AfterBlock);
        // Written as an object only when the armor step ran; otherwise the key is null.
        if (hit.AfterArmor != null) {
            json.Object("after_armor");
            json.N("total", hit.AfterArmor);
            json.N("phys", hit.AfterArmorPhys);
            json.EndObject();
        } else json.Null("after_armor");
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
        // Fight and death bookkeeping happen after the record is written, using the same chosen
        // outcome.
        NoteIncoming(hit, outcome);
    }

    /// <summary>
    /// Returns the current RPC frame's capture only for the local player, and only when the hit is
    /// a different HitData object from the one already tracked. This is how the later RPC_Damage
    /// prefixes notice a copied hit.
    /// </summary>
    private static HitCapture FrameCapture(Character target, HitData hit) =>
        hit != null && target == Player.m_localPlayer &&
        rpcFrame?.Capture is {} current && !ReferenceEquals(current.Data, hit) ? current : null;

    /// <summary>
    /// Binds three admin-only settings and reads the PoV plugin's version.
    /// </summary>
    private void Awake() {
        instance = this;
        collect = Config.Bind("Telemetry", "Collect", true, new ConfigDescription(
            "Collect combat telemetry. In multiplayer the server controls this setting.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        retentionDays = Config.Bind("Telemetry", "Retention days", 30, new ConfigDescription(
            "Server only. Keep this many calendar days of telemetry, including today.",
            new AcceptableValueRange<int>(1, 36500),
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
        maxFileMb = Config.Bind("Telemetry", "Max file MB", 20, new ConfigDescription(
            "Server only. Maximum size in MiB per player label per day.",
            new AcceptableValueRange<int>(1, 1024),
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PovGuid, out var pov))
            povVersion = pov.Metadata.Version.ToString();

        harmony = new Harmony(Guid);
        // Each nested non-public type marked with HarmonyPatch is patched separately, so one
        // failed patch only logs a warning and the others still install.
        foreach (var type in GetType().GetNestedTypes(BindingFlags.NonPublic))
            if (Attribute.IsDefined(type, typeof(HarmonyPatch))) {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Warn("install " + type.Name, e); }
            }
    }

    /// <summary>
    /// StopSession gets a chance to write and flush before the patches are removed.
    /// </summary>
    private void OnDestroy() {
        try {
            StopSession();
        } catch (Exception e) { Warn("plugin shutdown", e); }
        harmony.UnpatchSelf();
        instance = null;
    }

    /// <summary>
    /// Per-frame driver, idle until Connect has set routed. It keeps the handshake moving, starts a
    /// session once the player is alive and stops collection as soon as it is no longer allowed.
    /// Exceptions are logged once per site.
    /// </summary>
    private void Update() {
        try {
            if (shuttingDown || routed == null) return;
            var net = ZNet.instance;
            if (!net) return;
            var now = Time.realtimeSinceStartupAsDouble;
            // The server republishes Collect changes, while a client advances its hello and ready
            // handshake.
            if (net.IsServer()) PublishCollect(net);
            else CheckRemote(net, now);
            var player = Player.m_localPlayer;
            if (!recording && player && !player.IsDead()) PreparePlayer(player, now);
            if (!recording) return;
            // When collection becomes disallowed mid-session, buffered records are discarded
            // instead of flushed.
            if (!Allowed(net)) {
                DiscardRecording();
                return;
            }
            PollTargets(now);
            if (fight != null && now - fight.Last >= FightGap)
                CloseFight(fight.Last, fight.LastStamp, false);
            if (player && !player.IsDead()) {
                // A respawn snapshot writes at once but only reschedules when the interval itself
                // was due, so respawning does not push back the periodic snapshot.
                if (snapshotPending || now >= nextSnapshot) {
                    snapshotPending = false;
                    if (now >= nextSnapshot) nextSnapshot = now + SnapshotInterval;
                    Snapshot(player);
                }
            }
            if (now >= nextFlush) Flush();
        } catch (Exception e) { Warn("update", e); }
    }

    /// <summary>
    /// Computes the label and world hash once per connection, then starts recording if allowed. A
    /// player ID of 0 means the player is not ready yet, and a later call retries.
    /// </summary>
    private void PreparePlayer(Player player, double now) {
        if (shuttingDown || routed == null || !ZNet.instance || player.IsDead()) return;
        if (label == null) {
            var id = player.GetPlayerID();
            if (id == 0) return;
            label = PlayerLabel(id);
            var name = ZNet.instance.GetWorldName();
            // An empty world name gives null; otherwise the result is an eight-hex-digit tag of
            // the prefixed name.
            worldHash = string.IsNullOrEmpty(name)
                ? null : HashTag("PoVBalanceLog:world:" + name);
            Logger.LogInfo("PoVBalanceLog: your label is " + label);
        }
        if (recording || !Allowed(ZNet.instance)) return;
        recording = true;
        nextFlush = now + FlushInterval;
        // The session start record goes first, so it comes before the first snapshot in the
        // buffer.
        WriteSession("start");
        nextSnapshot = now + SnapshotInterval;
        Snapshot(player);
    }

    // The server and dedicated server host are authoritative after the RPC handshake.
    private bool Allowed(ZNet net) {
        // On a client nothing is allowed while the handshake is pending, and that state is not
        // logged. Otherwise collection needs local Collect set plus being the server or having an
        // Enabled reply.
        if (!net.IsServer() && remote == Remote.Pending) return false;
        if (collect.Value && (net.IsServer() || remote == Remote.Enabled)) return true;
        // The first refusal per connection logs whether the server lacks a receiver or collection
        // is switched off.
        if (!unavailableLogged) {
            unavailableLogged = true;
            Logger.LogInfo(remote == Remote.Missing
                ? "PoVBalanceLog: server has no telemetry receiver; collection disabled."
                : "PoVBalanceLog: collection disabled (Collect=false).");
        }
        return false;
    }

    /// <summary>
    /// Runs at most once until Connect resets shuttingDown. The finally always discards recording
    /// state, even if writing throws.
    /// </summary>
    private void StopSession() {
        if (shuttingDown) return;
        shuttingDown = true;
        try {
            // Only an allowed, recording session writes its closing records: a forced poll, the
            // open fight closed at the current time, the stop record and a flush.
            if (recording && ZNet.instance && Allowed(ZNet.instance)) {
                var now = Time.realtimeSinceStartupAsDouble;
                PollTargets(now, true);
                if (fight != null) CloseFight(now, Stamp(), false);
                WriteSession("stop");
                Flush();
            }
        } finally {
            DiscardRecording();
        }
    }

    /// <summary>
    /// Drops unflushed records and per-session combat state. The label, handshake state and ailment
    /// sources are kept.
    /// </summary>
    private void DiscardRecording() {
        recording = snapshotPending = false;
        json.Clear();
        fight = null;
        recent.Clear();
        targets.Clear();
        endedTargets.Clear();
        lostTargets.Clear();
        nextTargetPoll = 0;
    }

    /// <summary>
    /// The world value is a hash tag, never the plain world name.
    /// </summary>
    private void WriteSession(string action) {
        Begin("session", Stamp());
        json.S("event", action);
        json.S("world", worldHash);
        json.B("server", remoteDedicated);
        Finish();
    }

    /// <summary>
    /// Opens a record with a fixed envelope in which v comes first, then t and later p.
    /// HasRecordEnvelope on the server depends on that order, so it must not change.
    /// </summary>
    private void Begin(string type, double ts) {
        json.Begin();
        json.I("v", 1);
        json.S("t", type);
        json.N("ts", ts);
        json.S("p", label);
        json.S("mod", Version);
        json.S("pov", povVersion);
    }

    /// <summary>
    /// Finishing a record can trigger a flush, so callers may see the buffer emptied after any
    /// Finish.
    /// </summary>
    private void Finish() {
        json.Finish();
        if (json.Length >= FlushChars) Flush();
    }

    /// <summary>
    /// Ticks are 100 nanoseconds, so dividing the offset-adjusted ticks by ten million gives wall
    /// clock seconds with a fractional part.
    /// </summary>
    private static double Stamp() =>
        (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000.0;

    // SHA256 keeps the public label stable across Unity/.NET hash implementations.
    private static string PlayerLabel(long id) =>
        "p-" + HashTag("PoVBalanceLog:" + id.ToString(Invariant));

    /// <summary>
    /// Returns the first four SHA-256 bytes as eight lowercase hex digits, high nibble first; for
    /// example, a first byte of 0xA7 gives a7.
    /// </summary>
    private static string HashTag(string text) {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Utf8.GetBytes(text));
        var chars = new char[8];
        for (var i = 0; i < 4; i++) {
            chars[i * 2] = "0123456789abcdef"[hash[i] >> 4];
            chars[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0xf];
        }
        return new string(chars);
    }

    /// <summary>
    /// Sites that have already logged. Each site warns only once for the plugin's lifetime, so
    /// repeated failures stay quiet.
    /// </summary>
    private readonly HashSet<string> warnings = new();

    private void Warn(string site, Exception error) {
        if (warnings.Add(site))
            Logger.LogWarning($"PoVBalanceLog: {site}: {error.GetType().Name}: " +
                $"{error.Message}");
    }

    /// <summary>
    /// CallerMemberName makes the hook method's name the warning site, and nothing is logged while
    /// instance is null.
    /// </summary>
    private static void PatchWarning(Exception error,
        [CallerMemberName] string site = null) => instance?.Warn(site, error);

    /// <summary>
    /// Turns an exception from a PoV read into null plus a one-time warning; that null then writes
    /// as JSON null.
    /// </summary>
    private T? SafePov<T>(string site, Func<T> read) where T : struct {
        try { return read(); } catch (Exception e) { Warn(site, e); return null; }
    }

    private T? SafePov<TArg, T>(string site, TArg arg, Func<TArg, T> read)
        where T : struct {
        try { return read(arg); } catch (Exception e) { Warn(site, e); return null; }
    }

    // Reads the active PoV mechanic; zero is an honest state, not missing data.
    private static float ShieldCurrent() => PassiveTree.EnergyShield.Current;
    private static float ShieldMax() => PassiveTree.EnergyShield.Max;
    private static bool WasEvaded(HitData hit) => PassiveTree.Evasion.WasEvaded(hit);
    /// <summary>
    /// Current stats may be null when there is no progress, and the rating call receives that null.
    /// </summary>
    private static float EvasionRating(Player player) => PassiveTree.Evasion.Rating(
        player, PassiveTree.Progress.Current?.Stats);
    /// <summary>
    /// Gives zero when there is no current progress; Snapshot writes zero or less as null.
    /// </summary>
    private static int Level() => PassiveTree.Progress.Current?.Level ?? 0;

    /// <summary>
    /// Body armor scaled by the PoV armor factor for the current stats.
    /// </summary>
    private static float EffectiveArmor(Player player) =>
        player.GetBodyArmor() * PassiveTree.ArmorEffect.Factor(
            PassiveTree.Progress.Current?.Stats);

    /// <summary>
    /// Estimates maximum health without food. The flat bonus is added to base food HP, the
    /// multiplier is applied as one plus its sum and again as MulOf, and food reduction is clamped
    /// to between 0 and 0.9. For example, base 25, flat 15, multiplier 0.2, MulOf 1 and reduction
    /// 0.5 give 40 × 1.2 × 0.5 = 24.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float WithoutFood(Player player) {
        var baseMax = player.GetBaseFoodHP();
        var stats = PassiveTree.Progress.Current?.Stats;
        if (stats == null) return baseMax;
        // The NoSustenance stat fixes the result at 1 whatever the other stats are.
        if (stats.Has(PassiveTree.Stat.NoSustenance)) return 1;
        return (baseMax + stats.Get(PassiveTree.Stat.MaxHealth)) *
            (1 + stats.Get(PassiveTree.Stat.MaxHealthMult)) *
            stats.MulOf(PassiveTree.Stat.MaxHealthMult) *
            (1 - Mathf.Clamp(stats.Get(PassiveTree.Stat.FoodReduction), 0, 0.9f));
    }

    /// <summary>
    /// Gives null for a null item or one without a drop prefab.
    /// </summary>
    private static string ItemPrefab(ItemDrop.ItemData item) =>
        item?.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;

    /// <summary>
    /// Writes a snap record of current stats, equipped gear, active food and biome.
    /// </summary>
    private void Snapshot(Player player) {
        var level = SafePov("player level", Level);
        var max = player.GetMaxHealth();
        var foods = player.GetFoods();
        // With no food eaten, base health is simply the current maximum; otherwise WithoutFood
        // estimates it.
        var foodBase = foods.Count == 0
            ? max
            : SafePov("health without food", player,
                player => WithoutFood(player));
        var armor = SafePov("body armor", player, player => EffectiveArmor(player));
        var evasion = SafePov("evasion rating", player, player => EvasionRating(player));
        var shieldMax = SafePov("shield max", ShieldMax);
        var stamina = player.GetMaxStamina();
        var eitr = player.GetMaxEitr();
        var gear = player.GetInventory().GetEquippedItems();
        var biome = GetBiome(player);
        Begin("snap", Stamp());
        // A level of zero or below, or a failed read, writes null.
        json.I("lvl", level is > 0 ? level : null);
        json.N("hp_max", max);
        json.N("hp_base", foodBase);
        json.N("armor", armor);
        json.N("evasion", evasion);
        json.N("shield_max", shieldMax);
        json.N("stamina_max", stamina);
        json.N("eitr_max", eitr);
        json.Array("gear");
        foreach (var item in gear) {
            var prefab = ItemPrefab(item);
            // Each gear entry is prefab:quality, such as prefab:3 for a quality 3 item, or null
            // when the item has no prefab.
            json.S(prefab == null ? null
                : prefab + ":" + item.m_quality.ToString(Invariant));
        }
        json.EndArray();
        json.Array("food");
        foreach (var food in foods) json.S(ItemPrefab(food.m_item));
        json.EndArray();
        json.S("biome", biome);
        Finish();
    }

    /// <summary>
    /// Counts the start of an equip or unequip call only for the recording, living local player. It
    /// returns the plugin so the hook can keep it as state; null means the finalizer will not call
    /// LeaveEquipment, which keeps the depth balanced.
    /// </summary>
    private static Plugin EnterEquipment(Humanoid character) {
        var instance = Plugin.instance;
        if (instance == null || !instance.recording || character != Player.m_localPlayer ||
            character.IsDead()) return null;
        instance.equipmentDepth++;
        return instance;
    }

    private void LeaveEquipment(Humanoid character) {
        // Only the outermost call, once depth is back to 0, resets the flag and snapshots, so
        // nested equip calls inside one outer call produce a single snapshot.
        if (--equipmentDepth != 0 || !equipmentChanged) return;
        equipmentChanged = false;
        if (recording && character == Player.m_localPlayer && !character.IsDead())
            Snapshot((Player)character);
    }

    private static string LogRoot => Path.Combine(Paths.BepInExRootPath, Name);

    // Reconnects reset per-server writing state while daily file caps remain memory only.
    private void Connect(ZNet net) {
        // The same routed instance means this network session is already set up.
        if (routed == ZRoutedRpc.instance) return;
        // The previous session is closed out first, while its label and routed RPC are still in
        // place.
        StopSession();
        routed = ZRoutedRpc.instance;
        if (routed == null) return;
        // Every per-server field is reset, and remote goes back to Pending until the new server
        // answers.
        label = worldHash = null;
        reportedWrite = shuttingDown = remoteDedicated = unavailableLogged = false;
        helloDeadline = 0;
        remote = Remote.Pending;
        receivers.Clear();
        publishedCollect = collect.Value;
        // Handlers are registered on both sides; each handler checks for itself whether it is
        // running as server or client.
        routed.Register(HelloRpc, new Action<long>(OnHello));
        routed.Register<bool, bool>(ReadyRpc, OnReady);
        routed.Register<ZPackage>(BatchRpc, OnBatch);
        // The server prunes old day folders once per network start.
        if (net.IsServer()) {
            Prune();
            Logger.LogInfo("PoVBalanceLog: server receiver ready; Collect=" +
                collect.Value + ".");
        }
    }

    /// <summary>
    /// Client side. Once the server peer is ready, it sends one hello and starts a FlushInterval
    /// timeout. If no ready reply arrives before then, the server counts as Missing; a later reply
    /// can still change that.
    /// </summary>
    private void CheckRemote(ZNet net, double now) {
        if (remote != Remote.Pending) return;
        if (helloDeadline == 0) {
            var peer = net.GetServerPeer();
            if (peer == null || !peer.IsReady()) return;
            helloDeadline = now + FlushInterval;
            routed.InvokeRoutedRPC(peer.m_uid, HelloRpc);
            return;
        }
        if (now >= helloDeadline) remote = Remote.Missing;
    }

    /// <summary>
    /// Server side. It registers a ready peer as a receiver, keeping any cached label, and answers
    /// with Collect and whether this is a dedicated server.
    /// </summary>
    private void OnHello(long sender) {
        try {
            var net = ZNet.instance;
            if (!net || !net.IsServer()) return;
            var peer = net.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return;
            if (!receivers.ContainsKey(peer)) receivers.Add(peer, new PeerLabel());
            Reply(net, peer);
        } catch (Exception e) { Warn("RPC hello", e); }
    }

    private void Reply(ZNet net, ZNetPeer peer) => routed.InvokeRoutedRPC(
        peer.m_uid, ReadyRpc, collect.Value, net.IsDedicated());

    // Runtime configuration is server-owned and reaches clients through this edge.
    private void PublishCollect(ZNet net) {
        // Changes are pushed only to receivers that are ready at that moment.
        if (publishedCollect == collect.Value) return;
        publishedCollect = collect.Value;
        foreach (var peer in receivers.Keys)
            if (peer.IsReady()) Reply(net, peer);
    }

    /// <summary>
    /// Accepted only on a client and only from the server peer. Confirmation is logged on the first
    /// enabled reply after Pending or Missing, and later toggles only update remote.
    /// </summary>
    private void OnReady(long sender, bool enabled, bool dedicated) {
        try {
            var net = ZNet.instance;
            if (!net || net.IsServer() || net.GetServerPeer()?.m_uid != sender) return;
            var announce = remote is Remote.Pending or Remote.Missing;
            remote = enabled ? Remote.Enabled : Remote.Disabled;
            remoteDedicated = dedicated;
            if (announce && enabled) Logger.LogInfo("PoVBalanceLog: server telemetry receiver confirmed.");
        } catch (Exception e) { Warn("RPC ready", e); }
    }

    /// <summary>
    /// The timer is reset first, so every path reschedules the next flush. Without permission the
    /// buffer is discarded.
    /// </summary>
    private void Flush() {
        nextFlush = Time.realtimeSinceStartupAsDouble + FlushInterval;
        if (json.Length == 0) return;
        var net = ZNet.instance;
        if (!net || !Allowed(net)) { json.Clear(); return; }
        // The server appends its own records directly under its own label.
        if (net.IsServer()) {
            Append(label, json.Drain());
            return;
        }
        var peer = net.GetServerPeer();
        // When the server peer is not ready, the buffer is kept for the next attempt.
        if (peer == null || !peer.IsReady()) return;
        var package = new ZPackage();
        package.Write(label);
        package.Write(json.Drain());
        // The buffer is already drained here, so the records in an oversized package are not kept.
        if (package.Size() <= MaxWireBytes)
            routed.InvokeRoutedRPC(peer.m_uid, BatchRpc, package);
        else Warn("batch size", new InvalidDataException(
            "A record exceeds the telemetry packet limit."));
    }

    // Clients supply a label claim; the server verifies the sender's persistent player ID.
    private void OnBatch(long sender, ZPackage batch) {
        // Drops the batch on a non-server, with Collect off, for a package over the size limit, or
        // from a peer that never sent a hello.
        try {
            var net = ZNet.instance;
            if (!net || !net.IsServer() || !collect.Value || batch == null ||
                batch.Size() > MaxWireBytes) return;
            var peer = net.GetPeer(sender);
            if (peer == null || !receivers.TryGetValue(peer, out var last)) return;
            // The player ID comes from the peer, or else from its character's ZDO; with neither,
            // the batch is dropped.
            var id = peer.m_playerID;
            if (id == 0)
                id = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0;
            if (id == 0) return;
            // The label is recomputed only when the verified ID changes.
            if (last.Id != id) {
                last.Label = PlayerLabel(id);
                last.Id = id;
            }
            // The claimed label must match the server's own, the package must hold exactly two
            // strings, and every line must carry that label before anything is appended.
            if (batch.ReadString() != last.Label) return;
            var lines = batch.ReadString();
            if (batch.GetPos() != batch.Size() || !HasRecordEnvelope(lines, last.Label)) return;
            Append(last.Label, lines);
        } catch (Exception e) { Warn("RPC batch", e); }
    }

    /// <summary>
    /// Checks that each line ends with a newline, starts with the v and t prefix written by Begin,
    /// ends with a closing brace and has a p value equal to playerLabel. Empty input, a missing
    /// final newline or any carriage return fails the check.
    /// </summary>
    private static bool HasRecordEnvelope(string lines, string playerLabel) {
        const string Prefix = "{\"v\":1,\"t\":\"";
        if (lines.Length == 0 || lines[lines.Length - 1] != '\n' ||
            lines.IndexOf('\r') >= 0) return false;
        var start = 0;
        while (start < lines.Length) {
            var end = lines.IndexOf('\n', start);
            // The line must be longer than the prefix so there is room for a type after it.
            if (end - start <= Prefix.Length || lines[end - 1] != '}' ||
                string.CompareOrdinal(lines, start, Prefix, 0, Prefix.Length) != 0)
                return false;
            // The search starts after the prefix and stays inside the current line, so a p field
            // on another line cannot satisfy this one.
            var attribute = lines.IndexOf(",\"p\":\"",
                start + Prefix.Length, end - start - Prefix.Length, StringComparison.Ordinal);
            if (attribute < 0) return false;
            attribute += ",\"p\":\"".Length;
            // The greater-or-equal test keeps the closing quote inside the line, and that quote
            // rules out a longer value that only starts with the label.
            if (attribute + playerLabel.Length >= end ||
                lines[attribute + playerLabel.Length] != '"' ||
                string.CompareOrdinal(lines, attribute, playerLabel, 0, playerLabel.Length) != 0)
                return false;
            start = end + 1;
        }
        return true;
    }

    /// <summary>
    /// Appends whole lines to today's file for a label. Once the label has been capped, further
    /// records for it are skipped until the local date changes.
    /// </summary>
    private void Append(string playerLabel, string lines) {
        try {
            var date = DateTime.Today;
            if (previousFileDate != date) { previousFileDate = date; capped.Clear(); }
            if (capped.Contains(playerLabel)) return;
            var day = Path.Combine(LogRoot, date.ToString(DateFormat, Invariant));
            Directory.CreateDirectory(day);
            var wrote = false;
            using (var stream = new FileStream(
                Path.Combine(day, playerLabel + ".jsonl"), FileMode.Append,
                FileAccess.Write, FileShare.Read)) {
                // Room is counted in bytes against the configured size in MiB.
                var room = (long)maxFileMb.Value * 1024 * 1024 - stream.Length;
                var bytes = Utf8.GetBytes(lines);
                var write = bytes.Length;
                if (write > room) {
                    // Writes only the complete lines that fit; for example, 100 bytes of room with
                    // a newline at index 60 writes 61 bytes. With no room, or no newline in range,
                    // it writes nothing.
                    write = (int)(room > 0 ? Array.LastIndexOf(bytes, (byte)'\n', (int)(room - 1)) : -1) + 1;
                    if (capped.Add(playerLabel)) Logger.LogWarning(
                        $"PoVBalanceLog: daily file cap reached for {playerLabel} on {date.ToString(DateFormat, Invariant)}; dropping further records.");
                }
                if (write > 0) {
                    stream.Write(bytes, 0, write);
                    wrote = true;
                }
            }
            // The first successful write per connection logs the folder.
            if (wrote && !reportedWrite) {
                reportedWrite = true;
                Logger.LogInfo("PoVBalanceLog: telemetry written under " + day + ".");
            }
        } catch (Exception e) { Warn("file append", e); }
    }

    /// <summary>
    /// Deletes day folders older than the retention window, counting today as the first day; with
    /// 30 days, the oldest folder kept is 29 days before today. Names that do not parse and reparse
    /// points are skipped.
    /// </summary>
    private void Prune() {
        try {
            var oldest = DateTime.Today.AddDays(1 - retentionDays.Value);
            if (!Directory.Exists(LogRoot)) return;
            foreach (var directory in Directory.EnumerateDirectories(LogRoot)) {
                if (!DateTime.TryParseExact(Path.GetFileName(directory), DateFormat,
                    Invariant, System.Globalization.DateTimeStyles.None, out var date) ||
                    date >= oldest ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                Directory.Delete(directory, true);
            }
        } catch (Exception e) { Warn("retention", e); }
    }

    /// <summary>
    /// Indexed by Outcome, so the order must match the enum.
    /// </summary>
    private static readonly string[] Outcomes =
        { "evaded", "blocked", "parried", "glancing", "hit" };
    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Minimal JSON line writer over one StringBuilder, where complete marks the end of the last
    /// finished record. Delimit inserts commas by looking at the previous character, so keys and
    /// values only need to be written in order.
    /// </summary>
    private sealed class JsonLines {
        private readonly StringBuilder text = new(4096);
        private int complete;
        public int Length => complete;

        public void Begin() {
            // Cutting back to complete drops a record left half-written, for example by an
            // exception between Begin and Finish.
            text.Length = complete;
            text.Append('{');
        }

        public void Finish() {
            text.Append("}\n");
            complete = text.Length;
        }

        /// <summary>
        /// Returns only finished records and empties the buffer.
        /// </summary>
        public string Drain() {
            var lines = text.ToString(0, complete);
            Clear();
            return lines;
        }

        public void Clear() { text.Clear(); complete = 0; }

        public void Object(string key) { Name(key); text.Append('{'); }
        public void Object() { Delimit(); text.Append('{'); }
        public void EndObject() => text.Append('}');
        public void Array(string key) { Name(key); text.Append('['); }
        public void EndArray() => text.Append(']');

        public void S(string key, string value) { Name(key); Quote(value); }
        public void S(string value) { Delimit(); Quote(value); }
        public void N(string key, double? value) { Name(key); Number(value); }
        public void N(double value) { Delimit(); Number(value); }
        public void I(string key, int? value) {
            Name(key);
            text.Append(value?.ToString(Invariant) ?? "null");
        }
        public void B(string key, bool? value) {
            Name(key);
            text.Append(value == null ? "null" : value.Value ? "true" : "false");
        }
        public void Null(string key) { Name(key); text.Append("null"); }
        public void Strings(string key, string[] values) {
            if (values == null) { Null(key); return; }
            Array(key);
            foreach (var value in values) S(value);
            EndArray();
        }

        private void Delimit() {
            // Assumes the text is not empty, which holds because every value is written after
            // Begin has opened a brace.
            var last = text[text.Length - 1];
            if (last != '{' && last != '[') text.Append(',');
        }

        private void Name(string name) {
            Delimit();
            text.Append('"').Append(name).Append("\":");
        }

        private void Number(double? value) {
            text.Append(value.HasValue && !double.IsNaN(value.Value) &&
                !double.IsInfinity(value.Value)
                ? value.Value.ToString("0.0", Invariant) : "null");
        }

        private void Quote(string value) {
            if (value == null) { text.Append("null"); return; }
            text.Append('"');
            foreach (var c in value) {
                if (c == '"') { text.Append("\\\""); continue; }
                if (c == '\\') { text.Append("\\\\"); continue; }
                if (c < 0x20 || char.IsSurrogate(c)) {
                    text.Append("\\u").Append("0123456789abcdef"[c >> 12])
                        .Append("0123456789abcdef"[(c >> 8) & 0xf])
                        .Append("0123456789abcdef"[(c >> 4) & 0xf])
                        .Append("0123456789abcdef"[c & 0xf]);
                } else text.Append(c);
            }
            text.Append('"');
        }
    }

    /// <summary>
    /// After the local player spawns, this requests a snapshot if a session is recording; otherwise
    /// it tries to start one.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class SpawnHook {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterSpawn(Player __instance) {
            try {
                var instance = Plugin.instance;
                if (instance == null || __instance != Player.m_localPlayer) return;
                if (instance.recording) instance.snapshotPending = true;
                else instance.PreparePlayer(__instance, Time.realtimeSinceStartupAsDouble);
            } catch (Exception e) { PatchWarning(e); }
        }
    }
    /// <summary>
    /// Stops the session first among prefixes, before the game's shutdown runs.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
    private static class GameShutdownHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void BeforeGameShutdown() {
            try { instance?.StopSession(); } catch (Exception e) { PatchWarning(e); }
        }
    }
    /// <summary>
    /// The same stop runs before the network shuts down, and StopSession's own guard keeps the two
    /// hooks from writing twice.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
    private static class NetStopHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void BeforeNetworkStop() {
            try { instance?.StopSession(); } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// The prefix counts the call. The postfix flags a change only when EquipItem returned true and
    /// the item is now equipped. The finalizer leaves even if the method threw, so the depth stays
    /// balanced.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class EquipHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void BeforeEquip(Humanoid __instance, out Plugin __state) {
            __state = null;
            try { __state = EnterEquipment(__instance); }
            catch (Exception e) { PatchWarning(e); }
        }
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item,
            bool __result, Plugin __state) {
            try {
                if (__state != null && __result && item != null &&
                    __instance.IsItemEquiped(item)) __state.equipmentChanged = true;
            } catch (Exception e) { PatchWarning(e); }
        }
        [HarmonyFinalizer, HarmonyPriority(Priority.Last), HarmonyAfter(PovGuid)]
        private static void FinishEquip(Humanoid __instance, Plugin __state) {
            try { __state?.LeaveEquipment(__instance); } catch (Exception e) { PatchWarning(e); }
        }
    }

    private struct UnequipState {
        public Plugin Log;
        public bool Equipped;
    }

    /// <summary>
    /// Remembers whether the item was equipped before the call and flags a change if it is not
    /// equipped afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    private static class UnequipHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void BeforeUnequip(Humanoid __instance, ItemDrop.ItemData item,
            out UnequipState __state) {
            __state = default;
            try {
                if (item == null) return;
                __state.Log = EnterEquipment(__instance);
                if (__state.Log != null) __state.Equipped = __instance.IsItemEquiped(item);
            } catch (Exception e) { PatchWarning(e); }
        }
        [HarmonyFinalizer, HarmonyPriority(Priority.Last), HarmonyAfter(PovGuid)]
        private static void FinishUnequip(Humanoid __instance, ItemDrop.ItemData item,
            UnequipState __state) {
            var log = __state.Log;
            if (log == null) return;
            try {
                // The inner finally makes LeaveEquipment run even when the equipped check throws.
                try {
                    if (__state.Equipped && !__instance.IsItemEquiped(item))
                        log.equipmentChanged = true;
                } finally { log.LeaveEquipment(__instance); }
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Server cache of a receiver's verified player ID and the label derived from it.
    /// </summary>
    private sealed class PeerLabel {
        public long Id;
        public string Label;
    }
    /// <summary>
    /// Forgets a disconnecting peer so later batches from it are refused.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class DisconnectHook {
        [HarmonyPostfix]
        private static void AfterPeerDisconnect(ZNetPeer peer) {
            try { instance?.receivers.Remove(peer); } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Each new ZNet runs Connect, which resets state and registers handlers on the new routed RPC.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class NetStartHook {
        [HarmonyPostfix]
        private static void AfterNetworkStart(ZNet __instance) {
            try { instance?.Connect(__instance); } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Only damage whose attacker is the local player and whose target is someone else counts as
    /// outgoing. The prefix runs last among prefixes, so it sees the damage other prefixes left.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class OutgoingHook {
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void BeforeOutgoing(Character __instance, HitData hit) {
            try {
                var instance = Plugin.instance;
                var player = Player.m_localPlayer;
                if (instance == null || !instance.recording || !player ||
                    __instance == player || hit == null || !hit.HaveAttacker() ||
                    hit.GetAttacker() != player) return;
                instance.NoteOutgoing(player, __instance, hit);
            } catch (Exception e) { PatchWarning(e); }
        }
    }
    /// <summary>
    /// Priority 800 matches Harmony's First priority, so the death record is written before
    /// default-priority prefixes run.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class DeathHook {
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void BeforeDeath(Player __instance) {
            try {
                var instance = Plugin.instance;
                if (instance != null && instance.recording && __instance == Player.m_localPlayer)
                    instance.NoteDeath(__instance);
            } catch (Exception e) { PatchWarning(e); }
        }
    }
    /// <summary>
    /// Counts a successful consumable during an active fight when its SE_Stats effect restores or
    /// regenerates health, stamina or eitr. Other items are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class PotionHook {
        [HarmonyPostfix]
        private static void AfterPotion(Player __instance, ItemDrop.ItemData item,
            bool __result) {
            try {
                var instance = Plugin.instance;
                if (instance == null || !instance.recording || !__result ||
                    __instance != Player.m_localPlayer ||
                    instance.fight == null ||
                    Time.realtimeSinceStartupAsDouble - instance.fight.Last >= FightGap) return;
                if (item?.m_shared.m_consumeStatusEffect is SE_Stats status &&
                    (status.m_healthUpFront > 0 || status.m_healthPerTick > 0 ||
                     status.m_healthOverTime > 0 || status.m_staminaUpFront > 0 ||
                     status.m_staminaOverTime > 0 || status.m_eitrUpFront > 0 ||
                     status.m_eitrOverTime > 0 || status.m_healthRegenMultiplier > 1 ||
                     status.m_staminaRegenMultiplier > 1 || status.m_eitrRegenMultiplier > 1))
                    instance.fight.Potions++;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Everything learned about one incoming hit while it moves through the damage pipeline. Data
    /// follows the HitData object currently in use so Match can find it, and nullable fields stay
    /// null when their step never ran. HpLoss and ShieldAbsorbed add up across repeated steps of
    /// the same hit.
    /// </summary>
    private sealed class HitCapture {
        public HitData Data;
        public HitCapture Parent;
        public Actor Attacker;
        public ZDOID AttackerId;
        public string Kind;
        public string HitType;
        public Vector3 Pos;
        public double Time, Stamp;
        public float Total, Phys, Elem, Spirit, Poison;
        public float HpLoss;
        public float? BaseTotal, HpBefore, HpAfter, HpMax;
        public float? ShieldBefore, ShieldMax, ShieldAbsorbed;
        public float? AfterBlock, AfterArmor, AfterArmorPhys;
        public float? Armor, Pen;
        public float? MeasuredArmor, MeasuredPen;
        public bool Dodge;
        public bool Glancing;
        public bool Blocking;
        public bool Blocked;
        public bool Parried;
        public bool Applied;
        public bool Dot;
    }

    /// <summary>
    /// One frame per RPC_Damage call on the local player, stacked through Outer, so FrameCapture
    /// still finds the capture after the hit object has been replaced.
    /// </summary>
    private sealed class RpcFrame {
        public HitCapture Capture;
        public RpcFrame Outer;
    }

    [ThreadStatic] private static RpcFrame rpcFrame;

    /// <summary>
    /// Priority 1800 and HarmonyBefore put this prefix ahead of PoV's, so health, shield and dodge
    /// are read before PoV changes the hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class IncomingHook {
        [HarmonyPrefix, HarmonyPriority(1800), HarmonyBefore(PovGuid)]
        private static void BeforeIncoming(Character __instance, HitData hit,
            out RpcFrame __state) {
            __state = null;
            try {
                var instance = Plugin.instance;
                var player = Player.m_localPlayer;
                if (instance == null || !instance.recording || !player ||
                    __instance != player || !player.IsOwner()) return;
                // The frame is pushed even when StartHit returns null, so the finalizer always
                // pops frames in order.
                __state = new RpcFrame {
                    Capture = instance.StartHit(player, hit, true),
                    Outer = rpcFrame,
                };
                rpcFrame = __state;
            } catch (Exception e) { PatchWarning(e); }
        }

        /// <summary>
        /// Restores the outer frame and the previous capture, then completes the hit, even when
        /// RPC_Damage threw.
        /// </summary>
        [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        private static void FinishIncoming(RpcFrame __state) {
            try {
                if (__state == null) return;
                rpcFrame = __state.Outer;
                var capture = __state.Capture;
                if (capture == null) return;
                incoming = capture.Parent;
                instance?.CompleteHit(capture);
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// When a new hit object appears, the capture follows it. Unless the hit was dodged or carries
    /// no damage, the earlier total becomes BaseTotal and the amounts are read again.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class ScaledHitHook {
        [HarmonyPrefix, HarmonyPriority(799)]
        private static void FollowScaledHit(Character __instance, HitData hit) {
            try {
                var capture = FrameCapture(__instance, hit);
                if (capture == null) return;
                // PoV scales a bound RPC copy; the surrounding owner RPC keeps this identity.
                capture.Data = hit;
                if (capture.Dodge || hit.GetTotalDamage() <= 0) return;
                capture.BaseTotal = capture.Total;
                ReadAmounts(capture, hit);
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Runs last among prefixes and points the capture at whatever HitData object reaches the
    /// original method.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class FinalHitHook {
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void FollowFinalHit(Character __instance, HitData hit) {
            try {
                var capture = FrameCapture(__instance, hit);
                if (capture != null) capture.Data = hit;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Marks the capture as being inside a block attempt and decides, before the call, whether the
    /// block timer falls inside the PoV parry window.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class BlockHook {
        /// <summary>
        /// Private field read by reflection. If it is not found, the prefix reports a missing-field
        /// warning through PatchWarning.
        /// </summary>
        private static readonly FieldInfo BlockTimer =
            AccessTools.Field(typeof(Humanoid), "m_blockTimer");

        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void BeforeBlock(Humanoid __instance, HitData hit,
            Character attacker, out bool __state) {
            __state = false;
            try {
                var capture = Match(hit);
                if (capture == null || __instance != Player.m_localPlayer) return;
                capture.Blocking = true;
                if (!attacker) return;
                // The left-hand item is checked before the weapon.
                var blocking = __instance.LeftItem ?? __instance.GetCurrentWeapon();
                // Only items with a timed block bonus above 1 can parry.
                if (blocking == null || blocking.m_shared.m_timedBlockBonus <= 1f) return;
                if (BlockTimer == null)
                    throw new MissingFieldException(typeof(Humanoid).Name,
                        "m_blockTimer");
                var timer = (float)BlockTimer.GetValue(__instance);
                // A timer of exactly -1 never counts as a parry.
                __state = timer != -1f &&
                    timer < PassiveTree.ParryWindow.Seconds(__instance);
            } catch (Exception e) { PatchWarning(e); }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter(PovGuid)]
        private static void AfterBlock(Humanoid __instance, HitData hit,
            bool __result, bool __state) {
            try {
                var capture = Match(hit);
                if (capture == null || __instance != Player.m_localPlayer) return;
                capture.AfterBlock = hit.GetTotalDamage();
                // A parry needs all three: BlockAttack returned true, BlockDamage marked the hit
                // as blocked, and the timer qualified.
                capture.Parried = __result && capture.Blocked && __state;
            } catch (Exception e) { PatchWarning(e); }
        }

        /// <summary>
        /// Blocking is cleared even when BlockAttack throws.
        /// </summary>
        [HarmonyFinalizer]
        private static void FinishBlock(Humanoid __instance, HitData hit) {
            try {
                var capture = Match(hit);
                if (capture != null && __instance == Player.m_localPlayer)
                    capture.Blocking = false;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Blocked is set only while BlockAttack is running for this capture, so a BlockDamage call
    /// anywhere else does not count.
    /// </summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.BlockDamage))]
    private static class BlockDamageHook {
        [HarmonyPostfix]
        private static void MarkSuccessfulBlock(HitData __instance) {
            try {
                var capture = Match(__instance);
                if (capture?.Blocking == true) capture.Blocked = true;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// A positive roll result marks the hit as glancing.
    /// </summary>
    [HarmonyPatch(typeof(PassiveTree.Glancing), nameof(PassiveTree.Glancing.Roll))]
    private static class GlancingHook {
        [HarmonyPostfix]
        private static void AfterGlancing(Character c, HitData hit, float __result) {
            try {
                var capture = Match(hit);
                if (capture != null && c == Player.m_localPlayer && __result > 0)
                    capture.Glancing = true;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Stores the armor value and PoV's pending penetration on every read while an incoming hit is
    /// open. ArmorHook copies them when the armor step starts, so only the latest read before that
    /// step counts.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    private static class BodyArmorHook {
        [HarmonyPostfix, HarmonyPriority(Priority.VeryLow)]
        private static void BeforePenetration(Player __instance, float __result) {
            try {
                if (incoming == null || __instance != Player.m_localPlayer) return;
                incoming.MeasuredArmor = __result;
                incoming.MeasuredPen = PassiveTree.ArmorPen.Pending;
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// When the armor step starts, this copies the measured armor and penetration; afterwards it
    /// stores the total and physical damage that remain.
    /// </summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor), typeof(float))]
    private static class ArmorHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void AtArmor(HitData __instance) {
            try {
                var capture = Match(__instance);
                if (capture == null) return;
                capture.Armor = capture.MeasuredArmor;
                capture.Pen = capture.MeasuredPen;
            } catch (Exception e) { PatchWarning(e); }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterArmor(HitData __instance) {
            try {
                var capture = Match(__instance);
                if (capture == null) return;
                capture.AfterArmor = __instance.GetTotalDamage();
                capture.AfterArmorPhys = Physical(__instance);
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Absorption is the drop in total damage across Absorb, never negative; for example, 50 before
    /// and 35 after adds 15. Several absorb calls for one hit add up.
    /// </summary>
    [HarmonyPatch(typeof(PassiveTree.EnergyShield), nameof(PassiveTree.EnergyShield.Absorb))]
    private static class ShieldHook {
        [HarmonyPrefix]
        private static void BeforeShield(HitData hit, out float? __state) {
            __state = null;
            try {
                if (Match(hit) != null) __state = hit.GetTotalDamage();
            } catch (Exception e) { PatchWarning(e); }
        }

        [HarmonyPostfix]
        private static void AfterShield(HitData hit, float? __state) {
            try {
                var capture = Match(hit);
                if (capture != null && __state != null)
                    capture.ShieldAbsorbed +=
                        Mathf.Max(0, __state.Value - hit.GetTotalDamage());
            } catch (Exception e) { PatchWarning(e); }
        }
    }

    /// <summary>
    /// Standalone marks a capture created here because no RPC capture matched; this hook completes
    /// only those.
    /// </summary>
    private struct ApplyState {
        public HitCapture Capture;
        public bool Standalone;
        public float Health;
    }

    /// <summary>
    /// The prefix reuses the matching capture or starts a non-RPC one. The postfix sets HpBefore
    /// only on the first application and HpAfter on every one, adding the health lost each time;
    /// for example, 100 to 90 and then 90 to 85 gives HpLoss 15 with HpBefore 100.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class HealthHook {
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyBefore(PovGuid)]
        private static void BeforeHealth(Character __instance, HitData hit,
            out ApplyState __state) {
            __state = default;
            try {
                var instance = Plugin.instance;
                var player = Player.m_localPlayer;
                if (instance == null || !instance.recording || !player ||
                    __instance != player || !player.IsOwner()) return;
                __state.Health = player.GetHealth();
                var attached = Match(hit);
                __state.Capture = attached ?? instance.StartHit(player, hit, false);
                __state.Standalone = attached == null;
            } catch (Exception e) { PatchWarning(e); }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterHealth(Character __instance, ApplyState __state) {
            try {
                var capture = __state.Capture;
                if (capture == null) return;
                if (!capture.Applied) capture.HpBefore = __state.Health;
                capture.Applied = true;
                float health = __instance.GetHealth();
                capture.HpAfter = health;
                capture.HpLoss += Mathf.Max(0, __state.Health - health);
            } catch (Exception e) { PatchWarning(e); }
        }

        /// <summary>
        /// RPC captures are completed by IncomingHook instead, so completing them here would write
        /// the hit twice.
        /// </summary>
        [HarmonyFinalizer]
        private static void FinishDirectDamage(ApplyState __state) {
            try {
                var capture = __state.Capture;
                if (capture == null || !__state.Standalone) return;
                incoming = capture.Parent;
                instance?.CompleteHit(capture);
            } catch (Exception e) { PatchWarning(e); }
        }
    }
}
