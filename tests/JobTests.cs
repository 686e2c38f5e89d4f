/*
 * End-to-end tests drive one in-process Run per test through scripted commands. They then read
 * back the JSON-lines records and the log to check settings, hooks, labels, hit outcomes, and the
 * engage, fight, kill, death and snapshot records. Label recomputes a player's label on its own so
 * tests can find the file. S, N and At walk nested record properties, and Patched lists the
 * Harmony patches owned by the plug-in. Records show up on disk after a wait of several seconds or
 * after Quit; the stop test sees no file before Quit.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Xunit;

namespace PoVBalanceLog.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The label the plug-in promises: p- and eight hex digits of SHA-256 over the prefixed id.
        /// </summary>
        public static string Label(long id)
        {
            // Convert.ToHexString over the first 4 bytes gives 8 uppercase hex digits, lowered
            // here. Any other prefix or encoding would give a different label, and the file
            // lookups in the tests would miss.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("PoVBalanceLog:" + id));
            return "p-" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        }

        private static string S(JsonElement record, params string[] path) { return At(record, path).GetString(); }
        private static double N(JsonElement record, params string[] path) { return At(record, path).GetDouble(); }

        /// <summary>
        /// GetProperty throws KeyNotFoundException on a missing key, so a record lacking a field
        /// fails the test rather than reading as a default. Tests that expect a field to be absent
        /// use TryGetProperty.
        /// </summary>
        private static JsonElement At(JsonElement record, string[] path)
        {
            foreach (string key in path)
                record = record.GetProperty(key);
            return record;
        }

        private static string[] Patched()
        {
            // Only patches whose owners include Plugin.Guid count. Names are Type.Method sorted
            // ordinally, which fixes the order of the expected list below, and an overload patched
            // twice would appear twice.
            return Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid))
                .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void Load_binds_settings_from_the_file_clamped_and_installs_every_hook()
        {
            using var run = new Run("[Telemetry]\nCollect = false\nRetention days = 0\nMax file MB = 5000\n");
            string config = File.ReadAllText(Path.Combine(run.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
            // Every value in the given file lies outside its range. The file read back after load
            // shows 0 raised to 1 and 5000 lowered to 1024, with the boolean rewritten as False.
            Assert.Contains("Collect = False", config);
            Assert.Contains("Retention days = 1", config);
            Assert.Contains("Max file MB = 1024", config);
            Assert.Equal(new[]
            {
                "Character.ApplyDamage", "Character.Damage", "Character.RPC_Damage", "EnergyShield.Absorb", "Game.Shutdown",
                "Glancing.Roll", "HitData.ApplyArmor", "HitData.BlockDamage", "Humanoid.BlockAttack", "Humanoid.EquipItem",
                "Humanoid.UnequipItem", "Player.ConsumeItem", "Player.GetBodyArmor", "Player.OnDeath", "Player.OnSpawned",
                "ZNet.Awake", "ZNet.Disconnect", "ZNet.StopAll"
            }, Patched());
            // Collect=false: the session never starts and nothing is written.
            run.Do("spawn 1001", "enemy g1 Greydwarf", "hit g1 slash 5", "wait 6");
            Assert.Empty(run.Files());
            Assert.Contains("collection disabled (Collect=false)", run.Log.ToString());
            Assert.DoesNotContain("[Warning", run.Log.ToString());
        }

        [Fact]
        public void Session_start_labels_the_player_and_writes_the_start_record_and_a_snapshot()
        {
            using var run = new Run();
            // The label is hashed from id 1001. The six-second wait lets the start and snapshot
            // records reach the file.
            run.Do("spawn 1001", "wait 6");
            string label = Label(1001);
            Assert.Contains("your label is " + label, run.Log.ToString());
            Assert.Equal(Path.Combine(run.Day, label + ".jsonl"), Assert.Single(run.Files()));
            var records = run.Records();
            Assert.Equal(new[] { "session", "snap" }, records.Select(r => S(r, "t")));
            Assert.Equal("start", S(records[0], "event"));
            Assert.False(records[0].GetProperty("server").GetBoolean());
            Assert.All(records, r => Assert.Equal(label, S(r, "p")));
            // 3.4.0 is the version in the PoV plug-in's BepInPlugin attribute, carried on every
            // record.
            Assert.All(records, r => Assert.Equal("3.4.0", S(r, "pov")));
        }

        [Fact]
        public void Enemy_hit_records_damage_by_type_armor_and_health_lost()
        {
            using var run = new Run();
            // Food of 30 on the base 25 gives the hp_before of 55. Level 2 means one star for the
            // Greydwarf.
            run.Do("spawn", "equip ArmorBronzeChest Chest armor 8", "eat CookedMeat 30",
                "enemy g1 Greydwarf level 2 hp 60 mods Fast", "hit g1 slash 12 blunt 4", "wait 6");
            var hit = Assert.Single(run.Records("hit"));
            Assert.Equal("hit", S(hit, "out"));
            Assert.Equal("Greydwarf", S(hit, "atk", "prefab"));
            Assert.Equal(1, At(hit, new[] { "atk", "stars" }).GetInt32());
            Assert.Equal("Fast", At(hit, new[] { "atk", "mods" })[0].GetString());
            Assert.Equal(16.0, N(hit, "raw", "total"));
            Assert.Equal(16.0, N(hit, "raw", "phys"));
            Assert.Equal(8.0, N(hit, "armor"));
            // The 0.06 penetration worked through below is recorded here as 0.1.
            Assert.Equal(0.1, N(hit, "pen"));
            // 8 armor less 6% penetration (level 6): 12² / (4 × 7.52) + 4² / (4 × 7.52).
            Assert.Equal(5.3, N(hit, "after_armor", "total"));
            Assert.Equal(5.3, N(hit, "hp_loss"));
            Assert.Equal(55.0, N(hit, "hp_before"));
            Assert.Equal(49.7, N(hit, "hp_after"));
            // eid is four lowercase hex digits followed by -1 here; the kill test checks that the
            // same id reaches the kill record.
            Assert.Matches("^[0-9a-f]{4}-1$", S(hit, "eid"));
        }

        [Fact]
        public void Outcomes_follow_block_parry_dodge_evasion_glancing_and_shield()
        {
            using var run = new Run();
            // With an Evasion rating of 1e9 the chance rating / (rating + 100) is just under 1.
            // The matching negative stat command follows, and later hits are no longer evaded.
            run.Do("spawn", "eat CookedMeat 40", "equip ShieldWood Shield block 5 parry 2", "enemy g1 Greydwarf hp 60",
                "block 1", "hit g1 slash 12",
                "block 0", "hit g1 slash 12",
                "unblock", "dodge", "hit g1 slash 12", "wait 1",
                "stat Evasion 1000000000", "hit g1 slash 12", "stat Evasion -1000000000",
                "level 30", "hit g1 slash 10", "level 1",
                "shield 5", "hit g1 slash 10", "wait 16");
            var hits = run.Records("hit");
            // Block raised at 1 gives a plain block, 12 − 5 = 7, while block 0 gives a parry,
            // where parry 2 doubles the block power, 12 − 10 = 2. At level 30 the player is 29
            // combat levels above the level-1 Greydwarf, so the hit glances to 10 × 0.7 = 7. Back
            // at level 1 the gap is 0 and the hit lands normally.
            Assert.Equal(new[] { "blocked", "parried", "evaded", "evaded", "glancing", "hit" }, hits.Select(h => S(h, "out")));
            Assert.Equal(7.0, N(hits[0], "after_block"));
            Assert.Equal(2.0, N(hits[1], "after_block"));
            Assert.Equal(0.0, N(hits[2], "hp_loss"));
            Assert.Equal(7.0, N(hits[4], "after_armor", "total"));
            // EnergyShield.Absorb takes min(5, 10) = 5 and scales the hit by (10 − 5) / 10 = 0.5,
            // so 5 reaches health and the shield ends empty.
            Assert.Equal(5.0, N(hits[5], "shield_absorbed"));
            Assert.Equal(5.0, N(hits[5], "shield_before"));
            Assert.Equal(5.0, N(hits[5], "hp_loss"));
            var engage = Assert.Single(run.Records("engage"));
            Assert.Equal(1, At(engage, new[] { "me", "dodges" }).GetInt32());
            // The dodge and the evasion both count as evaded hits taken, while dodges counts only
            // the dodge command.
            Assert.Equal(2, At(engage, new[] { "taken", "hits", "evaded" }).GetInt32());
        }

        [Fact]
        public void Burning_and_poison_ticks_are_attributed_to_the_enemy_that_applied_them()
        {
            using var run = new Run();
            run.Do("spawn", "eat CookedMeat 60", "enemy g1 Surtling hp 60", "enemy g2 Blob hp 60",
                "hit g1 fire 10 effect burning", "hit g2 poison 5 effect poison", "wait 6", "damage 1 ht Burning", "wait 16");
            var hits = run.Records("hit");
            var burns = hits.Where(h => S(h, "ht") == "Burning" && h.GetProperty("dot").GetBoolean()).ToList();
            var poisons = hits.Where(h => S(h, "ht") == "Poisoned").ToList();
            // The direct Burning damage outside RPC_Damage is a tick too, still within memory.
            Assert.Equal(6, burns.Count(h => S(h, "atk", "prefab") == "Surtling"));
            Assert.Equal(5, poisons.Count(h => S(h, "atk", "prefab") == "Blob" && h.GetProperty("dot").GetBoolean()));
            // The first five Burning ticks cost 2 hp each, 10 in all, the same as the fire damage
            // of the hit that applied the burn.
            Assert.All(burns.Take(5), h => Assert.Equal(2.0, N(h, "hp_loss")));
            // Ticks carry no attacker id, so the engagement holds the direct hit alone.
            Assert.Equal(10.0, N(run.Records("engage").Single(e => S(e, "prefab") == "Surtling"), "taken", "hp"), 1);
        }

        [Fact]
        public void Player_hits_write_engage_records_by_outcome_and_a_kill_record()
        {
            using var run = new Run();
            run.Do("spawn", "equip SwordIron OneHandedWeapon", "enemy g1 Greydwarf hp 50", "enemy g2 Boar hp 100",
                "enemy g3 Neck hp 100", "attack g1 slash 20", "attack g1 slash 30 secondary", "wait 1",
                "attack g2 pierce 10 skill Bows ranged", "wait 16",
                "attack g3 blunt 5", "hit g3 slash 100", "wait 1",
                "respawn", "enemy g4 Troll hp 500", "attack g4 slash 10");
            run.Quit();
            var engages = run.Records("engage").ToDictionary(e => S(e, "prefab"));
            // The Greydwarf takes 20 + 30 = 50, its full hp, so it is killed. The Boar gets one
            // bow hit and then 16 idle seconds, so it is disengaged. The 100 slash kills the unfed
            // player while the Neck is engaged, and the Troll is still open at Quit, so it is
            // left.
            Assert.Equal("killed", S(engages["Greydwarf"], "out"));
            Assert.Equal("disengaged", S(engages["Boar"], "out"));
            Assert.Equal("player_died", S(engages["Neck"], "out"));
            Assert.Equal("left", S(engages["Troll"], "out"));
            Assert.Equal(1, At(engages["Greydwarf"], new[] { "dealt", "kinds", "melee2" }).GetInt32());
            Assert.Equal(1, At(engages["Boar"], new[] { "dealt", "kinds", "bow" }).GetInt32());
            // A single hit gives zero duration and leaves 100 − 10 = 90 hp.
            Assert.Equal(0.0, N(engages["Boar"], "dur"));
            Assert.Equal(90, At(engages["Boar"], new[] { "hp_left" }).GetInt32());
            var kill = Assert.Single(run.Records("kill"));
            Assert.Equal("Greydwarf", S(kill, "prefab"));
            Assert.Equal(50.0, N(kill, "dealt"));
            // The player is the only source of the 50 damage, hence share 1.0. hits counts the
            // primary and the secondary attack, and melee2 in kinds marks the secondary.
            Assert.Equal(1.0, N(kill, "share"));
            Assert.Equal(2, kill.GetProperty("hits").GetInt32());
            Assert.Equal("SwordIron", S(kill, "weapon"));
            Assert.Equal(S(engages["Greydwarf"], "eid"), S(kill, "eid"));
        }

        [Fact]
        public void Fights_close_after_ten_idle_seconds_on_death_and_on_stop()
        {
            using var run = new Run();
            run.Do("spawn", "eat CookedMeat 40", "enemy g1 Greydwarf hp 500",
                "hit g1 slash 5", "wait 4", "attack g1 slash 5", "wait 9");
            // After the hit at 0 and the attack at 4, nine idle seconds are one short of the ten
            // that close a fight, so no fight record exists yet.
            Assert.Empty(run.Records("fight"));
            run.Do("wait 2");
            var first = Assert.Single(run.Records("fight"));
            // Two more seconds make 11 idle and close the fight. Its duration runs from the first
            // to the last action, 4 seconds, compared at whole-second precision.
            Assert.Equal(4.0, N(first, "dur"), 0);
            Assert.Equal(5.0, N(first, "dealt"));
            Assert.Equal(1, At(first, new[] { "hits_in", "total" }).GetInt32());
            Assert.True(At(first, new[] { "enemies" })[0].GetProperty("prefab").GetString() == "Greydwarf");
            run.Do("hit g1 slash 5", "die", "wait 1", "respawn", "hit g1 slash 5");
            run.Quit();
            var fights = run.Records("fight");
            // Three fights result: the first closed by idling, one ended by the player's death
            // with hp_min 0, and one still open at Quit.
            Assert.Equal(new[] { false, true, false }, fights.Select(f => f.GetProperty("died").GetBoolean()));
            Assert.Equal(0.0, N(fights[1], "hp_min"));
        }

        [Fact]
        public void Death_names_the_worst_hit_as_cause_and_the_last_as_blow()
        {
            using var run = new Run();
            run.Do("spawn", "eat CookedMeat 40", "enemy g1 Greydwarf level 3 hp 100", "enemy g2 Boar hp 100",
                "hit g2 slash 5", "wait 11",
                "hit g1 slash 30", "hit g2 slash 10", "hit g2 slash 40", "wait 1");
            var death = Assert.Single(run.Records("death"));
            // Max hp is 25 base + 40 food = 65, but the Boar's early 5 leaves 60. The 30 leaves
            // 30, the 10 leaves 20, and the final 40 takes only the remaining 20. The Greydwarf's
            // 30 is the largest single amount taken, so it is the cause, and the Boar's 20 is the
            // blow.
            Assert.Equal("Greydwarf", S(death, "cause", "prefab"));
            Assert.Equal(2, At(death, new[] { "cause", "stars" }).GetInt32());
            Assert.Equal(30.0, N(death, "cause", "taken"));
            Assert.Equal("Boar", S(death, "blow", "prefab"));
            Assert.Equal(20.0, N(death, "blow", "taken"));
            // last holds the three hits after the eleven-second gap; the early 5 is not among
            // them.
            Assert.Equal(3, death.GetProperty("last").GetArrayLength());
            Assert.Equal(65.0, N(death, "hp_max"));
            // The 11-second gap ends the first fight but not the Boar's engagement, since every
            // engage record ends as player_died.
            Assert.All(run.Records("engage"), e => Assert.Equal("player_died", S(e, "out")));
            Assert.True(run.Records("fight").Last().GetProperty("died").GetBoolean());
        }

        [Fact]
        public void Snapshots_come_at_start_every_600_seconds_on_respawn_and_on_gear_changes()
        {
            using var run = new Run();
            run.Do("spawn", "wait 1",
                "equip SwordIron OneHandedWeapon", "equip ShieldWood Shield", "equip Atgeir TwoHandedWeapon",
                "unequip Atgeir", "wait 600", "die", "wait 1", "respawn", "wait 6");
            var snaps = run.Records("snap");
            // The seven snapshots are start, one per gear change (four), the 600-second one and
            // the respawn one. The two-handed Atgeir leaves itself as the only gear, unequipping
            // it leaves none, and after respawn with no food max hp is 25.
            Assert.Equal(7, snaps.Count);
            Assert.Equal(new[] { "Atgeir:1" }, snaps[3].GetProperty("gear").EnumerateArray().Select(g => g.GetString()));
            Assert.Equal(0, snaps[4].GetProperty("gear").GetArrayLength());
            Assert.Equal(25.0, N(snaps[6], "hp_max"));
        }

        [Fact]
        public void Host_files_keep_the_daily_cap_and_old_days_are_pruned()
        {
            string root = Path.Combine(Path.GetTempPath(), "povlog-prune-" + Guid.NewGuid().ToString("N"));
            string logs = Path.Combine(root, "BepInEx", Plugin.Name);
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            foreach (int days in new[] { 30, 29 })
                Directory.CreateDirectory(Path.Combine(logs, DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd")));
            Directory.CreateDirectory(Path.Combine(logs, "archive"));
            Directory.CreateDirectory(Path.Combine(logs, today));
            string file = Path.Combine(logs, today, Label(1001) + ".jsonl");
            // The padding line is 1024 × 1024 − 250 bytes, 11 of them the JSON around the x's. The
            // 1 MB cap therefore leaves 250 bytes, room for the start record but not for the
            // snapshot or the hit.
            string pad = "{\"pad\":\"" + new string('x', 1024 * 1024 - 250 - 11) + "\"}\n";
            File.WriteAllText(file, pad);
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Telemetry]\nMax file MB = 1\n");
            try
            {
                // Passing --root makes Run use this folder, so the plug-in finds the pre-filled
                // file and config. The finally block removes the folder if Run's own delete left
                // it.
                using (var run = new Run(null, "host", "--root", root))
                {
                    run.Do("spawn 1001", "wait 6", "enemy g1 Greydwarf", "hit g1 slash 1", "wait 6");
                    Assert.Contains("daily file cap reached for " + Label(1001), run.Log.ToString());
                    // Under the default retention, the day folder 30 days old is pruned and the
                    // one 29 days old kept. The archive folder, whose name is not a date, is left
                    // alone.
                    Assert.False(Directory.Exists(Path.Combine(logs, DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"))));
                    Assert.True(Directory.Exists(Path.Combine(logs, DateTime.Today.AddDays(-29).ToString("yyyy-MM-dd"))));
                    Assert.True(Directory.Exists(Path.Combine(logs, "archive")));
                    string[] lines = File.ReadAllLines(file);
                    Assert.True(new FileInfo(file).Length <= 1024 * 1024);
                    Assert.Equal(2, lines.Length);
                    Assert.Contains("\"event\":\"start\"", lines[1]);
                }
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        [Fact]
        public void Stop_closes_engagements_and_the_fight_writes_stop_flushes_and_unpatches()
        {
            using var run = new Run();
            run.Do("spawn", "eat CookedMeat 40", "enemy g1 Greydwarf hp 100", "attack g1 slash 5", "hit g1 slash 3");
            // No wait follows the hits, so nothing has been written yet.
            Assert.Empty(run.Files());
            run.Quit();
            var types = run.Records().Select(r => S(r, "t")).ToList();
            // Quit closes the engagement as left, then the fight, then writes the stop session
            // record, and removes every patch.
            Assert.Equal(new[] { "engage", "fight", "session" }, types.Skip(types.Count - 3));
            Assert.Equal("left", S(run.Records("engage")[0], "out"));
            Assert.Equal("stop", S(run.Records("session").Last(), "event"));
            Assert.Empty(Patched());
        }

        [Fact]
        public void Engage_reports_tactic_deltas_acts_toughness_and_foes()
        {
            using var run = new Run();
            run.Do("spawn", "eat CookedMeat 40",
                "enemy g1 Greydwarf hp 100 zdo talverix_tactics_n_feint 4 zdo talverix_toughness_multiplier 1.5 zdo talverix_toughness_guard 0.25",
                "enemy g2 Boar hp 100", "zdo g1 talverix_tactics_act 2", "zdo g1 talverix_tactics_act_until t+5",
                "hit g1 slash 5", "attack g2 slash 5", "zdo g1 talverix_tactics_n_feint 6", "wait 1",
                "zdo g1 talverix_tactics_act 0", "hit g1 slash 5", "wait 1");
            run.Quit();
            var hits = run.Records("hit");
            // act 2 with act_until five seconds ahead labels the first hit as lunge. After act is
            // set to 0, the second hit has no act.
            Assert.Equal("lunge", S(hits[0], "act"));
            Assert.False(hits[1].TryGetProperty("act", out _));
            var g1 = run.Records("engage").Single(e => S(e, "prefab") == "Greydwarf");
            // The feint counter goes from 4, set when the enemy appears, to 6, so tac holds the
            // difference, 2.
            Assert.Equal("{\"feint\":2}", g1.GetProperty("tac").GetRawText());
            Assert.Equal(1, At(g1, new[] { "taken", "acts", "lunge", "hits" }).GetInt32());
            Assert.Equal(1.5, N(g1, "tough", "mult"));
            // The guard value of 0.25 is recorded as a defence of 25.
            Assert.Equal(25, At(g1, new[] { "tough", "defence" }).GetInt32());
            // foes is 2 because g1 and g2 are both engaged.
            Assert.Equal(2, At(g1, new[] { "ctx", "foes" }).GetInt32());
            // No toughness keys were set on the Boar, so its record has no tough field.
            Assert.False(run.Records("engage").Single(e => S(e, "prefab") == "Boar").TryGetProperty("tough", out _));
        }
    }
}
