// The game's side for the Slayer survivor plug-in: loads it as BepInEx would, runs the game's start
// (content providers, catalogs, language, onLoad), spawns bodies, feeds the player's input, runs time
// through the engine loop, and reports what happens as it happens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using SlayerMod;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2Host
{
    public class Game
    {
        static Game _instance;
        /// <summary>The one game of this process: the plug-in and its content load once.</summary>
        public static Game Instance => _instance ??= new Game();

        /// <summary>Where every report line goes; the console unless a caller takes them.</summary>
        public Action<string> Print = System.Console.WriteLine;
        public readonly BaseUnityPlugin Plugin;
        public readonly SurvivorDef Survivor;
        public CharacterBody Slayer { get; private set; }
        public readonly HashSet<string> Held = new HashSet<string>();

        readonly Dictionary<CharacterBody, string> _names = new Dictionary<CharacterBody, string>();
        readonly Dictionary<EntityStateMachine, Type> _states = new Dictionary<EntityStateMachine, Type>();
        readonly Dictionary<CharacterBody, int[]> _buffs = new Dictionary<CharacterBody, int[]>();
        readonly HashSet<CharacterBody> _dead = new HashSet<CharacterBody>();
        readonly HashSet<MonoBehaviour> _effects = new HashSet<MonoBehaviour>();
        readonly Camera _camera;
        int _voices;
        bool _falls;
        string _drawn = "";

        Game()
        {
            NetworkServer.active = true;
            StandInAssets.RegisterAll();
            // The game's console and its sound settings (0-100), there before any mod loads.
            RoR2.Console.instance = new RoR2.Console();
            foreach (var setting in new[] { "volume_master", "volume_sfx" })
                RoR2.Console.instance.RegisterConVar(new RoR2.ConVar.BaseConVar(setting, "100"));
            Report("game", "loading the plug-in");
            // BepInEx finds the plug-in class in the assembly and puts it on a GameObject, which runs its Awake.
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SlayerMod.dll"));
            var type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx " + type.Name).AddComponent(type);

            var packs = new List<ContentPack>();
            foreach (var provider in ContentManager.CollectContentPackProviders())
            {
                var pack = new ContentPack();
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(pack);
            }
            ContentManager.SetContentPacks(packs);
            Language.SetCurrentLanguage("en");
            RoR2Application.InvokeOnLoad();
            NetworkManagerSystem.InvokeOnStartClient(new NetworkClient());
            Survivor = SurvivorCatalog.allSurvivorDefs.First();

            _camera = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.main = _camera;
            GlobalEventManager.onServerDamageDealt += report => Report("damage",
                $"{Name(report.attackerBody)} hit {Name(report.victimBody)} for {report.damageDealt:0.#}" +
                $"{(report.damageInfo.crit ? " (crit)" : "")}, health left {report.victim.health:0.#}" +
                (report.victim.GetComponent<IPhysMotor>() is { } m && m.velocity != Vector3.zero ? $", velocity {m.velocity}" : ""));
            NetworkServer.onMessageDelivered += (id, size, handlers) => Report("net", $"message {id} ({size} bytes) to {handlers} handler(s)");
        }

        /// <summary>Runs a provider step to its end, a frame for each yield, as the game's loader does.</summary>
        static void Run(IEnumerator step)
        {
            while (step.MoveNext()) EngineLoop.Frame();
        }

        public void Report(string what, string text) => Print($"[{Time.time,7:0.00}] {what,-7} {text}");

        public string Name(CharacterBody body)
        {
            if (!body) return "nobody";
            return _names.TryGetValue(body, out var name) ? name : Language.GetString(body.baseNameToken);
        }

        /// <summary>The survivor's name, subtitle and description, and each loadout slot's choices.</summary>
        public void Describe()
        {
            var body = Survivor.bodyPrefab.GetComponent<CharacterBody>();
            Print($"Survivor: {Language.GetString(Survivor.displayNameToken)}, {Language.GetString(body.subtitleNameToken)}");
            Print($"  {Language.GetString(Survivor.descriptionToken)}");
            var locator = Survivor.bodyPrefab.GetComponent<SkillLocator>();
            Print($"  passive: {Language.GetString(locator.passiveSkill.skillNameToken)}");
            foreach (var slot in Survivor.bodyPrefab.GetComponents<GenericSkill>())
                Print($"  {slot.skillName}: " + string.Join(" | ", slot.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken))));
        }

        /// <summary>The select screen: the survivor's display, its skins, and a skill strip per slot.</summary>
        public void Select()
        {
            var display = Object.Instantiate(Survivor.displayPrefab);
            display.SetActive(true);
            var model = display.GetComponentInChildren<CharacterModel>();
            var skins = model.GetComponent<ModelSkinController>().skins;
            Report("select", "skins: " + string.Join(", ", skins.Select(s => Language.GetString(s.nameToken))));
            var screen = new GameObject("CharacterSelect", typeof(RectTransform)).AddComponent<CharacterSelectController>();
            screen.SelectSurvivor(Survivor);
            EngineLoop.Frame();
            EngineLoop.Frame();
            Report("select", $"display plays {Clip(model.GetComponent<SlayerRig>())}");
            for (int i = 0; i < screen.transform.childCount; i++)
            {
                // The hover text as the layout lays it: its own height, or the height a layout element asks for,
                // the first column ending its bottom margin short of that.
                var text = screen.transform.GetChild(i).GetComponent<HGButton>().hoverLanguageTextMeshController.GetComponent<TMP_Text>();
                var layout = text.GetComponent<UnityEngine.UI.LayoutElement>();
                Report("select", $"{screen.transform.GetChild(i).name}: font {text.fontSize:0.#}, " + (layout && layout.enabled
                    ? $"columns {layout.preferredHeight - text.margin.w:0} and {layout.preferredHeight:0} high"
                    : $"one column {text.GetPreferredValues(text.text, text.rectTransform.rect.width, 0f).y:0} high"));
            }
        }

        /// <summary>Puts the Slayer in the world with the loadout: secondary and super variants and the skin.</summary>
        public CharacterBody Spawn(int secondary = 0, int super = 0, int skin = 0)
        {
            var master = new GameObject("SlayerMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<Inventory>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = Survivor.bodyPrefab;
            Slayer = master.SpawnBody(Vector3.zero, Quaternion.identity);
            _names[Slayer] = "Slayer";
            var slots = Slayer.GetComponents<GenericSkill>();
            var secondarySlot = Slayer.skillLocator.secondary;
            secondarySlot.SetBaseSkill(secondarySlot.skillFamily.variants[secondary].skillDef);
            var superSlot = slots.First(s => s.skillName == SlayerContent.SuperSlotName);
            superSlot.SetBaseSkill(superSlot.skillFamily.variants[super].skillDef);
            Slayer.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
            // The stage fades in from black over a second.
            FadeToBlackManager.fadeAmount = 1f;
            Report("spawn", $"Slayer: secondary {Language.GetString(secondarySlot.skillDef.skillNameToken)}, " +
                $"super {Language.GetString(superSlot.skillDef.skillNameToken)}, skin {skin} (" + string.Join(", ", Slayer.modelLocator.modelTransform
                .GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial ? r.sharedMaterial.name : "none").Distinct()) + ")");
            return Slayer;
        }

        public CharacterBody Enemy(string kind, float x, float z)
        {
            var master = new GameObject(kind + "Master").AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.bodyPrefab = StandInAssets.EnemyBodies[kind];
            var body = master.SpawnBody(new Vector3(x, 0f, z), Quaternion.identity);
            _names[body] = $"{kind}#{_names.Count}";
            Report("enemy", $"{_names[body]} at ({x}, {z}), health {body.healthComponent.health:0}");
            return body;
        }

        /// <summary>A new stage: every body and its master go, and the player's buttons are let go.</summary>
        public void Reset()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (body.master) Object.Destroy(body.master.gameObject);
                Object.Destroy(body.gameObject);
            }
            foreach (var block in Object.FindObjectsOfType<BoxCollider>()) Object.Destroy(block.gameObject);
            Held.Clear();
            Slayer = null;
            EngineLoop.Frame();
        }

        public void Aim(Vector3 direction) => Slayer.inputBank.aimDirection = direction;
        public void Move(Vector3 direction) => Slayer.inputBank.moveVector = direction;

        /// <summary>Holds the button for the seconds given while time runs, or for one tick.</summary>
        public void Press(string button, float seconds = 0f)
        {
            Held.Add(button);
            Tick();
            Wait(seconds - Time.fixedDeltaTime);
            Held.Remove(button);
        }

        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Time.fixedDeltaTime) Tick();
        }

        /// <summary>The Slayer takes the damage, as from an enemy's hit.</summary>
        public void Hurt(float amount)
        {
            var enemy = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b != Slayer && b.healthComponent.alive);
            Slayer.healthComponent.TakeDamage(new DamageInfo
            {
                damage = amount, attacker = enemy ? enemy.gameObject : null, position = Slayer.corePosition,
                damageType = DamageType.Generic, procCoefficient = 1f,
            });
        }

        /// <summary>The Slayer picks up an item, named as the game's content names it (DLC1Content.Items).</summary>
        public void Give(string item, int count = 1)
        {
            Slayer.master.inventory.GiveItem((ItemDef)typeof(DLC1Content.Items).GetField(item).GetValue(null), count);
            Report("item", $"Slayer picks up {count} {item}");
        }

        /// <summary>The game puts the Slayer somewhere else (as after falling out of the map) and tells its teleport handlers.</summary>
        public void Teleport(Vector3 position)
        {
            var from = Slayer.transform.position;
            Slayer.characterMotor.Motor.SetPosition(position);
            foreach (var handler in Slayer.GetComponents<ITeleportHandler>()) handler.OnTeleport(from, position);
            Report("teleport", $"Slayer from {from} to {position}");
        }

        /// <summary>A solid block of the stage (a wall, a ceiling), given by its centre and size.</summary>
        public void Block(Vector3 centre, Vector3 size)
        {
            var block = new GameObject("block") { layer = LayerIndex.world.intVal };
            block.transform.position = centre;
            block.AddComponent<BoxCollider>().size = size;
            Report("world", $"block at {centre}, size {size}");
        }

        /// <summary>One frame: the player's input, the fade, the engine loop, then what changed.</summary>
        public void Tick()
        {
            if (Slayer)
            {
                var input = Slayer.inputBank;
                input.skill1.PushState(Held.Contains("primary"));
                input.skill2.PushState(Held.Contains("secondary"));
                input.skill3.PushState(Held.Contains("utility"));
                input.skill4.PushState(Held.Contains("special"));
                input.jump.PushState(Held.Contains("jump"));
                input.sprint.PushState(Held.Contains("sprint"));
                _camera.transform.position = Slayer.transform.position + new Vector3(0f, 3f, -8f);
            }
            FadeToBlackManager.fadeAmount = Mathf.Max(0f, FadeToBlackManager.fadeAmount - Time.fixedDeltaTime);
            EngineLoop.Frame();
            Observe();
        }

        void Observe()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                foreach (var machine in body.GetComponents<EntityStateMachine>())
                {
                    var type = machine.state?.GetType();
                    if (_states.TryGetValue(machine, out var last) && last == type) continue;
                    _states[machine] = type;
                    Report("state", $"{Name(body)} {machine.customName}: {type?.Name}");
                }
                var counts = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => body.GetBuffCount((BuffIndex)i)).ToArray();
                if (_buffs.TryGetValue(body, out var before))
                    for (int i = 0; i < counts.Length; i++)
                        if (counts[i] != before[i])
                            Report("buff", $"{Name(body)} {BuffCatalog.GetBuffDef((BuffIndex)i).name} {before[i]} -> {counts[i]}");
                _buffs[body] = counts;
                if (!body.healthComponent.alive && _dead.Add(body)) Report("death", $"{Name(body)} died");
            }
            bool falls = Slayer && (Slayer.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0;
            if (Slayer && falls != _falls) Report("flags", $"Slayer {(falls ? "takes" : "ignores")} fall damage");
            _falls = falls;
            foreach (var effect in Object.FindObjectsOfType<VfxInstance>())
                if (_effects.Add(effect)) Report("effect", effect.name.Replace("(Clone)", ""));
            // Looks made in code: bat swarms, glide looks and sky covers, from when they show to when they go.
            foreach (var look in Object.FindObjectsOfType<BatSwarm>().Concat<MonoBehaviour>(Object.FindObjectsOfType<GlideLook>()).Concat(Object.FindObjectsOfType<SkyFade>()))
                if (_effects.Add(look)) Report("effect", $"{look.GetType().Name} {look.name}" + (look is BatSwarm ? $" of {look.transform.childCount} bats" : "") +
                    (look.transform.parent ? $" on {look.transform.parent.name}" : ""));
            foreach (var gone in _effects.Where(e => !e && !(e is VfxInstance)))
                Report("effect", $"{gone.GetType().Name} gone");
            _effects.RemoveWhere(e => !e);
            if (SlayerAudio.ActiveVoices != _voices)
            {
                _voices = SlayerAudio.ActiveVoices;
                Report("audio", $"{_voices} voice(s), peak {SlayerAudio.ReadPeak():0.000}");
            }
            var drawn = string.Join(" ", GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => d.Text));
            if (drawn != _drawn && drawn.Length > 0) Report("drawn", drawn);
            _drawn = drawn;
        }

        /// <summary>The clip the rig shows: its action, else its locomotion.</summary>
        public static string Clip(SlayerRig rig)
        {
            if (!rig) return "none";
            var field = typeof(SlayerRig).GetField(rig.ActionPlaying ? "_action" : "_locomotion", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((ClipData)field.GetValue(rig)).Name;
        }

        /// <summary>The rate the rig plays that clip at, 1 being the clip's own.</summary>
        public static float Rate(SlayerRig rig) => rig ? (float)typeof(SlayerRig)
            .GetField(rig.ActionPlaying ? "_actionSpeed" : "_locoSpeed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig) : 0f;

        public void Status()
        {
            var body = Slayer;
            if (!body) { Print("no Slayer"); return; }
            var rig = body.modelLocator.modelTransform.GetComponent<SlayerRig>();
            Report("status", $"Slayer at {body.transform.position}, velocity {body.characterMotor.velocity}, " +
                $"grounded {body.characterMotor.isGrounded}, health {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#}, " +
                $"sprinting {body.isSprinting}, clip {Clip(rig)}" + (Rate(rig) != 1f ? $" at {Rate(rig):0.##}x" : ""));
            Report("status", "states: " + string.Join(", ", body.GetComponents<EntityStateMachine>().Select(m => $"{m.customName} {m.state?.GetType().Name}")));
            Report("status", "skills: " + string.Join(", ", body.GetComponents<GenericSkill>().Select(s =>
                $"{s.skillName} {s.skillDef?.skillName} {s.stock}/{s.maxStock}" + (s.cooldownRemaining > 0 ? $" ({s.cooldownRemaining:0.0}s)" : ""))));
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Where(i => body.GetBuffCount((BuffIndex)i) > 0)
                .Select(i => $"{BuffCatalog.GetBuffDef((BuffIndex)i).name} x{body.GetBuffCount((BuffIndex)i)}");
            Report("status", "buffs: " + string.Join(", ", buffs));
            foreach (var enemy in CharacterBody.readOnlyInstancesList.Where(b => b != body))
                Report("status", $"{Name(enemy)} at {enemy.transform.position}, health {enemy.healthComponent.health:0.#}");
        }
    }
}
