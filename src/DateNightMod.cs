/*
 * The start: MelonLoader makes this class and calls it. It fills LoveHost's hooks with the game,
 * keeps LoveData in a saveable so it is saved and loaded with the game, offers the dating
 * preference, hands raids and hospital bills to Love, and drives Love and LoveApp every frame.
 * Every Dev* method of Love and LoveApp becomes a console command that prints what it returns;
 * LoveApp's are named with a "LoveApp." prefix, since both classes have a DevPick.
 */
using System;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using MelonLoader;
using S1API.Saveables;
using UnityEngine;

[assembly: MelonInfo(typeof(Schedule2.Game.DateNightMod), "Date Night", "1.0.0", "eldelio")]

namespace Schedule2.Game
{
    public sealed class DateNightMod : MelonMod
    {
        /// <summary>
        /// The two date places, each waiting at a fixed spot in the world.
        /// </summary>
        private static readonly Vector3 NeedleSpot = new(120f, 0f, 60f), DinerSpot = new(-90f, 0f, 50f);
        private LoveSave _save;

        public override void OnInitializeMelon()
        {
            Love.Pref = MelonPreferences.CreateCategory(LoveHost.SettingsName).CreateEntry("DatingPick", DatingPick.Either, "Dating preference");
            _save = new LoveSave();
            LoveHost.Data = () => _save.Data;
            LoveHost.Day = () => NetworkSingleton<TimeManager>.Instance?.ElapsedDays ?? 0;
            LoveHost.Notify = (t, s) => Singleton<NotificationsManager>.Instance.SendNotification(t, s, null);
            LoveHost.Fill = (r, c) => { GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); };
            LoveHost.TextFn = (r, s, size, c, a, b) => { GUI.color = c; GUI.Label(r, s, new GUIStyle { fontSize = size, alignment = a, fontStyle = b ? FontStyle.Bold : FontStyle.Normal }); };
            LoveHost.Places = new[]
            {
                new LovePlace
                {
                    Key = "needle", Short = "The Needle", Where = "the Needle", Choice = "Drinks at the Needle", Button = "Date: the Needle",
                    Yes = "Drinks at the Needle? I'd love that.", Arrived = "I'm at the Needle. Come find me.", Prompt = "Have drinks",
                    Fade = "Drinks at the top of the Needle with {0}. The whole city lit up below you.", Cost = 80, Gain = 10,
                    Spot = (out Vector3 pos, out Quaternion face) => { pos = NeedleSpot; face = Quaternion.identity; return true; },
                    Ground = () => NeedleSpot,
                },
                new LovePlace
                {
                    Key = "diner", Short = "The diner", Where = "the diner", Choice = "Dinner at the diner", Button = "Date: the diner",
                    Yes = "The diner? Only if we split a milkshake.", Arrived = "Got us a booth at the diner.", Prompt = "Sit down to dinner",
                    Fade = "Burgers, fries and one milkshake with two straws. {0} laughs at all your jokes.", Cost = 30, Gain = 7,
                    Spot = (out Vector3 pos, out Quaternion face) => { pos = DinerSpot; face = Quaternion.identity; return true; },
                    Ground = () => DinerSpot,
                },
            };
            LoveHost.BailReady = () => Player.Local != null && Player.Local.IsArrested;
            LoveHost.BailCost = () => Player.Local.BailAmount;
            LoveHost.BailOut = s => { Player.Local.Free(); LoveHost.Notify("Date Night", s); };

            foreach (var (type, prefix) in new[] { (typeof(Love), ""), (typeof(LoveApp), "LoveApp.") })
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Dev") && m.ReturnType == typeof(string)))
                    Il2CppScheduleOne.Console.AddCommand(prefix + m.Name, args => Run(m, args));
        }

        /// <summary>
        /// Missing arguments are passed as empty strings; an exception comes back as its message.
        /// </summary>
        private static string Run(MethodInfo m, string[] args)
        {
            try { return (string)m.Invoke(null, m.GetParameters().Select((p, i) => (object)(i < args.Length ? args[i] : "")).ToArray()); }
            catch (TargetInvocationException e) { return e.InnerException?.Message ?? e.Message; }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName) { Love.Reset(); }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            foreach (var p in Property.OwnedProperties) { var prop = p; prop.onRaid += () => Love.OnRaid(prop); }
            Singleton<HospitalBillScreen>.Instance.onOpen += Love.OnBillOpen;
        }

        public override void OnUpdate() { Love.Tick(); LoveApp.Tick(); }

        public override void OnGUI() { Love.Draw(); }
    }

    /// <summary>
    /// Holds the LoveData that S1API saves and loads with the game; loading replaces the object.
    /// </summary>
    internal sealed class LoveSave : Saveable
    {
        [SaveableField("DateNight")] private LoveData _data = new();
        public LoveData Data => _data;
    }
}
