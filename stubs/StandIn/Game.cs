// Stand-in host (not the game): a run on a flat floor, spawning players, enemies and AI, their input, and the
// example's steps. Both example/ and tests/ drive the plug-in through this.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace StandIn
{
    public static class Game
    {
        /// What a player holds: buttons with the fixed steps left, move input and aim.
        public sealed class Controls
        {
            public readonly Dictionary<string, int> held = new Dictionary<string, int>();
            public Vector2 move;
            public int moveSteps;
            public Vector3 aim = Vector3.forward;
        }

        static readonly string[] Buttons = { "primary", "secondary", "utility", "special", "jump", "sprint" };
        public static readonly List<CharacterMaster> Players = new List<CharacterMaster>();
        static readonly Dictionary<CharacterMaster, Controls> controls = new Dictionary<CharacterMaster, Controls>();
        public static int Acting = 0;

        public static CharacterMaster Player => Acting < Players.Count ? Players[Acting] : null;
        public static CharacterBody PlayerBody => Player ? Player.GetBody() : null;
        public static Controls ControlsOf(CharacterMaster master) => controls[master];

        /// Clears the scene and starts a run on a flat floor on the world layer.
        public static void StartRun()
        {
            Engine.Reset();
            LocalUserManager.ClearUsers();
            Players.Clear();
            controls.Clear();
            RoR2.Orbs.OrbManager.instance.Clear();
            Acting = 0;
            UnityEngine.Random.InitState(1);
            Physics.floorEnabled = true;
            Physics.floorLayer = LayerIndex.world.intVal;
            new GameObject("Run").AddComponent<Run>();
            Engine.Step();
        }

        /// A local player: a master with a player controller and a local user, a HUD and a camera following it.
        public static CharacterBody SpawnPlayer(string survivor, Vector3 position)
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef(survivor);
            if (def == null)
            {
                Engine.Log($"unknown survivor '{survivor}' (known: {string.Join(", ", SurvivorCatalog.allSurvivorDefs.Select(d => d.cachedName))})");
                return null;
            }
            var masterObject = new GameObject("PlayerMaster");
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            PlayerCharacterMasterController controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            master.bodyPrefab = def.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            var player = new Rewired.Player { name = "Player" + (Players.Count + 1) };
            player.controllers.hasKeyboard = Players.Count == 0;
            LocalUser user = LocalUserManager.AddUser(controller, player);
            var rig = new GameObject("CameraRig", typeof(Camera)).AddComponent<CameraRigController>();
            rig.sceneCam = rig.GetComponent<Camera>();
            user.cameraRigController = rig;
            HUD.Create(master, user, rig);
            Players.Add(master);
            controls[master] = new Controls();
            CharacterBody body = master.SpawnBody(position, Quaternion.LookRotation(Vector3.forward));
            rig.target = body.gameObject;
            return body;
        }

        /// A monster-team body with a master and no AI.
        public static CharacterBody SpawnEnemy(Vector3 position)
        {
            var master = new GameObject("EnemyMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            master.teamIndex = TeamIndex.Monster;
            return master.SpawnBody(position, Quaternion.LookRotation(Vector3.back));
        }

        /// A survivor's own monster master, with its AI.
        public static CharacterBody SpawnAI(string survivor, Vector3 position)
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef(survivor);
            GameObject prefab = def ? MasterCatalog.FindMasterForBody(def.bodyPrefab) : null;
            if (prefab == null)
            {
                Engine.Log($"unknown survivor '{survivor}'");
                return null;
            }
            CharacterMaster master = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            return master.SpawnBody(position, Quaternion.LookRotation(Vector3.back));
        }

        public static void Hurt(CharacterBody body, float amount)
        {
            body.healthComponent.TakeDamage(new DamageInfo { damage = amount, position = body.corePosition, procCoefficient = 0f });
        }

        /// Runs fixed steps, feeding each player's held input to its body first.
        public static void Step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (CharacterMaster master in Players.ToArray())
                {
                    Controls c = controls[master];
                    CharacterBody body = master ? master.GetBody() : null;
                    InputBankTest bank = body ? body.inputBank : null;
                    if (bank)
                    {
                        bank.skill1.PushState(Held(c, "primary")); bank.skill2.PushState(Held(c, "secondary"));
                        bank.skill3.PushState(Held(c, "utility")); bank.skill4.PushState(Held(c, "special"));
                        bank.jump.PushState(Held(c, "jump")); bank.sprint.PushState(Held(c, "sprint"));
                        bank.rawMoveData = c.moveSteps > 0 ? c.move : Vector2.zero;
                        // Move input is laid straight onto world x and z, so move:1,0 always heads
                        // along +x. The game's player controller turns the stick input by the
                        // camera's heading instead.
                        bank.moveVector = new Vector3(bank.rawMoveData.x, 0f, bank.rawMoveData.y);
                        bank.aimDirection = c.aim;
                    }
                    foreach (string button in c.held.Keys.ToArray()) if (--c.held[button] <= 0) c.held.Remove(button);
                    if (c.moveSteps > 0) c.moveSteps--;
                }
                Engine.Step();
            }
        }

        static bool Held(Controls c, string button) => c.held.ContainsKey(button);

        /// Runs one of the example's steps; an unknown or malformed step is reported and skipped. Holds joined
        /// with '+' (press:utility+move:1,0) start together and run as long as the longest.
        public static void Do(string step)
        {
            int run = step.Split('+').Max(Hold);
            if (run > 0) Step(run);
        }

        static int Hold(string step)
        {
            string[] parts = step.Split(':');
            try
            {
                Controls c = Player ? controls[Player] : null;
                // A body spawned by an earlier step has its stats before this step reads or hurts it.
                if (parts[0] is "hurt" or "status" or "hud") Engine.StartPending();
                switch (parts[0])
                {
                    case "enemy": SpawnEnemy(Vec(parts[1])); break;
                    case "ally": SpawnPlayer(parts[1], Vec(parts[2])); break;
                    case "ai": SpawnAI(parts[1], Vec(parts[2])); break;
                    case "as":
                        int n = int.Parse(parts[1]);
                        if (n < 1 || n > Players.Count) throw new ArgumentException($"no player {n}");
                        Acting = n - 1;
                        break;
                    case "press" when Buttons.Contains(parts[1]) && c != null:
                        int steps = parts.Length > 2 ? int.Parse(parts[2]) : 1;
                        c.held[parts[1]] = steps;
                        return steps;
                    case "move" when c != null:
                        float[] xz = Floats(parts[1], 2);
                        c.move = new Vector2(xz[0], xz[1]);
                        return c.moveSteps = parts.Length > 2 ? int.Parse(parts[2]) : 1;
                    case "aim" when c != null: c.aim = Vec(parts[1]).normalized; break;
                    case "key":
                        Input.TapKey((KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true));
                        return 1;
                    case "hurt" when PlayerBody: Hurt(PlayerBody, float.Parse(parts[1], CultureInfo.InvariantCulture)); break;
                    case "wait": return int.Parse(parts[1]);
                    case "hud": PrintHud(); break;
                    case "status": PrintStatus(); break;
                    default: Engine.Log($"unknown step '{step}'"); break;
                }
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException
                                          || error is OverflowException)
            {
                Engine.Log($"bad step '{step}': {error.Message}");
            }
            return 0;
        }

        static float[] Floats(string text, int count)
        {
            float[] values = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != count) throw new FormatException($"{count} numbers expected");
            return values;
        }

        static Vector3 Vec(string text)
        {
            float[] v = Floats(text, 3);
            return new Vector3(v[0], v[1], v[2]);
        }

        static string F(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

        public static void PrintStatus()
        {
            foreach (CharacterBody body in Engine.LiveComponents().OfType<CharacterBody>())
            {
                HealthComponent health = body.healthComponent;
                int player = Players.FindIndex(m => m && m.GetBody() == body);
                string who = player >= 0 ? $" (player {player + 1})" : $" ({body.teamComponent?.teamIndex})";
                var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => (BuffIndex)i)
                    .Where(i => body.GetBuffCount(i) > 0).Select(i => $"{BuffCatalog.GetBuffDef(i).name} x{body.GetBuffCount(i)}");
                SkillLocator locator = body.skillLocator;
                var skills = locator ? new[] { locator.primary, locator.secondary, locator.utility, locator.special }
                    .Where(s => s).Select(s => $"{s.skillDef?.skillName ?? s.skillName} {s.stock}/{s.maxStock}") : Enumerable.Empty<string>();
                Engine.Log($"status {body.name}{who} at {F(body.transform.position)} health {health.health:0.0}/{health.fullHealth:0.0}" +
                           $" barrier {health.barrier:0.0} shield {health.shield:0.0} buffs [{string.Join(", ", buffs)}]" +
                           $" skills [{string.Join(", ", skills)}]");
            }
        }

        public static void PrintHud()
        {
            foreach (HUD hud in HUD.instancesList)
            {
                var texts = hud.GetComponentsInChildren<Text>().Where(t => !string.IsNullOrEmpty(t.text)).Select(t => t.text.Replace("\n", " "));
                Engine.Log($"hud {hud.targetBodyObject?.name}: {string.Join(" | ", texts)}");
            }
        }
    }
}
