// Stand-in for the game's own assemblies (Il2CppScheduleOne.*), not the game: the parts of it that
// Date Night calls, plus World, which loads a small town for a host to play in. Everything a
// player would see is printed to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Il2CppScheduleOne.DevUtilities
{
    // Each singleton registers itself as the instance when it is made, as Awake would.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected Singleton() { Instance = (T)this; }
    }
    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        protected NetworkSingleton() { Instance = (T)this; }
    }
    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected PlayerSingleton() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueController : MonoBehaviour
    {
        public class DialogueChoice
        {
            public string ChoiceText;
            public bool Enabled = true;
            public bool ShowWorldspaceDialogue = true;
            public UnityEvent onChoosen = new();
            internal int Priority;
        }

        private readonly List<DialogueChoice> _choices = new();
        public float Cooldown { get; private set; }

        public void AddDialogueChoice(DialogueChoice choice, int priority = 0) { choice.Priority = priority; _choices.Add(choice); }
        public void SetCooldown(float seconds) { Cooldown = seconds; }

        /// <summary>The player talks to this person: the enabled choices open, highest priority first.</summary>
        public void Interacted()
        {
            GetComponentInParent<NPC>().DialogueHandler.Open(_choices.Where(c => c.Enabled).OrderByDescending(c => c.Priority).ToList());
        }
    }

    public class DialogueHandler : MonoBehaviour
    {
        private List<DialogueController.DialogueChoice> _shown = new();
        public bool IsDialogueInProgress { get; private set; }
        public string LastLine { get; private set; }
        private string Who => GetComponent<NPC>().FirstName;

        public void ShowWorldspaceDialogue(string text, float duration)
        {
            LastLine = text;
            Console.WriteLine(Who + " says: \"" + text + "\"");
        }

        internal void Open(List<DialogueController.DialogueChoice> choices)
        {
            _shown = choices;
            IsDialogueInProgress = true;
            Console.WriteLine("Talking to " + Who + (choices.Count == 0 ? ": nothing to say." : ":"));
            for (int i = 0; i < choices.Count; i++) Console.WriteLine("  choose " + i + ": " + choices[i].ChoiceText);
        }

        public void ChoiceSelected(int index)
        {
            if (!IsDialogueInProgress) throw new InvalidOperationException("not talking to " + Who);
            if (index < 0 || index >= _shown.Count) throw new ArgumentOutOfRangeException(nameof(index), "no choice " + index);
            _shown[index].onChoosen.Invoke();
        }

        public void EndDialogue()
        {
            if (IsDialogueInProgress) Console.WriteLine("(" + Who + " and you stop talking.)");
            IsDialogueInProgress = false;
            _shown = new();
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public class Message
    {
        public enum ESenderType { Player, Other }
        public readonly string text;
        public readonly ESenderType sender;
        public Message(string text, ESenderType sender, bool endOfGroup = false, int messageId = -1) { this.text = text; this.sender = sender; }
    }

    public class Response
    {
        public readonly string text, label;
        public readonly Il2CppSystem.Action callback;
        public Response(string text, string label, Il2CppSystem.Action callback = null, bool disableDefaultResponseBehaviour = false) { this.text = text; this.label = label; this.callback = callback; }
    }

    /// <summary>The phone thread with one person: its messages and the reply buttons on show.</summary>
    public class MSGConversation
    {
        internal static readonly List<MSGConversation> All = new();
        public readonly NPC Sender;
        public readonly List<Message> messageHistory = new();
        public readonly List<Response> currentResponses = new();
        public bool IsSenderKnown { get; private set; }
        public bool EntryVisible { get; private set; }
        public static MSGConversation LastWithResponses => All.LastOrDefault(c => c.currentResponses.Count > 0);

        public MSGConversation(NPC sender) { Sender = sender; All.Add(this); }
        public void EnsureUIExists() { }
        public void SetIsKnown(bool known) { IsSenderKnown = known; }
        public void SetEntryVisibility(bool visible) { EntryVisible = visible; }
        public void EntryClicked() { PlayerSingleton<UI.Phone.Messages.MessagesApp>.Instance.Show(this); }

        public void SendMessage(Message m, bool notify = true, bool network = true)
        {
            All.Remove(this); All.Add(this);
            messageHistory.Add(m);
            Console.WriteLine("[text] " + (m.sender == Message.ESenderType.Player ? "You" : Sender.FirstName) + ": " + m.text);
        }

        public void ClearResponses(bool network = false) { currentResponses.Clear(); }

        public void ShowResponses(Il2CppSystem.Collections.Generic.List<Response> responses, float delay = 0f, bool network = true)
        {
            currentResponses.Clear();
            currentResponses.AddRange(responses);
            for (int i = 0; i < responses.Count; i++) Console.WriteLine("  reply " + i + ": " + responses[i].text);
        }

        /// <summary>The player taps a reply button: it is sent as the player's text, then its callback runs.</summary>
        public void ChooseResponse(int index)
        {
            var r = currentResponses[index];
            currentResponses.Clear();
            SendMessage(new Message(r.text, Message.ESenderType.Player));
            r.callback?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID, FirstName, LastName;
        public MSGConversation MSGConversation;
        public DialogueHandler DialogueHandler;
        public NPCMovement Movement;
        public bool IsVisible { get; private set; } = true;

        public void SetVisible(bool visible, bool network = false)
        {
            if (visible != IsVisible) Console.WriteLine("(" + FirstName + (visible ? " can be seen again.)" : " is out of sight.)"));
            IsVisible = visible;
        }
    }

    public static class NPCManager
    {
        public static NPC GetNPC(string id) => UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsSortMode.None).FirstOrDefault(n => n.ID == id);
    }

    /// <summary>Walks toward the destination at a steady pace each frame while the agent is on.</summary>
    public class NPCMovement : MonoBehaviour
    {
        public float Speed = 3f;
        private Vector3? _dest;
        public bool IsMoving => _dest.HasValue;

        public void SetDestination(Vector3 pos) { _dest = pos; }
        public void Stop() { _dest = null; }
        public void Warp(Vector3 pos) { _dest = null; transform.position = pos; }

        internal void Step(float dt)
        {
            var agent = GetComponent<NavMeshAgent>();
            if (_dest == null || (agent != null && !agent.enabled)) return;
            var to = _dest.Value - transform.position;
            float step = Speed * dt;
            if (to.magnitude <= step) { transform.position = _dest.Value; _dest = null; return; }
            transform.position += to.normalized * step;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to);
        }
    }

    /// <summary>The person's own routine: while it is on, they walk back to their usual spot.</summary>
    public class NPCScheduleManager : MonoBehaviour
    {
        public Vector3 Spot;
        public bool ScheduleEnabled { get; private set; } = true;
        public void EnableSchedule() { ScheduleEnabled = true; }
        public void DisableSchedule() { ScheduleEnabled = false; }

        internal void Step()
        {
            var mv = GetComponent<NPCMovement>();
            if (ScheduleEnabled && !mv.IsMoving && (transform.position - Spot).sqrMagnitude > 1f) mv.SetDestination(Spot);
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class Bed : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Doors
{
    public class DoorController : MonoBehaviour { }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
        public PlayerHealth Health;
        public CapsuleCollider CapCol;
        public GameObject CurrentVehicle;
        public bool IsArrested { get; private set; }
        public int BailAmount { get; private set; }

        public void Arrest(int bail)
        {
            IsArrested = true; BailAmount = bail;
            Console.WriteLine("[game] You've been arrested. Bail is $" + bail + ".");
        }
        public void Free()
        {
            if (IsArrested) Console.WriteLine("[game] You're out of custody.");
            IsArrested = false; BailAmount = 0;
        }
    }

    public class PlayerHealth : MonoBehaviour
    {
        public float CurrentHealth { get; private set; } = 100f;
        public void SetHealth(float health) { CurrentHealth = health; }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public static float StaticMoveSpeedMultiplier { get; set; } = 1f;
        public CharacterController Controller;
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static readonly List<Property> OwnedProperties = new();
        public string PropertyName, PropertyCode;
        public Transform InteriorSpawnPoint, NPCSpawnPoint, SpawnPoint;
        public GameObject BoundingBox;
        public event Action onRaid;

        public bool DoBoundsContainPoint(Vector3 p) => BoundingBox.GetComponent<Collider>().bounds.Contains(p);

        public void Raid()
        {
            Console.WriteLine("[game] A crew is breaking into " + PropertyName + "!");
            onRaid?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>One game minute passes each second; midnight starts a new day.</summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        private float _carry;
        public int CurrentTime { get; private set; } = 800;
        public int ElapsedDays { get; internal set; }
        public event Action<int> onSleepEnd;

        internal static int ToMinutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
        internal static int ToHhmm(int minutes) => minutes / 60 * 100 + minutes % 60;

        public void SetTime(int hhmm) { CurrentTime = hhmm; }

        internal void Step(float dt)
        {
            _carry += dt;
            while (_carry >= 1f) { _carry -= 1f; AddMinutes(1); }
        }

        private void AddMinutes(int n)
        {
            int total = ToMinutes(CurrentTime) + n;
            ElapsedDays += total / 1440;
            CurrentTime = ToHhmm(total % 1440);
        }

        /// <summary>Moves the clock on to the next time it reads hhmm.</summary>
        public void SkipTo(int hhmm)
        {
            int n = (ToMinutes(hhmm) - ToMinutes(CurrentTime) + 1440) % 1440;
            AddMinutes(n == 0 ? 1440 : n);
        }

        /// <summary>Sleeps until 7 AM, then tells whoever listens how many minutes passed.</summary>
        public void Sleep()
        {
            int before = ElapsedDays * 1440 + ToMinutes(CurrentTime);
            SkipTo(700);
            int slept = ElapsedDays * 1440 + ToMinutes(CurrentTime) - before;
            Console.WriteLine("[game] You sleep until 7:00 AM, day " + ElapsedDays + ".");
            onSleepEnd?.Invoke(slept);
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance { get; internal set; } = 500f;
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance += change;
            Console.WriteLine("[cash] " + (change >= 0 ? "+" : "-") + "$" + Math.Abs(change) + ", now $" + cashBalance + ".");
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>Saves the game's own state to game.json in the save folder, then lets listeners save theirs.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public string SaveFolder;
        public event Action onSaveStart;

        public void Save()
        {
            System.IO.Directory.CreateDirectory(SaveFolder);
            var tm = GameTime.TimeManager.Instance;
            System.IO.File.WriteAllText(System.IO.Path.Combine(SaveFolder, "game.json"), System.Text.Json.JsonSerializer.Serialize(new[] { tm.ElapsedDays, tm.CurrentTime, (int)Money.MoneyManager.Instance.cashBalance }));
            onSaveStart?.Invoke();
            Console.WriteLine("[game] Saved.");
        }

        internal void Load()
        {
            var path = System.IO.Path.Combine(SaveFolder, "game.json");
            if (!System.IO.File.Exists(path)) return;
            var v = System.Text.Json.JsonSerializer.Deserialize<int[]>(System.IO.File.ReadAllText(path));
            GameTime.TimeManager.Instance.ElapsedDays = v[0];
            GameTime.TimeManager.Instance.SetTime(v[1]);
            Money.MoneyManager.Instance.cashBalance = v[2];
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    /// <summary>The phone: up shows the cursor, down hides it.</summary>
    public class GameplayMenu : Singleton<GameplayMenu>
    {
        public bool IsOpen { get; private set; }
        public void Open() { IsOpen = true; Cursor.visible = true; }
        public void Close() { IsOpen = false; Cursor.visible = false; }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public readonly List<(string title, string subtitle)> Sent = new();
        public void SendNotification(string title, string subtitle, Sprite icon)
        {
            Sent.Add((title, subtitle));
            Console.WriteLine("[notification] " + title + ": " + subtitle);
        }
    }

    /// <summary>Charges the bill when it opens, then tells listeners the total.</summary>
    public class HospitalBillScreen : Singleton<HospitalBillScreen>
    {
        public event Action<float> onOpen;
        public void Open(float total)
        {
            Console.WriteLine("[game] You wake up at the hospital. The bill is $" + total + ".");
            Player.Local.Health.SetHealth(100f);
            Money.MoneyManager.Instance.ChangeCashBalance(-total);
            onOpen?.Invoke(total);
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    /// <summary>Map pins are the RectTransforms under this app, placed at world x, z.</summary>
    public class MapApp : PlayerSingleton<MapApp>
    {
        public bool IsOpen { get; private set; }
        public Vector2 Focus { get; private set; }
        public void SetOpen(bool open) { IsOpen = open; if (open) Console.WriteLine("[map] Map opened."); }

        public void FocusPosition(Vector2 pos)
        {
            Focus = pos;
            var near = GetComponentsInChildren<RectTransform>().Where(r => r != transform && Math.Abs(r.anchoredPosition.x - pos.x) < 5 && Math.Abs(r.anchoredPosition.y - pos.y) < 5);
            Console.WriteLine("[map] Centred on " + pos + ": " + string.Join(", ", near.Select(r => r.GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? r.name)));
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class MessagesApp : PlayerSingleton<MessagesApp>
    {
        public bool IsOpen { get; private set; }
        public void SetOpen(bool open) { IsOpen = open; }

        internal void Show(MSGConversation c)
        {
            Console.WriteLine("[messages] " + c.Sender.FirstName + " " + c.Sender.LastName + ":");
            foreach (var m in c.messageHistory) Console.WriteLine("  " + (m.sender == Message.ESenderType.Player ? "You" : c.Sender.FirstName) + ": " + m.text);
            for (int i = 0; i < c.currentResponses.Count; i++) Console.WriteLine("  reply " + i + ": " + c.currentResponses[i].text);
        }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's console: typed lines run the command named by their first word.</summary>
    public static class Console
    {
        private static readonly Dictionary<string, Func<string[], string>> _commands = new(StringComparer.OrdinalIgnoreCase);
        public static IEnumerable<string> Commands => _commands.Keys;
        public static void AddCommand(string name, Func<string[], string> run) { _commands[name] = run; }
        public static bool TryRun(string line, out string output)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            output = null;
            if (words.Length == 0 || !_commands.TryGetValue(words[0], out var run)) return false;
            output = run(words.Skip(1).ToArray());
            return true;
        }
        internal static void WriteLine(string s) { System.Console.WriteLine(s); }
    }

    /// <summary>
    /// Loads the Main scene: a town with six townspeople at their usual spots, the player, two
    /// owned houses with a bed, a door and bounds, the phone and the clock. Update is the game's
    /// own part of each frame.
    /// </summary>
    public static class World
    {
        public static readonly Dictionary<string, Vector3> Landmarks = new()
        {
            ["town"] = new Vector3(0, 0, -20), ["home"] = new Vector3(1, 0, -2),
            ["needle"] = new Vector3(120, 0, 60), ["diner"] = new Vector3(-90, 0, 50),
            ["hospital"] = new Vector3(60, 0, -80), ["cottage"] = new Vector3(51, 0, 28),
        };

        private static readonly (string id, string first, string last, Vector3 spot)[] Town =
        {
            ("jennifer_rivera", "Jennifer", "Rivera", new Vector3(20, 0, -30)),
            ("lily_turner", "Lily", "Turner", new Vector3(30, 0, -40)),
            ("chloe_bowers", "Chloe", "Bowers", new Vector3(40, 0, -30)),
            ("chris_sullivan", "Chris", "Sullivan", new Vector3(-20, 0, -30)),
            ("javier_perez", "Javier", "Pérez", new Vector3(-30, 0, -40)),
            ("kyle_cooley", "Kyle", "Cooley", new Vector3(-40, 0, -30)),
        };

        public static void Load(string saveFolder)
        {
            foreach (var go in GameObject.All.ToList()) UnityEngine.Object.Destroy(go);
            Property.Property.OwnedProperties.Clear();
            MSGConversation.All.Clear();
            Cursor.visible = false;
            PlayerMovement.StaticMoveSpeedMultiplier = 1f;

            var game = new GameObject("Game");
            game.AddComponent<GameTime.TimeManager>();
            game.AddComponent<Money.MoneyManager>();
            game.AddComponent<UI.NotificationsManager>();
            game.AddComponent<UI.HospitalBillScreen>();
            game.AddComponent<Persistence.SaveManager>().SaveFolder = saveFolder;
            var phone = new GameObject("Phone");
            phone.AddComponent<RectTransform>();
            phone.AddComponent<UI.GameplayMenu>();
            phone.AddComponent<UI.Phone.Messages.MessagesApp>();
            var map = new GameObject("Map");
            map.AddComponent<RectTransform>().SetParent(phone.transform);
            map.AddComponent<UI.Phone.Map.MapApp>();

            var me = new GameObject("Player");
            var player = me.AddComponent<Player>();
            player.Health = me.AddComponent<PlayerHealth>();
            player.CapCol = me.AddComponent<CapsuleCollider>();
            me.AddComponent<PlayerMovement>().Controller = me.AddComponent<CharacterController>();
            me.transform.position = Landmarks["town"];
            Player.Local = player;

            foreach (var (id, first, last, spot) in Town)
            {
                var go = new GameObject(first + " " + last);
                go.transform.position = spot;
                go.transform.rotation = Quaternion.LookRotation(Landmarks["town"] - spot);
                var npc = go.AddComponent<NPC>();
                npc.ID = id; npc.FirstName = first; npc.LastName = last;
                npc.Movement = go.AddComponent<NPCMovement>();
                go.AddComponent<NavMeshAgent>();
                go.AddComponent<CapsuleCollider>();
                go.AddComponent<NPCScheduleManager>().Spot = spot;
                npc.DialogueHandler = go.AddComponent<DialogueHandler>();
                npc.MSGConversation = new MSGConversation(npc);
                var talk = new GameObject("Dialogue");
                talk.transform.SetParent(go.transform);
                talk.AddComponent<DialogueController>();
            }

            House("Bungalow", "bungalow", Vector3.zero);
            House("Cottage", "cottage", new Vector3(50, 0, 30));

            game.GetComponent<Persistence.SaveManager>().Load();
        }

        /// <summary>An owned house centred at the spot, with bounds, spawn points, a bed and a front door.</summary>
        private static void House(string name, string code, Vector3 at)
        {
            var house = new GameObject(name);
            house.transform.position = at;
            var prop = house.AddComponent<Property.Property>();
            prop.PropertyName = "the " + name; prop.PropertyCode = code;
            prop.BoundingBox = Child(house, "Bounds", Vector3.zero);
            var box = prop.BoundingBox.AddComponent<BoxCollider>();
            box.size = new Vector3(12, 4, 12); box.isTrigger = true;
            prop.InteriorSpawnPoint = Child(house, "InteriorSpawn", new Vector3(-3, 0, 0)).transform;
            prop.NPCSpawnPoint = Child(house, "NPCSpawn", new Vector3(-2, 0, 2)).transform;
            prop.SpawnPoint = Child(house, "Spawn", new Vector3(0, 0, -8)).transform;
            Child(house, "Bed", new Vector3(4, 0, 4)).AddComponent<ObjectScripts.Bed>();
            Child(house, "FrontDoor", new Vector3(0, 0, -6)).AddComponent<Doors.DoorController>();
            Property.Property.OwnedProperties.Add(prop);
        }

        // Places a child at pos from its parent.
        private static GameObject Child(GameObject parent, string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.transform.position = parent.transform.position + pos;
            return go;
        }

        public static void Update(float dt)
        {
            GameTime.TimeManager.Instance.Step(dt);
            foreach (var npc in UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsSortMode.None))
            {
                npc.GetComponent<NPCScheduleManager>().Step();
                npc.Movement.Step(dt);
            }
        }
    }
}
