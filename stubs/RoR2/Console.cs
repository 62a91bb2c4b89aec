// Stand-in for the game's developer console (RoR2.Console, ConCommandAttribute, ConCommandArgs) and
// the game's own console commands that the host uses to play: each command calls the game method
// that play would call, so every hook and event on that path fires. Output goes through Debug.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using RoR2.Projectile;

namespace RoR2
{
    /// <summary>
    /// Finds static methods marked with ConCommandAttribute that take one ConCommandArgs across the
    /// loaded assemblies and runs them by name, ignoring case. An assembly is scanned once; when
    /// names repeat, the later one overwrites the earlier. A submitted line is split at each ';',
    /// each part is broken into words (double quotes keep spaces), and the first word picks the
    /// command. ConCommandException messages are logged as plain text, and other errors inside a
    /// command are logged as exceptions. The GameCommands methods find players, bodies, items and
    /// equipment by number or name, call the game method that play would call, and advance time one
    /// fixed-step frame at a time through Frame.Run.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public class ConCommandException : Exception { public ConCommandException(string message) : base(message) { } }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public string commandName;
        public int Count => userArgs?.Count ?? 0;
        public string this[int i] => userArgs[i];
        public NetworkUser sender;
        private LocalUser senderUser => sender ? sender.localUser : LocalUserManager.GetFirstLocalUser();
        public CharacterMaster senderMaster => senderUser?.cachedMaster;
        public CharacterBody senderBody => senderUser?.cachedBody;
        public void CheckArgumentCount(int count)
        {
            if (Count < count) throw new ConCommandException($"{commandName} requires {count} argument(s); {Count} given.");
        }
        public string GetArgString(int i) { CheckArgumentCount(i + 1); return userArgs[i]; }
        public int GetArgInt(int i)
        {
            if (!int.TryParse(GetArgString(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) throw new ConCommandException($"Argument {i} is not an integer.");
            return v;
        }
        public float GetArgFloat(int i)
        {
            if (!float.TryParse(GetArgString(i), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) throw new ConCommandException($"Argument {i} is not a number.");
            return v;
        }
    }

    /// <summary>The console: runs [ConCommand] static methods (taking ConCommandArgs) found in the loaded assemblies.</summary>
    public class Console
    {
        public static Console instance { get; } = new Console();
        private readonly Dictionary<string, (MethodInfo method, ConCommandAttribute attr)> _commands = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Assembly> _scanned = new();


        private void Scan()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!_scanned.Add(a) || a.IsDynamic) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object[] attrs;
                        try { attrs = m.GetCustomAttributes(typeof(ConCommandAttribute), false); } catch { continue; }
                        foreach (ConCommandAttribute attr in attrs)
                        {
                            ParameterInfo[] ps = m.GetParameters();
                            if (string.IsNullOrEmpty(attr.commandName) || ps.Length != 1 || ps[0].ParameterType != typeof(ConCommandArgs)) continue;
                            _commands[attr.commandName] = (m, attr);
                        }
                    }
            }
        }

        /// <summary>Splits a line into words; double quotes keep spaces.</summary>
        public static List<string> Tokenize(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }

        /// <summary>Runs a command line as sent by a user (null: the local user).</summary>
        public bool SubmitCmd(NetworkUser sender, string line) => SubmitCmd(line, sender);

        /// <summary>Runs one command line (several may be separated by ';'). Returns false for an unknown command.</summary>
        public bool SubmitCmd(string line, NetworkUser sender = null)
        {
            bool ok = true;
            foreach (string part in (line ?? "").Split(';'))
            {
                List<string> words = Tokenize(part);
                if (words.Count == 0) continue;
                ok &= RunCmd(words[0], words.Skip(1).ToList(), sender);
            }
            return ok;
        }

        public bool RunCmd(string name, List<string> userArgs, NetworkUser sender = null)
        {
            Scan();
            if (!_commands.TryGetValue(name, out var cmd))
            {
                Debug.Log($"\"{name}\" is not a recognized ConCommand or ConVar.");
                return false;
            }
            // The command's flags are never read, so a command marked ExecuteOnServer runs right
            // here whoever sent it. In the game, such a command sent from a client is forwarded to
            // the server and runs there.
            try { cmd.method.Invoke(null, new object[] { new ConCommandArgs { userArgs = userArgs, commandName = name, sender = sender } }); }
            catch (TargetInvocationException e) when (e.InnerException is ConCommandException ce) { Debug.Log(ce.Message); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        /// <summary>Runs one command line on the console.</summary>
        public static bool Run(string line) => instance.SubmitCmd(line);
    }

    /// <summary>The game's own console commands used to play.</summary>
    internal static class GameCommands
    {
        private static CultureInfo Inv => CultureInfo.InvariantCulture;

        private static Run RequireRun()
        {
            Run run = Run.instance;
            if (!run) throw new ConCommandException("No run in progress (run_begin first).");
            return run;
        }

        /// <summary>A player by number (1-based), "p2", or name; default the first player.</summary>
        internal static CharacterMaster Player(string who)
        {
            var list = PlayerCharacterMasterController.instances.Where(p => p).ToList();
            if (list.Count == 0) throw new ConCommandException("No players.");
            if (string.IsNullOrEmpty(who)) return list[0].master;
            string w = who.StartsWith("p", StringComparison.OrdinalIgnoreCase) && int.TryParse(who.Substring(1), out _) ? who.Substring(1) : who;
            if (int.TryParse(w, out int n) && n >= 1 && n <= list.Count) return list[n - 1].master;
            PlayerCharacterMasterController byName = list.FirstOrDefault(p => string.Equals(p.GetDisplayName(), who, StringComparison.OrdinalIgnoreCase));
            if (byName) return byName.master;
            throw new ConCommandException($"No player '{who}'.");
        }

        /// <summary>A living character: a player (number/name) or a body name ("BeetleBody", "BeetleBody#2").</summary>
        internal static CharacterBody Target(string who)
        {
            try
            {
                CharacterMaster m = Player(who);
                CharacterBody pb = m ? m.GetBody() : null;
                if (pb) return pb;
            }
            catch (ConCommandException) { }
            string name = who;
            int nth = 1;
            int hash = who.LastIndexOf('#');
            if (hash > 0 && int.TryParse(who.Substring(hash + 1), out int k)) { name = who.Substring(0, hash); nth = k; }
            var bodies = CharacterBody.readOnlyInstancesList.Where(b => b && b.healthComponent && b.healthComponent.alive
                && (string.Equals(b.name.Replace("(Clone)", ""), name, StringComparison.OrdinalIgnoreCase) || string.Equals(b.name.Replace("(Clone)", ""), name + "Body", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.GetDisplayName(), name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (nth >= 1 && nth <= bodies.Count) return bodies[nth - 1];
            throw new ConCommandException($"No living character '{who}'.");
        }

        internal static ItemIndex Item(string name)
        {
            ItemIndex i = ItemCatalog.FindItemIndex(name);
            if (i != ItemIndex.None) return i;
            ItemDef d = ItemCatalog.allItemDefs.FirstOrDefault(x => string.Equals(Language.GetString(x.nameToken, Language.English), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Language.GetString(x.nameToken), name, StringComparison.OrdinalIgnoreCase));
            if (d) return d.itemIndex;
            throw new ConCommandException($"No item '{name}'.");
        }

        internal static EquipmentIndex Equipment(string name)
        {
            EquipmentIndex i = EquipmentCatalog.FindEquipmentIndex(name);
            if (i != EquipmentIndex.None) return i;
            EquipmentDef d = EquipmentCatalog.allEquipmentDefs.FirstOrDefault(x => string.Equals(Language.GetString(x.nameToken, Language.English), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Language.GetString(x.nameToken), name, StringComparison.OrdinalIgnoreCase));
            if (d) return d.equipmentIndex;
            throw new ConCommandException($"No equipment '{name}'.");
        }

        private static CharacterBody LivingBody(CharacterMaster m)
        {
            CharacterBody b = m ? m.GetBody() : null;
            if (!b || !b.healthComponent || !b.healthComponent.alive) throw new ConCommandException($"{Util.GetBestMasterName(m)} has no living body.");
            return b;
        }

        /// <summary>Runs frames at the fixed step: time passes.</summary>
        internal static int RunFrames(float seconds, Func<bool> until = null)
        {
            int frames = Mathf.CeilToInt(seconds / Mathf.Max(0.0001f, Time.fixedDeltaTime)), n = 0;
            for (; n < frames; n++)
            {
                if (until != null && until()) break;
                Frame.Run();
            }
            return n;
        }

        [ConCommand(commandName = "run_begin", flags = ConVarFlags.ExecuteOnServer, helpText = "Starts a run on stage 1: run_begin [difficulty] [artifact ...] [players=N] [seed=N]")]
        private static void CcRunBegin(ConCommandArgs args)
        {
            DifficultyIndex diff = DifficultyIndex.Normal;
            var artifacts = new List<ArtifactDef>();
            int players = 1;
            ulong? seed = null;
            for (int i = 0; i < args.Count; i++)
            {
                string a = args[i];
                if (a.StartsWith("seed=", StringComparison.OrdinalIgnoreCase)) { if (!ulong.TryParse(a.Substring(5), out ulong s)) throw new ConCommandException("seed=N needs a whole number."); seed = s; continue; }
                if (a.StartsWith("players=", StringComparison.OrdinalIgnoreCase)) { if (!int.TryParse(a.Substring(8), out players) || players < 1) throw new ConCommandException("players=N needs N >= 1."); continue; }
                if (i == 0 && DifficultyCatalog.FindDifficultyIndex(a) is DifficultyIndex d && d != DifficultyIndex.Invalid) { diff = d; continue; }
                ArtifactDef art = ArtifactCatalog.FindArtifactDef(a);
                if (!art) throw new ConCommandException($"No difficulty or artifact '{a}'.");
                artifacts.Add(art);
            }
            Run run = Run.Begin(diff, artifacts, players, seed);
            DifficultyDef dd = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            Debug.Log($"Run begins: difficulty {Language.GetString(dd.nameToken)}, {players} player(s), artifacts: {(artifacts.Count > 0 ? string.Join(", ", artifacts.Select(x => x.cachedName)) : "none")}.");
        }

        [ConCommand(commandName = "next_stage", flags = ConVarFlags.ExecuteOnServer, helpText = "The teleporter (or this stage's exit) is used: next_stage [scene]")]
        private static void CcNextStage(ConCommandArgs args)
        {
            Run run = RequireRun();
            SceneDef dest = null;
            if (args.Count > 0)
            {
                dest = SceneCatalog.GetSceneDefFromSceneName(args[0]);
                if (!dest) throw new ConCommandException($"No scene '{args[0]}'. Scenes: {string.Join(", ", SceneCatalog.allSceneDefs.Select(s => s.cachedName))}");
            }
            TeleporterInteraction tp = TeleporterInteraction.instance;
            SceneExitController exit = tp ? tp.sceneExitController : null;
            if (dest)
            {
                SceneExitController portal = UnityEngine.Object.FindObjectsOfType<SceneExitController>().FirstOrDefault(e => e.destinationScene == dest && !e.useRunNextStageScene);
                exit = portal ? portal : exit;
            }
            if (!exit) exit = UnityEngine.Object.FindObjectOfType<SceneExitController>();
            if (!exit)
            {
                var go = new GameObject("StageExit");
                exit = go.AddComponent<SceneExitController>();
            }
            if (dest && exit.destinationScene != dest) { exit.useRunNextStageScene = false; exit.destinationScene = dest; }
            exit.Begin();
            SceneDef to = exit.useRunNextStageScene || !exit.destinationScene ? run.nextStageScene : exit.destinationScene;
            Debug.Log($"Leaving {(SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "?")} for {(to ? to.cachedName : "?")}.");
        }

        [ConCommand(commandName = "run_end", flags = ConVarFlags.ExecuteOnServer, helpText = "Game over, then the run is destroyed: run_end [win]")]
        private static void CcRunEnd(ConCommandArgs args)
        {
            Run run = RequireRun();
            bool win = args.Count > 0 && (args[0].Equals("win", StringComparison.OrdinalIgnoreCase) || args[0] == "1" || args[0].Equals("true", StringComparison.OrdinalIgnoreCase));
            run.EndRun(win ? GameContent.MainEnding : GameContent.StandardLoss);
            Debug.Log(win ? "Run ended: victory." : "Run ended: defeat.");
        }

        [ConCommand(commandName = "give_item", flags = ConVarFlags.ExecuteOnServer, helpText = "Gives items to a player's inventory: give_item ITEM [n] [player]")]
        private static void CcGiveItem(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            ItemIndex item = Item(args[0]);
            int n = 1;
            string who = null;
            if (args.Count > 1 && !int.TryParse(args[1], out n)) { n = 1; who = args[1]; }
            if (args.Count > 2) who = args[2];
            CharacterMaster m = Player(who);
            m.inventory.GiveItemPermanent(item, n);
            Debug.Log($"Gave {n} {ItemCatalog.GetItemDef(item).name} to {Util.GetBestMasterName(m)} (now {m.inventory.GetItemCountPermanent(item)}).");
        }

        [ConCommand(commandName = "pickup", flags = ConVarFlags.ExecuteOnServer, helpText = "A player walks over a pickup of the item or equipment (one lying on the stage, else a new one): pickup ITEM [player]")]
        private static void CcPickup(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            CharacterBody b = LivingBody(m);
            PickupIndex p;
            try { p = PickupCatalog.FindPickupIndex(Item(args[0])); }
            catch (ConCommandException) { p = PickupCatalog.FindPickupIndex(Equipment(args[0])); }
            // The player walks over the nearest takeable pickup of it lying on the stage; only when there is none is one made at their feet.
            GenericPickupController gpc = InstanceTracker.GetInstancesList<GenericPickupController>().Where(g => g.pickupIndex == p && g.takeable)
                .OrderBy(g => (g.transform.position - b.footPosition).sqrMagnitude).FirstOrDefault();
            if (gpc) TeleportHelper.TeleportBody(b, gpc.transform.position);
            else
            {
                var info = new GenericPickupController.CreatePickupInfo { position = b.footPosition, rotation = Quaternion.identity, pickup = new UniquePickup(p) };
                gpc = GenericPickupController.CreatePickup(ref info);
                gpc.SkipWait();
            }
            gpc.AttemptGrant(b);
            PickupDef pd = PickupCatalog.GetPickupDef(p);
            bool taken = !gpc.pickup.isValid;
            int count = pd.itemIndex != ItemIndex.None ? m.inventory.GetItemCountPermanent(pd.itemIndex) : 0;
            Debug.Log(!taken ? $"{Util.GetBestMasterName(m)} did not take {pd.internalName} (it stays on the ground)." : $"{Util.GetBestMasterName(m)} picked up {pd.internalName}" + (pd.itemIndex != ItemIndex.None ? $" (now {count})." : "."));
        }

        [ConCommand(commandName = "give_equip", flags = ConVarFlags.ExecuteOnServer, helpText = "Gives an equipment to a player: give_equip EQUIP [player]")]
        private static void CcGiveEquip(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            EquipmentIndex e = Equipment(args[0]);
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            m.inventory.SetEquipmentIndex(e);
            Debug.Log($"Gave {EquipmentCatalog.GetEquipmentDef(e).name} to {Util.GetBestMasterName(m)}.");
        }

        [ConCommand(commandName = "use_equip", flags = ConVarFlags.ExecuteOnServer, helpText = "A player activates the equipment (fires on the next step): use_equip [player]")]
        private static void CcUseEquip(ConCommandArgs args)
        {
            RequireRun();
            CharacterMaster m = Player(args.Count > 0 ? args[0] : null);
            CharacterBody b = LivingBody(m);
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(m.inventory.currentEquipmentIndex);
            if (!def) throw new ConCommandException($"{Util.GetBestMasterName(m)} has no equipment.");
            b.requestEquipmentFire = true;
            Debug.Log($"{Util.GetBestMasterName(m)} activates {def.name}" + (b.equipmentSlot && b.equipmentSlot.cooldownTimer > 0f ? $" (cooling down: {b.equipmentSlot.cooldownTimer:0.0} s)." : "."));
        }

        [ConCommand(commandName = "give_money", flags = ConVarFlags.ExecuteOnServer, helpText = "A player earns gold: give_money N [player]")]
        private static void CcGiveMoney(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            if (!uint.TryParse(args[0], out uint n)) throw new ConCommandException("N must be a whole number >= 0.");
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            uint before = m.money;
            m.GiveMoney(n);
            Debug.Log($"{Util.GetBestMasterName(m)} earned {n} gold: {before} -> {m.money}.");
        }

        [ConCommand(commandName = "buy", flags = ConVarFlags.ExecuteOnServer, helpText = "A player opens a chest costing COST gold: buy COST [player]")]
        private static void CcBuy(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            if (!int.TryParse(args[0], out int cost) || cost < 0) throw new ConCommandException("COST must be a whole number >= 0.");
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            CharacterBody b = LivingBody(m);
            SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscChest1");
            Vector3 at = b.footPosition + b.transform.forward * 2f;
            GameObject chest = card.DoSpawn(at, Quaternion.identity, new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = at }, new Xoroshiro128Plus((ulong)Time.frameCount))).spawnedInstance;
            PurchaseInteraction pi = chest.GetComponent<PurchaseInteraction>();
            pi.Networkcost = cost;
            Frame.Run(); // the chest stands for a frame before it is opened: its Start rolls the item inside
            uint before = m.money;
            Interactor interactor = b.GetComponent<Interactor>();
            if (pi.GetInteractability(interactor) != Interactability.Available)
            {
                Debug.Log($"{Util.GetBestMasterName(m)} cannot open the chest (cost {cost}, gold {m.money}).");
                return;
            }
            interactor.AttemptInteraction(chest);
            Debug.Log($"{Util.GetBestMasterName(m)} opened {chest.name} for {cost} gold: {before} -> {m.money}.");
        }

        [ConCommand(commandName = "give_coins", flags = ConVarFlags.ExecuteOnServer, helpText = "A player picks up lunar coins: give_coins N [player]")]
        private static void CcGiveCoins(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            if (!uint.TryParse(args[0], out uint n)) throw new ConCommandException("N must be a whole number >= 0.");
            PlayerCharacterMasterController pc = Player(args.Count > 1 ? args[1] : null).playerCharacterMasterController;
            pc.lunarCoins += n;
            Debug.Log($"{pc.GetDisplayName()} picked up {n} lunar coin(s): now {pc.lunarCoins}.");
        }

        [ConCommand(commandName = "interact", flags = ConVarFlags.ExecuteOnServer, helpText = "A player walks up to a purchasable of the stage and uses it: interact OBJECT[#n] [player] (e.g. Chest1#2, LunarChest)")]
        private static void CcInteract(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            CharacterBody b = LivingBody(m);
            string name = args[0];
            int nth = 1, hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int k)) { name = name.Substring(0, hash); nth = k; }
            PurchaseInteraction[] all = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>();
            var found = all.Where(p => string.Equals(p.name.Replace("(Clone)", ""), name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (nth < 1 || nth > found.Count) throw new ConCommandException($"No '{args[0]}' here. Purchasables: {string.Join(", ", all.Select(p => p.name.Replace("(Clone)", "")).Distinct())}");
            PurchaseInteraction pi = found[nth - 1];
            TeleportHelper.TeleportBody(b, pi.transform.position + pi.transform.forward * 2f);
            PlayerCharacterMasterController pc = m.playerCharacterMasterController;
            uint gold = m.money, coins = pc ? pc.lunarCoins : 0u;
            Interactor interactor = b.GetComponent<Interactor>();
            Interactability can = pi.GetInteractability(interactor);
            if (can != Interactability.Available)
            {
                Debug.Log($"{Util.GetBestMasterName(m)} cannot use {pi.name} ({can}; cost {pi.cost} {pi.costType}).");
                return;
            }
            interactor.AttemptInteraction(pi.gameObject);
            Debug.Log($"{Util.GetBestMasterName(m)} uses {pi.name} for {pi.cost} {pi.costType}: gold {gold} -> {m.money}, lunar coins {coins} -> {(pc ? pc.lunarCoins : 0u)}.");
        }

        [ConCommand(commandName = "spawn", flags = ConVarFlags.ExecuteOnServer, helpText = "The monster director spawns monsters: spawn BODY [elite] [n]")]
        private static void CcSpawn(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            SpawnCard card = GameContent.CardForBody(args[0]);
            if (!card) throw new ConCommandException($"No monster '{args[0]}'. Bodies: {string.Join(", ", BodyCatalog.allBodyPrefabs.Select(p => p.name))}");
            EliteDef elite = null;
            int n = 1;
            for (int i = 1; i < args.Count; i++)
            {
                if (int.TryParse(args[i], out int k)) { n = Math.Max(1, k); continue; }
                elite = EliteCatalog.FindEliteDef(args[i]);
                if (!elite) throw new ConCommandException($"No elite '{args[i]}'. Elites: {string.Join(", ", EliteCatalog.eliteDefs.Select(e => e.name))}");
            }
            CombatDirector director = CombatDirector.instancesList.FirstOrDefault(d => d && d.teamIndex == TeamIndex.Monster && !d.isBossDirector)
                ?? CombatDirector.instancesList.FirstOrDefault(d => d);
            if (!director) throw new ConCommandException("This stage has no combat director.");
            CharacterBody near = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            int spawned = 0;
            for (int i = 0; i < n; i++) if (director.Spawn(card, elite, near ? near.transform : director.transform)) spawned++;
            Debug.Log($"Spawned {spawned}/{n} {card.name}{(elite ? " (" + elite.name + ")" : "")}; monsters alive: {TeamComponent.GetTeamMembers(TeamIndex.Monster).Count}.");
        }

        [ConCommand(commandName = "hit", flags = ConVarFlags.ExecuteOnServer, helpText = "A hit lands: hit ATTACKER VICTIM DAMAGE (player number/name or body name, e.g. BeetleBody#2)")]
        private static void CcHit(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(3);
            CharacterBody attacker = Target(args[0]);
            CharacterBody victim = Target(args[1]);
            float dmg = args.GetArgFloat(2);
            HealthComponent hc = victim.healthComponent;
            float before = hc.combinedHealth;
            var info = new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = dmg, position = victim.corePosition, procCoefficient = 1f, crit = false, damageColorIndex = DamageColorIndex.Default };
            GlobalEventManager.DealDamage(info, hc);
            Debug.Log($"{attacker.GetUserName()} hits {victim.GetUserName()} for {dmg:0.#}: " + (info.rejected ? "blocked." : $"{before:0.#} -> {(hc ? hc.combinedHealth : 0f):0.#}{(hc && hc.alive ? "" : " (dead)")}."));
        }

        [ConCommand(commandName = "kill", flags = ConVarFlags.ExecuteOnServer, helpText = "A character dies: kill TARGET [KILLER]")]
        private static void CcKill(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            CharacterBody victim = Target(args[0]);
            CharacterBody killer = args.Count > 1 ? Target(args[1]) : null;
            string name = victim.GetUserName();
            victim.healthComponent.Suicide(killer ? killer.gameObject : null, killer ? killer.gameObject : null);
            Debug.Log($"{name} died{(killer ? " (killed by " + killer.GetUserName() + ")" : "")}.");
        }

        [ConCommand(commandName = "fire", flags = ConVarFlags.ExecuteOnServer, helpText = "A player's skill fires a projectile: fire PROJECTILE [player]")]
        private static void CcFire(ConCommandArgs args)
        {
            RequireRun();
            args.CheckArgumentCount(1);
            int idx = ProjectileCatalog.FindProjectileIndex(args[0]);
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(idx);
            if (!prefab) throw new ConCommandException($"No projectile '{args[0]}'.");
            CharacterMaster m = Player(args.Count > 1 ? args[1] : null);
            CharacterBody b = LivingBody(m);
            Vector3 aim = b.inputBank ? b.inputBank.aimDirection : b.transform.forward;
            ProjectileManager.instance.FireProjectile(prefab, b.corePosition, Util.QuaternionSafeLookRotation(aim), b.gameObject, b.damage, 0f, Util.CheckRoll(b.crit, m));
            ProjectileDamage shot = ProjectileManager.instance.lastFired ? ProjectileManager.instance.lastFired.GetComponent<ProjectileDamage>() : null;
            Debug.Log($"{Util.GetBestMasterName(m)} fires {prefab.name}: " + (shot ? $"damage {shot.damage:0.##}." : "no projectile came out."));
        }

        [ConCommand(commandName = "teleporter", flags = ConVarFlags.ExecuteOnServer, helpText = "The players go to the teleporter, start its event and hold the zone until it is charged.")]
        private static void CcTeleporter(ConCommandArgs args)
        {
            RequireRun();
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (!tp) throw new ConCommandException("This stage has no teleporter.");
            CharacterBody first = null;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                CharacterBody b = pc && pc.master ? pc.master.GetBody() : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                TeleportHelper.TeleportBody(b, tp.transform.position + new Vector3(2f, 0f, 2f));
                first = first ? first : b;
            }
            if (!first) throw new ConCommandException("No living player.");
            if (tp.isIdle) tp.OnInteractionBegin(first.GetComponent<Interactor>()); // the teleporter itself, not the Primordial one's toggle
            float start = Run.instance.GetRunStopwatch();
            int frames = RunFrames(1800f, () => !tp || tp.isCharged || !Run.instance || Run.instance.isGameOverServer);
            if (!tp) { Debug.Log("The teleporter is gone."); return; }
            Debug.Log(tp.isCharged
                ? $"Teleporter charged in {Run.instance.GetRunStopwatch() - start:0.0} s ({frames} frames); monsters alive: {TeamComponent.GetTeamMembers(TeamIndex.Monster).Count}. next_stage leaves."
                : $"Teleporter not charged after {frames} frames ({tp.chargeFraction * 100f:0}%).");
        }

        [ConCommand(commandName = "wait", helpText = "Time passes: frames at the fixed step: wait SECONDS")]
        private static void CcWait(ConCommandArgs args)
        {
            args.CheckArgumentCount(1);
            float s = args.GetArgFloat(0);
            int n = RunFrames(Math.Max(0f, s));
            Debug.Log($"Waited {s:0.##} s ({n} frames).");
        }
    }
}
