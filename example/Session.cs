/*
 * Session turns its arguments into a mode (host, server or client), a telemetry root and a default
 * player id. It then registers the companion plug-ins through Load, and the telemetry plug-in too
 * unless --no-plugin is given, builds the scene and network objects, and runs one frame. After
 * that, each line goes to Execute, which splits it and dispatches in Run to a helper, then runs a
 * frame. Bad input in a command prints as "? message" and the session goes on. Every GameObject
 * made through Add is kept in objects, so Quit can call Game.Shutdown first and then destroy them
 * all, plug-ins included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PoVBalanceLog.Example
{
    /// <summary>
    /// One run of the host: the loaded plug-ins, the network and the world, driven by commands.
    /// Every command reaches the game through the stand-in game's own methods, so the plug-in's
    /// hooks see it as they would in the game.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Program prints this to standard error when the constructor throws ArgumentException; the
        /// defaults it names are the ones the constructor applies.
        /// </summary>
        public const string Usage =
            "usage: example host [PORT] | server [PORT] | client HOST PORT  [--root DIR] [--id PLAYER_ID] [--world NAME] [--no-plugin]\n" +
            "  PORT defaults to the POVLOG_PORT setting (environment), else 0 (any free port);\n" +
            "  DIR defaults to the POVLOG_ROOT setting, else the current folder.";

        public const string Help = @"commands (one per line):
  spawn [PLAYER_ID]                 spawn the local player
  enemy ID PREFAB [level N] [boss] [hp N] [at X Z] [mods Fast,Armored,...] [tamed] [zdo KEY VALUE]...
  zdo ID KEY VALUE                  set a value on the enemy's ZDO (VALUE: 3, 1.5, or t+SECONDS)
  hit ID [TYPE N]... [ht T] [skill S] [ranged] [undodgeable] [effect burning|poison]
                                    the enemy hits the player (TYPE: blunt slash pierce chop pickaxe
                                    fire frost lightning poison spirit)
  attack ID [TYPE N]... [ht T] [skill S] [ranged] [backstab N] [secondary]
                                    the player hits the enemy
  block [HELD_SECONDS]  unblock     raise the block (0 = just raised: a parry) or lower it
  dodge                             dodge roll (0.5 s invincible)
  damage N [TYPE] [ht T]            direct ApplyDamage on the player, not through RPC_Damage
  equip PREFAB SLOT [armor N] [block N] [parry N] [quality N]
                                    SLOT: OneHandedWeapon TwoHandedWeapon Bow Shield Helmet Chest Legs Shoulder Utility
  unequip PREFAB
  eat PREFAB HEALTH [STAMINA]       eat food    drink PREFAB HEALTH   drink a healing potion
  die  respawn                      the player dies / respawns
  level N  stat NAME VALUE  shield N   passive tree: level, a stat, the energy shield
  wait SECONDS                      skip time ahead, frame by frame
  pause SECONDS                     let real time pass (the network keeps running)
  collect on|off                    set Collect (a host or server publishes it to clients)
  peers  disconnect [PEER_UID]      list peers / disconnect one (or all; a client: from the server)
  files                             list the .jsonl files written
  quit                              Game.Shutdown, then the plug-ins unload";

        /// <summary>
        /// Lower-case words, each naming a field m_&lt;word&gt; of the game's DamageTypes type,
        /// which AddDamage reaches by reflection; ParseHit also checks this list to tell damage
        /// words from option words.
        /// </summary>
        private static readonly string[] DamageTypes =
            { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };
        private readonly TextWriter output;
        private readonly string mode, root;
        private readonly long defaultId;
        /// <summary>
        /// Only objects made through Add are listed here and destroyed by Quit; the item objects
        /// that Item creates are not.
        /// </summary>
        private readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>
        /// Ids compare case-insensitively; spawning a second enemy under the same id replaces the
        /// entry, but the older body stays in objects until Quit.
        /// </summary>
        private readonly Dictionary<string, Character> enemies = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private readonly GameObject network;
        /// <summary>
        /// Stays null with --no-plugin or when Load skips the plug-in for a missing dependency;
        /// SetCollect checks for that.
        /// </summary>
        private Plugin plugin;
        private Player player;

        public bool Ended { get; private set; }

        public Session(string[] args, TextWriter output)
        {
            this.output = output;
            var positional = new List<string>();
            bool withPlugin = true;
            // POVLOG_ROOT replaces the current folder, and --root, parsed afterwards, replaces
            // both.
            root = Environment.GetEnvironmentVariable("POVLOG_ROOT") ?? Directory.GetCurrentDirectory();
            string world = "Midgard";
            // Options may come anywhere; a value-taking option given last, with no value after it,
            // falls through to the positional list instead.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-plugin") withPlugin = false;
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--id" && i + 1 < args.Length) defaultId = long.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--world" && i + 1 < args.Length) world = args[++i];
                else positional.Add(args[i]);
            }
            mode = positional.Count > 0 ? positional[0] : "host";
            if (mode != "host" && mode != "server" && mode != "client" || mode == "client" && positional.Count < 3)
                throw new ArgumentException("unknown mode or missing HOST PORT: " + string.Join(" ", args));
            // PORT sits at index 1 for host and server and at index 2 for a client: "server 5000"
            // gives 5000, while a bare "host" falls back to POVLOG_PORT and then "0".
            string port = positional.Count > (mode == "client" ? 2 : 1) ? positional[mode == "client" ? 2 : 1] :
                Environment.GetEnvironmentVariable("POVLOG_PORT") ?? "0";
            // Zero means no --id was given; the distinct defaults let a host and a client on one
            // machine use different player ids without options.
            if (defaultId == 0L)
                defaultId = mode == "client" ? 2002L : 1001L;
            // Set before any plug-in loads, because BaseUnityPlugin.Config builds its path from
            // this root.
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");

            // The loader's part: each plug-in is listed, then started, once its hard dependencies are.
            Chainloader.PluginInfos.Clear();
            // Order matters: Load skips a plug-in whose hard dependency is not yet in
            // Chainloader.PluginInfos, so each dependency must be loaded ahead of the plug-ins
            // that need it.
            Load<PassiveTree.PovPlugin>();
            Load<Jotunn.Main>();
            Load<TalverixTactics.TacticsPlugin>();
            Load<Seasons.SeasonsPlugin>();
            if (withPlugin)
                plugin = Load<Plugin>();
            // Level 1 and a zero shield; with Max at 0, ShieldText prints nothing until a shield
            // command.
            PassiveTree.Progress.Current = new PassiveTree.Progress { Level = 1 };
            PassiveTree.EnergyShield.Current = PassiveTree.EnergyShield.Max = 0f;

            Add("_NetScene").AddComponent<ZNetScene>();
            Add("_EnvMan").AddComponent<EnvMan>();
            Add("_Game").AddComponent<Game>();
            // A host and a dedicated server both act as the server; only a client records the
            // server's host name.
            ZNet.m_isServer = mode != "client";
            ZNet.m_isDedicated = mode == "server";
            ZNet.m_serverHost = mode == "client" ? positional[1] : null;
            // Port 0 asks for any free port; the line below reports the one actually bound through
            // GetListenPort.
            ZNet.m_serverPort = int.Parse(port, CultureInfo.InvariantCulture);
            ZNet.m_worldName = world;
            network = Add("_ZNet");
            ZNet net = network.AddComponent<ZNet>();
            output.WriteLine(mode == "client" ? "client of " + positional[1] + ":" + port :
                mode + " of world " + world + " listening on 127.0.0.1:" + net.GetListenPort());
            output.WriteLine("telemetry root: " + Path.Combine(Paths.BepInExRootPath, Plugin.Name) + "  (type help for commands)");
            // One frame before any command, so the plug-ins and the network are running when the
            // first line arrives.
            Frame();
        }

        private GameObject Add(string name)
        {
            var created = new GameObject(name);
            objects.Add(created);
            return created;
        }

        /// <summary>
        /// It reads BepInPlugin and checks only hard dependencies; soft ones are ignored. The info
        /// enters the table before AddComponent and gets its Instance right after. A skipped
        /// plug-in returns null.
        /// </summary>
        private T Load<T>() where T : BaseUnityPlugin, new()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
            foreach (BepInDependency dependency in Attribute.GetCustomAttributes(typeof(T), typeof(BepInDependency)))
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 &&
                    !Chainloader.PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    output.WriteLine("[loader] " + metadata.Name + " skipped: missing " + dependency.DependencyGUID);
                    return null;
                }
            var info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            T loaded = Add(metadata.Name).AddComponent<T>();
            info.Instance = loaded;
            output.WriteLine("[loader] " + metadata.Name + " " + metadata.Version);
            return loaded;
        }

        /// <summary>
        /// One engine frame: every live behaviour updates, the network included.
        /// </summary>
        public void Frame() { MonoBehaviour.RunFrame(); }

        /// <summary>
        /// Runs one command line and a frame after it; errors in the command are printed.
        /// </summary>
        public void Execute(string line)
        {
            // Spaces and tabs both separate words, and runs of them count as one; a blank line or
            // a line starting with # does nothing.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                return;
            // Only the command word is lower-cased; arguments keep their case for Enum.Parse
            // (case-insensitive) and prefab names.
            try { Run(words[0].ToLowerInvariant(), words); }
            catch (Exception error) when (error is FormatException || error is ArgumentException ||
                                          error is IndexOutOfRangeException || error is InvalidOperationException ||
                                          error is KeyNotFoundException)
            {
                output.WriteLine("? " + error.Message);
            }
            // The frame after each command lets Update run, so, for example, a character brought
            // to 0 health dies before the next line.
            if (!Ended)
                Frame();
        }

        private void Run(string command, string[] w)
        {
            switch (command)
            {
            case "help": output.WriteLine(Help); break;
            case "spawn": Spawn(w.Length > 1 ? long.Parse(w[1], CultureInfo.InvariantCulture) : defaultId); break;
            case "enemy": SpawnEnemy(w); break;
            case "zdo": SetZdo(Enemy(w[1]), w[2], w[3]); break;
            case "hit": EnemyHits(w); break;
            case "attack": PlayerHits(w); break;
            // Without an argument the block counts as held 1 s, past Humanoid.TimedBlockWindow
            // (0.25 s), so it is a plain block; "block 0" is a parry.
            case "block": Local().StartBlocking(w.Length > 1 ? Number(w[1]) : 1.0); break;
            case "unblock": Local().StopBlocking(); break;
            case "dodge": output.WriteLine(Local().Dodge() ? "dodging" : "too tired to dodge"); break;
            case "damage": DirectDamage(w); break;
            case "equip": Equip(w); break;
            case "unequip": Unequip(w[1]); break;
            case "eat": Consume(w[1], Number(w[2]), w.Length > 3 ? Number(w[3]) : 0f, false); break;
            case "drink": Consume(w[1], Number(w[2]), 0f, true); break;
            // A hit equal to the current health, applied through ApplyDamage, so dodge, block,
            // armor and shield in RPC_Damage are bypassed; health reaches 0 and the frame after
            // the command kills the player.
            case "die": Local().ApplyDamage(Hit(HitData.HitType.Undefined, "blunt", Local().GetHealth()), true, true); break;
            case "respawn": Respawn(); break;
            case "level": PassiveTree.Progress.Current.Level = (int)Number(w[1]); break;
            case "stat": PassiveTree.Progress.Current.Stats.Add((PassiveTree.Stat)Enum.Parse(typeof(PassiveTree.Stat), w[1], true), Number(w[2])); break;
            // Sets both current and maximum, so the shield starts full.
            case "shield": PassiveTree.EnergyShield.Current = PassiveTree.EnergyShield.Max = Number(w[1]); break;
            case "wait": Wait(Number(w[1])); break;
            case "pause": Pause(Number(w[1])); break;
            // Any word other than on or true turns Collect off.
            case "collect": SetCollect(w[1] == "on" || w[1] == "true"); break;
            case "peers": foreach (var peer in ZNet.instance.GetPeers()) output.WriteLine("peer " + peer.m_uid + " player " + peer.m_playerID); break;
            case "disconnect": Disconnect(w.Length > 1 ? w[1] : null); break;
            case "files": Files(); break;
            case "quit": Quit(); break;
            default: output.WriteLine("? unknown command " + command + " (type help)"); break;
            }
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on any locale; bad text throws
        /// FormatException, which Execute prints.
        /// </summary>
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        private Player Local()
        {
            // Unity's bool conversion is false for a destroyed object too, not only for null.
            if (!player)
                throw new InvalidOperationException("no local player: spawn first");
            return player;
        }

        private Character Enemy(string id)
        {
            if (!enemies.TryGetValue(id, out Character enemy) || !enemy)
                throw new KeyNotFoundException("no enemy " + id);
            return enemy;
        }

        private void Spawn(long id)
        {
            // One player per session; a second spawn is refused even with another id.
            if (player)
                throw new InvalidOperationException("the player is already spawned");
            var body = Add("Player(Clone)");
            body.AddComponent<ZNetView>();
            player = body.AddComponent<Player>();
            player.SetPlayerID(id);
            Player.m_localPlayer = player;
            player.OnSpawned();
            output.WriteLine("player " + id + " spawned in " + player.GetCurrentBiome());
        }

        private void Respawn()
        {
            if (!Local().IsDead())
                throw new InvalidOperationException("the player is alive");
            player.Respawn();
            output.WriteLine("player respawned");
        }

        private void SpawnEnemy(string[] w)
        {
            var body = Add(w[2] + "(Clone)");
            // The default spot is 2 units along x from the origin unless "at X Z" moves it.
            body.transform.position = new Vector3(2f, 0f, 0f);
            var view = body.AddComponent<ZNetView>();
            body.AddComponent<BaseAI>();
            var enemy = body.AddComponent<Humanoid>();
            enemies[w[1]] = enemy;
            // Value-taking options advance i themselves; a missing value throws
            // IndexOutOfRangeException, which Execute prints.
            for (int i = 3; i < w.Length; i++)
            {
                switch (w[i])
                {
                case "level": enemy.m_level = (int)Number(w[++i]); break;
                case "boss": enemy.m_boss = true; break;
                case "tamed": enemy.m_tamed = true; break;
                // Sets maximum and current health together, so the enemy starts full.
                case "hp": enemy.SetMaxHealth(Number(w[++i])); break;
                case "at": body.transform.position = new Vector3(Number(w[++i]), 0f, Number(w[++i])); break;
                case "mods":
                    // Enum.Parse accepts a comma list, so "Fast,Armored" gives both flags OR'd
                    // together; the ZDO stores the result as an int under RarityMods.Key.
                    view.GetZDO().Set(PassiveTree.RarityMods.Key, (int)(PassiveTree.RarityMods.Mod)Enum.Parse(typeof(PassiveTree.RarityMods.Mod), w[++i], true));
                    break;
                case "zdo": SetZdo(enemy, w[++i], w[++i]); break;
                default: throw new ArgumentException("unknown enemy option " + w[i]);
                }
            }
            output.WriteLine(w[1] + ": " + w[2] + " level " + enemy.m_level + " hp " + enemy.GetMaxHealth() + " id " + enemy.GetZDOID());
        }

        private static void SetZdo(Character enemy, string key, string value)
        {
            // "t+30" becomes the network time plus 30 s as ticks, stored as a long; text with a
            // dot becomes a float, as in "1.5"; anything else becomes a long, as in "3".
            object parsed = value.StartsWith("t+") ? ZNet.instance.GetTime().AddSeconds(Number(value.Substring(2))).Ticks :
                value.Contains(".") ? Number(value) : (object)long.Parse(value, CultureInfo.InvariantCulture);
            enemy.GetComponent<ZNetView>().GetZDO().Set(key, parsed);
        }

        private static HitData Hit(HitData.HitType type, string damage, float amount)
        {
            var hit = new HitData { m_hitType = type };
            AddDamage(hit, damage, amount);
            return hit;
        }

        private static void AddDamage(HitData hit, string type, float amount)
        {
            // The word picks the field, so "slash" reaches m_slash; the amount is added to the
            // value read, not written in its place.
            var field = typeof(DamageTypes).GetField("m_" + type);
            field.SetValue(hit.m_damage, (float)field.GetValue(hit.m_damage) + amount);
        }

        /// <summary>
        /// Reads the damage and flag words that hit and attack share.
        /// </summary>
        private static HitData ParseHit(string[] w, HitData.HitType type, ZDOID attacker, Character target)
        {
            var hit = new HitData { m_hitType = type, m_attacker = attacker };
            // Words start at index 2, after the command and the enemy id; each damage type and
            // each value-taking option consumes the next word.
            for (int i = 2; i < w.Length; i++)
            {
                string word = w[i].ToLowerInvariant();
                if (Array.IndexOf(DamageTypes, word) >= 0) AddDamage(hit, word, Number(w[++i]));
                else if (word == "ht") hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), w[++i], true);
                else if (word == "skill") hit.m_skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), w[++i], true);
                else if (word == "ranged") hit.m_ranged = true;
                else if (word == "undodgeable") hit.m_dodgeable = false;
                else if (word == "backstab") hit.m_backstabBonus = Number(w[++i]);
                else if (word == "secondary") continue;
                else if (word == "effect")
                    hit.m_statusEffectHash = w[++i] == "burning" ? SEMan.s_statusEffectBurning : SEMan.s_statusEffectPoison;
                else throw new ArgumentException("unknown hit option " + w[i]);
            }
            return hit;
        }

        private void EnemyHits(string[] w)
        {
            Character enemy = Enemy(w[1]);
            // Through Damage, so the hit takes the RPC_Damage path: dodge, block, backstab, armor
            // and the energy shield all apply.
            Local().Damage(ParseHit(w, HitData.HitType.EnemyHit, enemy.GetZDOID(), player));
            output.WriteLine("player hp " + Hp(player) + ShieldText());
        }

        private void PlayerHits(string[] w)
        {
            Character enemy = Enemy(w[1]);
            // The attack starts before the hit is built; IndexOf > 0 works because index 0 is
            // always the command word.
            Local().StartAttack(Array.IndexOf(w, "secondary") > 0);
            var hit = ParseHit(w, HitData.HitType.PlayerHit, player.GetZDOID(), enemy);
            // A player hit without "skill" counts as Swords.
            if (hit.m_skill == Skills.SkillType.None)
                hit.m_skill = Skills.SkillType.Swords;
            enemy.Damage(hit);
            output.WriteLine(w[1] + " hp " + Hp(enemy));
        }

        private void DirectDamage(string[] w)
        {
            // The damage type counts only as the word right after the amount, else blunt: "damage
            // 10 fire" is 10 fire, while "damage 10 ht EnemyHit" is 10 blunt with the hit type
            // changed.
            var hit = Hit(HitData.HitType.Fall, w.Length > 2 && Array.IndexOf(DamageTypes, w[2]) >= 0 ? w[2] : "blunt", Number(w[1]));
            int ht = Array.IndexOf(w, "ht");
            if (ht > 0)
                hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), w[ht + 1], true);
            Local().ApplyDamage(hit, true, true);
            output.WriteLine("player hp " + Hp(player));
        }

        private static string Hp(Character character)
        {
            return character.GetHealth().ToString("0.0", CultureInfo.InvariantCulture) + "/" +
                character.GetMaxHealth().ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string ShieldText()
        {
            return PassiveTree.EnergyShield.Max > 0f ? " shield " + PassiveTree.EnergyShield.Current.ToString("0.0", CultureInfo.InvariantCulture) : "";
        }

        private ItemDrop.ItemData Item(string prefab)
        {
            // A fresh GameObject named after the prefab; Unequip finds equipped items by this
            // name, with exact case.
            var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
            item.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            return item;
        }

        private void Equip(string[] w)
        {
            var item = Item(w[1]);
            item.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), w[2], true);
            // Options come in pairs; a trailing word with no value is ignored by the i + 1 bound
            // rather than rejected.
            for (int i = 3; i + 1 < w.Length; i += 2)
            {
                switch (w[i])
                {
                case "armor": item.m_shared.m_armor = Number(w[i + 1]); break;
                case "block": item.m_shared.m_blockPower = Number(w[i + 1]); break;
                case "parry": item.m_shared.m_timedBlockBonus = Number(w[i + 1]); break;
                case "quality": item.m_quality = (int)Number(w[i + 1]); break;
                default: throw new ArgumentException("unknown item option " + w[i]);
                }
            }
            // EquipItem returns false, for example, for an item type that has no slot.
            output.WriteLine(Local().EquipItem(item) ? "equipped " + w[1] : "could not equip " + w[1]);
        }

        private void Unequip(string prefab)
        {
            var item = Local().GetInventory().GetEquippedItems().Find(found => found.m_dropPrefab.name == prefab);
            if (item == null)
                throw new ArgumentException(prefab + " is not equipped");
            player.UnequipItem(item);
            output.WriteLine("unequipped " + prefab);
        }

        private void Consume(string prefab, float health, float stamina, bool potion)
        {
            var item = Item(prefab);
            // A potion carries only up-front health here; the stamina argument applies only to
            // food.
            if (potion)
                item.m_shared.m_consumeStatusEffect = new SE_Stats { m_name = prefab, m_healthUpFront = health };
            else
            {
                item.m_shared.m_food = health;
                item.m_shared.m_foodStamina = stamina;
            }
            // The item goes into the inventory first so ConsumeItem can remove it once it is used.
            Local().GetInventory().AddItem(item);
            bool used = player.ConsumeItem(player.GetInventory(), item);
            output.WriteLine((used ? "consumed " : "could not consume ") + prefab + "; player hp " + Hp(player));
        }

        /// <summary>
        /// Skips game time in quarter-second frames, so timers and ticks fire in order.
        /// </summary>
        public void Wait(double seconds)
        {
            // "wait 1" runs four 0.25 s frames; "wait 0.6" runs 0.25, 0.25 and about 0.1, so the
            // total matches the request.
            for (double left = seconds; left > 0; left -= 0.25)
            {
                Time.Skip(Math.Min(0.25, left));
                Frame();
            }
        }

        private void Pause(double seconds)
        {
            // This counts wall-clock time, frames about every 20 ms, so network traffic is handled
            // while the game clock is not skipped.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Frame();
                Thread.Sleep(20);
            }
        }

        private void SetCollect(bool value)
        {
            if (plugin == null)
                throw new InvalidOperationException("the telemetry plug-in is not loaded");
            // Bind returns the entry already bound under this section and key, so the default true
            // only counts the first time; setting Value saves the config file.
            plugin.Config.Bind("Telemetry", "Collect", true).Value = value;
            output.WriteLine("Collect = " + value);
        }

        private void Disconnect(string uid)
        {
            // ToArray copies the peers first, so disconnecting does not change the collection
            // being enumerated; a null uid disconnects every peer.
            foreach (var peer in ZNet.instance.GetPeers().ToArray())
                if (uid == null || peer.m_uid.ToString(CultureInfo.InvariantCulture) == uid)
                    ZNet.instance.Disconnect(peer);
        }

        private void Files()
        {
            string logs = Path.Combine(Paths.BepInExRootPath, Plugin.Name);
            if (!Directory.Exists(logs))
            {
                output.WriteLine("no telemetry files under " + logs);
                return;
            }
            // Searches subfolders too, so files in any folder under the telemetry root are listed.
            foreach (string file in Directory.GetFiles(logs, "*.jsonl", SearchOption.AllDirectories))
                output.WriteLine(file + "  " + new FileInfo(file).Length + " bytes");
        }

        /// <summary>
        /// Leaves the game as a player would: Game.Shutdown first, then every object, the plug-ins
        /// among them, is destroyed.
        /// </summary>
        public void Quit()
        {
            // Repeat calls do nothing, so a quit typed after the end of input does no second
            // teardown.
            if (Ended)
                return;
            Ended = true;
            if (Game.instance)
                Game.instance.Shutdown();
            foreach (var created in objects)
                UnityEngine.Object.Destroy(created);
            objects.Clear();
            // Listed after teardown, so files written during shutdown and plug-in unloading appear
            // with their final sizes.
            Files();
        }
    }
}
