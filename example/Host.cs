// The example host. It does MelonLoader's part: loads the melons (the S1API stand-in, then the
// mod), loads the stand-in game's Main scene and runs frames with time passing, calling each
// melon's update and GUI. It also does the player's part from typed lines (see Help).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;
using Console = System.Console;

namespace Example
{
    /// <summary>
    /// A Host must finish its constructor before Do is called: Do relies on Player.Local, the game
    /// singletons and the loaded scene that the constructor's World.Load sets up.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Frame length in seconds. Run plays Math.Round(seconds / Step) frames, so AfterLine is 60
        /// frames and Run(1f) is 10; a duration below half a Step rounds to no frames.
        /// </summary>
        public const float Step = 0.1f;
        /// <summary>Seconds of play after each typed line, so replies and texts can arrive.</summary>
        public const float AfterLine = 6f;

        public const string Help = @"Commands (the mod's console commands are listed by 'commands'):
  go <home|cottage|town|needle|diner|hospital|person|x z>   walk there
  talk <person>            walk up and talk; then: choose <n>
  key E                    press a key (E starts a date when the prompt shows)
  app                      open the phone on Date Night and show it; tap <button label>; close
  texts <person>           read a phone thread; reply <n> answers the last offered replies
  wait <seconds>           let time pass (a game minute a second); time <hhmm> skips to it
  sleep                    sleep until 7 AM (saves the game)
  cash <amount>            earn (or spend) cash
  raid | bill <total> | arrest <bail>   a home raid, a hospital bill, an arrest
  pref <entry> <value>     change a mod setting, e.g. pref DatingPick Guys
  status | save | quit     (quit saves first)";

        /// <summary>
        /// Melons in load order. Every callback reaches them in this order: the assembly holding
        /// MelonMod first, then DateNight.
        /// </summary>
        private readonly List<MelonMod> _mods = new();
        /// <summary>
        /// Labels drawn in the previous GUI pass. The set is replaced on each pass, so a label that
        /// vanishes and later returns prints again.
        /// </summary>
        private HashSet<string> _shown = new();
        /// <summary>
        /// The person named by the last talk command, whom choose addresses. It stays set through
        /// go and close, and choose throws until a talk has run.
        /// </summary>
        private NPC _talking;

        public Host(string root)
        {
            // Set before any melon is made, so anything a melon reads from MelonEnvironment while
            // initializing sees this folder.
            MelonEnvironment.GameRootDirectory = root;
            // Each assembly must carry a MelonInfo attribute; without one, info is null and the
            // constructor throws.
            foreach (var asm in new[] { typeof(MelonMod).Assembly, Assembly.Load("DateNight") })
            {
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                Console.WriteLine("[melon] " + info.Name + " " + info.Version + " by " + info.Author);
                // The melon is created and initialized before the next assembly loads and before
                // World.Load, so no game singleton has an instance while OnInitializeMelon runs.
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.OnInitializeMelon();
                _mods.Add(mod);
            }
            // World.Load builds the scene and reads the save in SaveGame_1. The melons then hear
            // of Main in two rounds: every OnSceneWasLoaded runs before any OnSceneWasInitialized.
            // That lets one melon's initialized handler rely on every other melon's loaded
            // handler. Run(3f) then plays 30 frames before the first typed line.
            World.Load(Path.Combine(root, "Saves", "SaveGame_1"));
            foreach (var m in _mods) m.OnSceneWasLoaded(1, "Main");
            foreach (var m in _mods) m.OnSceneWasInitialized(1, "Main");
            Run(3f);
        }

        public void Run(float seconds)
        {
            // The frame count n is fixed before the loop. Each frame steps the clock and people by
            // Step, then calls each melon's OnUpdate; Gui is handed over separately as the drawing
            // part.
            for (int i = 0, n = (int)Math.Round(seconds / Step); i < n; i++)
                Engine.Frame(Step, () => { World.Update(Step); foreach (var m in _mods) m.OnUpdate(); }, Gui);
        }

        // Prints each label the GUI starts drawing.
        private void Gui()
        {
            foreach (var m in _mods) m.OnGUI();
            // Null texts are dropped, and the set merges duplicates within one pass.
            var now = GUI.Drawn.Where(d => d.text != null).Select(d => d.text).ToHashSet();
            // Only labels new since the last pass print, so a label drawn on every frame prints
            // once.
            foreach (var t in now.Where(t => !_shown.Contains(t))) Console.WriteLine("[screen] " + t);
            _shown = now;
        }

        /// <summary>Plays one typed line, then AfterLine seconds; false once the player quits.</summary>
        public bool Do(string line)
        {
            // Empty entries are removed, so runs of spaces count as one. A blank line does nothing
            // and plays no time.
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            // Past the last word Arg gives "", so a missing number makes int.Parse or float.Parse
            // throw FormatException, which is reported below.
            string Arg(int i) => i < w.Length ? w[i] : "";
            // The remaining words are rejoined with single spaces, so a coordinate pair such as
            // "10 20" reaches Go whole.
            string rest = string.Join(" ", w.Skip(1));
            // Only wait changes this. Cases that return from inside the switch skip Run(after) and
            // play no time at all.
            float after = AfterLine;
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    case "help": Console.WriteLine(Help); return true;
                    case "commands": Console.WriteLine(string.Join(" ", Il2CppScheduleOne.Console.Commands)); return true;
                    // The phone is put away before moving, so go and talk never leave an app open.
                    case "go": PutPhoneAway(); Go(rest); break;
                    case "talk":
                        PutPhoneAway();
                        // The person is looked up before Go, so an unknown name throws before the
                        // player moves. Go with the same name then places the player in front of
                        // them.
                        _talking = Person(rest);
                        Go(rest);
                        // The true argument lets an inactive DialogueController child be found.
                        // The command returns at once so the opened choices are shown with no time
                        // played.
                        _talking.GetComponentInChildren<DialogueController>(true).Interacted();
                        return true;
                    // The throw turns a missing talk into an InvalidOperationException, which is
                    // reported like any bad input.
                    case "choose": (_talking ?? throw new InvalidOperationException("talk to someone first")).DialogueHandler.ChoiceSelected(int.Parse(Arg(1))); break;
                    // Key names are matched ignoring case, so "key e" works. An unknown name
                    // throws ArgumentException.
                    case "key": Engine.Press(Enum.Parse<KeyCode>(Arg(1), true)); break;
                    case "app":
                        // The phone is opened before the app, then one second of frames runs
                        // before ShowApp prints its contents.
                        Singleton<GameplayMenu>.Instance.Open();
                        DateNight().OpenApp();
                        Run(1f);
                        ShowApp();
                        return true;
                    // A button may close the app, so ShowApp runs only if it is still open after
                    // the second of frames.
                    case "tap": Tap(rest); Run(1f); if (DateNight().IsOpen) ShowApp(); return true;
                    case "close": PutPhoneAway(); break;
                    case "texts": Person(rest).MSGConversation.EntryClicked(); return true;
                    // An index outside the offered replies throws ArgumentOutOfRangeException,
                    // which the ArgumentException filter catches.
                    case "reply": (MSGConversation.LastWithResponses ?? throw new InvalidOperationException("no replies on offer")).ChooseResponse(int.Parse(Arg(1))); break;
                    // The number replaces AfterLine as the time to play. Invariant culture makes
                    // "2.5" always mean two and a half seconds.
                    case "wait": after = float.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture); break;
                    // Status prints right after the skip; the usual AfterLine then still runs.
                    case "time": NetworkSingleton<TimeManager>.Instance.SkipTo(int.Parse(Arg(1))); Status(); break;
                    case "sleep":
                        // The arrest is cleared before sleeping. The save comes after Sleep, so
                        // the saved clock reads 7 AM.
                        Player.Local.Free();
                        NetworkSingleton<TimeManager>.Instance.Sleep();
                        Singleton<SaveManager>.Instance.Save();
                        break;
                    case "cash": NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(float.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture)); break;
                    // Only the first owned property is raided. With none owned, the indexer throws
                    // ArgumentOutOfRangeException.
                    case "raid": Il2CppScheduleOne.Property.Property.OwnedProperties[0].Raid(); break;
                    case "bill":
                        // The player is moved to the hospital before the bill opens, so the bill's
                        // listeners see them there.
                        Player.Local.transform.position = World.Landmarks["hospital"];
                        Singleton<HospitalBillScreen>.Instance.Open(float.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case "arrest": Player.Local.Arrest(int.Parse(Arg(1))); break;
                    case "pref": Pref(Arg(1), Arg(2)); return true;
                    case "status": Status(); return true;
                    case "save": Singleton<SaveManager>.Instance.Save(); return true;
                    // The save happens before false is returned; Program stops reading lines on
                    // false.
                    case "quit": Singleton<SaveManager>.Instance.Save(); return false;
                    default:
                        // The whole line goes to the game console, which splits out its own
                        // arguments. An unknown first word plays no time.
                        if (!Il2CppScheduleOne.Console.TryRun(line, out var output)) { Console.WriteLine("Unknown command; type help."); return true; }
                        Console.WriteLine(output);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is KeyNotFoundException)
            {
                Console.WriteLine("Can't do that: " + e.Message);
                return true;
            }
            Run(after);
            return true;
        }

        private static NPC Person(string name)
        {
            var all = UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsSortMode.None);
            // A name matches an ID or a first name, ignoring case. If two people match, which one
            // wins depends on FindObjectsByType's order, which is unsorted here.
            return all.FirstOrDefault(n => string.Equals(n.ID, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.FirstName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("nobody called " + name);
        }

        private static void Go(string where)
        {
            var me = Player.Local.transform;
            var xz = where.Split(' ');
            // Landmarks are tried first, with the name lowercased, so their keys must be
            // lowercase. An "x z" pair comes next, parsed in the current culture. Anything else is
            // taken as a person.
            if (World.Landmarks.TryGetValue(where.ToLowerInvariant(), out var spot)) me.position = spot;
            else if (xz.Length == 2 && float.TryParse(xz[0], out float x) && float.TryParse(xz[1], out float z)) me.position = new Vector3(x, 0, z);
            else
            {
                var npc = Person(where).transform;
                // Facing is flattened so the spot stays at the person's height. For someone at
                // (20,0,-30) facing +z, the player lands at (20,0,-28.5), turned toward them.
                var front = npc.forward; front.y = 0;
                me.position = npc.position + front.normalized * 1.5f;
                me.rotation = Quaternion.LookRotation(npc.position - me.position);
                // Returning here skips the position line, which is printed only for landmarks and
                // coordinates.
                return;
            }
            Console.WriteLine("You're at " + me.position.ToString("F0") + ".");
        }

        /// <summary>
        /// First throws InvalidOperationException when no app has this title, and Do reports it.
        /// </summary>
        private static PhoneApp DateNight() => PhoneApp.Apps.First(a => a.Title == "Date Night");

        private static void PutPhoneAway()
        {
            // Every app is closed, not only Date Night, before the phone itself.
            foreach (var a in PhoneApp.Apps) a.CloseApp();
            Singleton<GameplayMenu>.Instance.Close();
        }

        private static IEnumerable<GameObject> Shown(GameObject root)
        {
            // The root is always yielded, but only children whose activeSelf is true are entered,
            // so a hidden panel hides its whole subtree. Order is depth-first by child index.
            yield return root;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                var c = root.transform.GetChild(i).gameObject;
                if (c.activeSelf) foreach (var g in Shown(c)) yield return g;
            }
        }

        private static string Label(Button b) => b.GetComponentInChildren<Text>().text;

        private static void Tap(string label)
        {
            var app = DateNight();
            if (!app.IsOpen) throw new InvalidOperationException("open the app first");
            var buttons = Shown(app.Container).Select(g => g.GetComponent<Button>()).Where(b => b != null).ToList();
            // An exact label beats a prefix, so "tap Date" hits a button labelled exactly "Date"
            // if there is one. Otherwise it hits the first shown button starting with "Date".
            var hit = buttons.FirstOrDefault(b => string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => Label(b).StartsWith(label, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("no button " + label);
            // UnityEvent.Invoke runs the listeners directly, without checking whether the button
            // is interactable.
            hit.onClick.Invoke();
        }

        /// <summary>Prints the open app: its texts without markup (unlit meter bars as dots), then its buttons.</summary>
        private static void ShowApp()
        {
            var app = DateNight();
            var shown = Shown(app.Container).ToList();
            Console.WriteLine("== " + app.Title + " ==");
            // Texts inside a button are left out here because they appear in the Buttons line.
            foreach (var t in shown.Where(g => g.GetComponentInParent<Button>() == null).Select(g => g.GetComponent<Text>()).Where(t => t != null))
                Console.WriteLine(Regex.Replace(Regex.Replace(t.text, "<color=#444444>(\\|*)</color>", m => new string('.', m.Groups[1].Length)), "<.*?>", ""));
            Console.WriteLine("Buttons: " + string.Join(" ", shown.Select(g => g.GetComponent<Button>()).Where(b => b != null).Select(b => "[" + Label(b) + "]")));
        }

        private static void Pref(string entry, string value)
        {
            // Every category is searched, and the first entry with the identifier, ignoring case,
            // is used.
            var e = MelonPreferences.Categories.SelectMany(c => c.Entries).FirstOrDefault(x => string.Equals(x.Identifier, entry, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("no setting " + entry);
            var type = e.BoxedValue.GetType();
            // The text is converted to the entry's current value type. Enums take a name ignoring
            // case, as in pref DatingPick Guys; other types go through Convert.ChangeType. The
            // change is saved at once.
            e.BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type);
            MelonPreferences.Save();
            Console.WriteLine(e.DisplayName + " = " + e.BoxedValue);
        }

        private static void Status()
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            var me = Player.Local;
            // CurrentTime is read as hhmm, so 1430 prints as 14:30.
            Console.WriteLine($"Day {tm.ElapsedDays}, {tm.CurrentTime / 100:00}:{tm.CurrentTime % 100:00}, cash ${NetworkSingleton<MoneyManager>.Instance.cashBalance}, at {me.transform.position:F0}, health {me.Health.CurrentHealth}, speed x{PlayerMovement.StaticMoveSpeedMultiplier:0.00}{(me.IsArrested ? ", arrested" : "")}.");
        }
    }
}
