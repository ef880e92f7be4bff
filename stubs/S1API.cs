// Stand-in for the S1API modding library, not S1API: phone apps built from every PhoneApp class,
// UI helpers, cash, the clock, map pins, NPC lookup and saveable fields kept as JSON in the save
// folder. S1APIMod is the library's own melon, which a host loads before the mods that use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(S1API.Internal.S1APIMod), "S1API", "stand-in", "stand-in")]

namespace S1API.Internal
{
    /// <summary>
    /// Links the library to the game's scenes. When a scene loads, it reads saveable fields from
    /// the current save folder. Once the scene is initialised, it writes those fields whenever the
    /// game starts a save, passes each sleep end on to GameTime.TimeManager.OnSleepEnd and rebuilds
    /// every phone app under the gameplay menu.
    /// </summary>
    public sealed class S1APIMod : MelonMod
    {
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Saveables.Saveable.LoadAll(Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.SaveFolder);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            var save = Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
            save.onSaveStart += () => Saveables.Saveable.SaveAll(save.SaveFolder);
            NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.onSleepEnd += GameTime.TimeManager.RaiseSleepEnd;
            PhoneApp.PhoneApp.CreateAll(Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.transform);
        }
    }
}

namespace S1API.Internal.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) { unityEvent.AddListener(() => listener()); }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        private static GameObject Make(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().SetParent(parent);
            return go;
        }

        public static GameObject Panel(string name, Transform parent, Color bgColor)
        {
            var go = Make(name, parent);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(1, 1);
            go.AddComponent<Image>().color = bgColor;
            return go;
        }

        public static Text Text(string name, string text, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var t = Make(name, parent).AddComponent<Text>();
            t.text = text; t.fontSize = fontSize; t.alignment = anchor; t.fontStyle = style;
            return t;
        }

        /// <summary>A width by height button under parent with a tinted Image and a centred label filling it.</summary>
        public static (GameObject go, Button button, Text label) ButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height)
        {
            var go = Make(name, parent);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
            go.AddComponent<Image>().color = bgColor;
            var text = Text("Label", label, go.transform, 14, TextAnchor.MiddleCenter);
            text.rectTransform.anchorMin = new Vector2(0, 0); text.rectTransform.anchorMax = new Vector2(1, 1);
            return (go, go.AddComponent<Button>(), text);
        }
    }
}

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        private static readonly List<PhoneApp> _apps = new();
        public static IReadOnlyList<PhoneApp> Apps => _apps;
        public GameObject Container { get; private set; }
        public Sprite Icon { get; private set; }
        public string Title => AppTitle;
        public bool IsOpen => Container.activeSelf;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;
        protected abstract void OnCreatedUI(GameObject container);

        public void OpenApp() { Container.SetActive(true); }
        public void CloseApp() { Container.SetActive(false); }

        /// <summary>Makes one of every PhoneApp class that is loaded, each with a closed screen on the phone and its icon.</summary>
        internal static void CreateAll(Transform phone)
        {
            _apps.Clear();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract))
                {
                    var app = (PhoneApp)Activator.CreateInstance(t, true);
                    var go = new GameObject(app.AppName);
                    go.AddComponent<RectTransform>().SetParent(phone);
                    go.SetActive(false);
                    app.Container = go;
                    app.Icon = app.IconSprite;
                    app.OnCreatedUI(go);
                    _apps.Add(app);
                }
            }
        }
    }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float GetCashBalance() => NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.cashBalance;
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false)
            => NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        public static int CurrentTime => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentTime;
        /// <summary>Raised after the player sleeps, with the minutes slept.</summary>
        public static event Action<int> OnSleepEnd;
        internal static void RaiseSleepEnd(int minutes) { OnSleepEnd?.Invoke(minutes); }
    }
}

namespace S1API.Entities
{
    public sealed class NPC
    {
        private readonly Il2CppScheduleOne.NPCs.NPC _npc;
        private NPC(Il2CppScheduleOne.NPCs.NPC npc) { _npc = npc; }
        public string ID => _npc.ID;
        public static IEnumerable<NPC> All => UnityEngine.Object.FindObjectsByType<Il2CppScheduleOne.NPCs.NPC>(FindObjectsSortMode.None).Select(n => new NPC(n));
    }
}

namespace S1API.Map
{
    /// <summary>A pin on the phone map that follows its target.</summary>
    public sealed class MapPOI
    {
        private readonly RectTransform _ui;
        private readonly Transform _target;
        public bool IsRemoved { get; private set; }

        internal MapPOI(string id, string label, Transform target, Sprite icon)
        {
            var go = new GameObject(id);
            _ui = go.AddComponent<RectTransform>();
            _ui.SetParent(PlayerSingleton<Il2CppScheduleOne.UI.Phone.Map.MapApp>.Instance.transform);
            go.AddComponent<Image>().sprite = icon;
            S1API.UI.UIFactory.Text("Label", label, _ui);
            _target = target;
        }

        public RectTransform UI
        {
            get
            {
                if (_target != null) _ui.anchoredPosition = new Vector2(_target.position.x, _target.position.z);
                return _ui;
            }
        }

        public void Remove() { IsRemoved = true; UnityEngine.Object.Destroy(_ui.gameObject); }
    }

    public sealed class MapPOIBuilder
    {
        private readonly string _id;
        private string _label = "";
        private Transform _target;
        private Sprite _icon;
        public MapPOIBuilder(string id) { _id = id; }
        public MapPOIBuilder WithLabel(string label) { _label = label; return this; }
        public MapPOIBuilder WithTarget(Transform target) { _target = target; return this; }
        public MapPOIBuilder WithIcon(Sprite icon) { _icon = icon; return this; }
        public MapPOI Build() => new(_id, _label, _target, _icon);
    }
}

namespace S1API.Saveables
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public string SaveName { get; }
        public SaveableFieldAttribute(string saveName) { SaveName = saveName; }
    }

    /// <summary>
    /// Each field marked SaveableField is written as SaveName.json under Modded/TypeName in the
    /// save folder when the game saves, and read back when it loads. The newest instance of each
    /// class is the one kept.
    /// </summary>
    public abstract class Saveable
    {
        private static readonly Dictionary<Type, Saveable> _all = new();
        private static readonly System.Text.Json.JsonSerializerOptions Json = new() { IncludeFields = true };

        protected Saveable() { _all[GetType()] = this; }

        private IEnumerable<(FieldInfo field, string file)> Fields(string folder)
            => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => (f, f.GetCustomAttribute<SaveableFieldAttribute>()))
                .Where(x => x.Item2 != null)
                .Select(x => (x.f, Path.Combine(folder, "Modded", GetType().Name, x.Item2.SaveName + ".json")));

        internal static void LoadAll(string folder)
        {
            foreach (var s in _all.Values)
                foreach (var (field, file) in s.Fields(folder))
                    if (File.Exists(file)) field.SetValue(s, System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(file), field.FieldType, Json));
        }

        internal static void SaveAll(string folder)
        {
            foreach (var s in _all.Values)
                foreach (var (field, file) in s.Fields(folder))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(field.GetValue(s), field.FieldType, Json));
                }
        }
    }
}
