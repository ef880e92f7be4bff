/*
 * Holds the game-facing hooks the romance code calls through, each a static delegate or field a
 * host can replace. The defaults do nothing harmful: empty data, day 0, no-op notify and drawing,
 * and no bail-out. With these defaults the romance logic runs before anything is wired in. Places
 * lists date venues, and LoveApp reads only its first two entries.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace Schedule2.Game
{
    // The game bits the romance needs, without the romance knowing about the game.
    internal sealed class LovePlace
    {
        /// <summary>
        /// LoveApp passes Key to Love.PlanDate and uses Button as the plan button's label.
        /// </summary>
        public string Key, Short, Where, Choice, Button, Yes, Arrived, Prompt, Fade;
        /// <summary>
        /// A Cost above 0 is added to that button label as a price.
        /// </summary>
        public int Cost, Gain;
        /// <summary>
        /// Returns whether a spot was found; the position and facing come back through the out
        /// parameters.
        /// </summary>
        public delegate bool SpotFn(out Vector3 pos, out Quaternion face);
        public SpotFn Spot;
        public Func<Vector3?> Ground;
    }

    internal static class LoveHost
    {
        public static bool Off;

        /// <summary>
        /// Forwards to TextFn, so replacing TextFn also changes what this draws.
        /// </summary>
        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) => TextFn(r, s, size, c, a, bold);

        /// <summary>
        /// The default builds a new LoveData on every call, so nothing is kept until a host
        /// replaces it.
        /// </summary>
        public static Func<LoveData> Data = () => new LoveData();
        public static Func<int> Day = () => 0;
        public static Func<bool> Guest = () => false;
        public static Action<string> Log = s => MelonLogger.Msg(s), Warn = s => MelonLogger.Warning(s);
        public static Action<string, string> Notify = (t, s) => { };
        /// <summary>
        /// Defaults to Unity's Input.GetKeyDown; replacing it sends key checks elsewhere.
        /// </summary>
        public static Func<KeyCode, bool> KeyDown = k => Input.GetKeyDown(k);
        public static Action<Rect, Color> Fill = (r, c) => { };
        public static Action<Rect, string, int, Color, TextAnchor, bool> TextFn = (r, s, size, c, a, b) => { };

        /// <summary>
        /// Empty by default, so LoveApp shows no date buttons.
        /// </summary>
        public static LovePlace[] Places = new LovePlace[0];
        public static string SettingsName = "Schedule 2.0";
        public static Func<bool> BailReady = () => false;
        public static Func<int> BailCost = () => 0;
        public static Action<string> BailOut = s => { };
    }
}
