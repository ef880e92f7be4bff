/*
 * Builds the dating phone screen: a column of name buttons on the left, a rich-text body on the
 * right, and fixed rows of action buttons along the bottom. Every button handler gets the current
 * person from Sel(), passes that person to a Love call and hands the returned message to Say,
 * which stores it and redraws through Fill. Fill rebuilds the whole body and re-lays the name
 * column each time. That lets clicks, the dev helpers and the once-a-second Tick all call it, as
 * long as OnCreatedUI has run. The static Instance is how those static entry points reach the last
 * created app.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using S1API.Internal.Utils;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Schedule2.Game
{
    public sealed class LoveApp : PhoneApp
    {
        protected override string AppName => "Schedule2_DateNight";
        protected override string AppTitle => "Date Night";
        protected override string IconLabel => "Date Night";
        protected override string IconFileName => "Schedule2_DateNight.png";
        private static Sprite _icon;
        /// <summary>
        /// The icon is drawn once and cached in a static field, so every app instance shares the
        /// same sprite.
        /// </summary>
        protected override Sprite IconSprite => _icon != null ? _icon : (_icon = AppUi.Icon("DN", new Color(0.62f, 0.16f, 0.32f)));

        /// <summary>
        /// One entry per person in Love.People, holding the person plus the background Image and
        /// label of their name button; Fill hides, recolours and moves these rather than recreating
        /// them.
        /// </summary>
        private readonly List<(Love.Person p, Image box, Text txt)> _names = new();
        private Text _body;
        /// <summary>
        /// May name someone who is no longer eligible, in which case Sel() picks a replacement.
        /// </summary>
        private string _selId = "";
        /// <summary>
        /// Message shown at the bottom of the body after an action; picking a name clears it.
        /// </summary>
        private string _note = "";
        private static readonly Color NameOff = new(0.18f, 0.18f, 0.22f);
        private static readonly Color NameOn = new(0.62f, 0.20f, 0.38f);
        /// <summary>
        /// Set in OnCreatedUI; while it is null, Tick and DevPick do nothing.
        /// </summary>
        internal static LoveApp Instance;

        protected override void OnCreatedUI(GameObject container)
        {
            Instance = this;
            var root = UIFactory.Panel("DateNightPanel", container.transform, new Color(0.06f, 0.06f, 0.08f));
            AppUi.Title(root.transform, "DATE NIGHT");

            // Who list down the left
            int i = 0;
            // Buttons are made for everyone, not just the eligible; Fill hides the ones not in
            // Love.Eligible().
            foreach (var p in Love.People)
            {
                var person = p;
                var pair = UIFactory.ButtonWithLabel("Who_" + p.Id, p.Name, root.transform, NameOff, 200, 30);
                var go = pair.go;
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                // Initial stacking in 34 px steps from y -52 (the third name sits at -120); Fill
                // later repacks only the visible ones.
                rt.anchoredPosition = new Vector2(16, -52 - i * 34);
                pair.label.fontSize = 15;
                EventHelper.AddListener(() => { _selId = person.Id; _note = ""; Fill(); }, pair.button.onClick);
                _names.Add((p, go.GetComponent<Image>(), pair.label));
                i++;
            }

            _body = AppUi.Body(root.transform, 52, 300, 15);
            var br = _body.rectTransform;
            // The left edge at 232 clears the 200 px name column that starts at x 16; the right
            // edge keeps a 16 px margin.
            br.offsetMin = new Vector2(232, br.offsetMin.y);
            br.offsetMax = new Vector2(-16, br.offsetMax.y);

            var pink = new Color(0.55f, 0.16f, 0.30f);
            var green = new Color(0.15f, 0.45f, 0.20f);
            var red = new Color(0.5f, 0.15f, 0.12f);
            var blue = new Color(0.15f, 0.32f, 0.55f);

            // Buttons are anchored at the panel's bottom-left, so the rows at y 104, 60 and 16
            // count upward from the bottom edge.
            AppUi.Btn(root.transform, "Text", 16, 104, 222, pink, () => Say(Love.TextFlirt(Sel())));
            AppUi.Btn(root.transform, "Ask out", 246, 104, 222, pink, () => Say(Love.AskOut(Sel())));
            // AskMoveIn is called only when the selected person is the current partner; otherwise
            // a hint is shown.
            AppUi.Btn(root.transform, "Move in", 476, 104, 222, green, () => { var p = Sel(); Say(Love.D.Partner == p.Id ? Love.AskMoveIn(p) : $"Ask {Love.Him(p)} out first."); });
            AppUi.Btn(root.transform, "Find on map", 706, 104, 222, new Color(0.35f, 0.30f, 0.55f), () => Say(Love.ShowOnMap()));
            AppUi.Btn(root.transform, "Break up", 936, 104, 230, red, () => { var p = Sel(); if (Love.D.Partner == p.Id) { Love.BreakUp(p, true); Say($"You broke up with {p.First}."); } else Say($"You're not dating {p.First}."); });

            // Gift indices 0 to 2 follow the order of Love.Gifts, which needs at least three
            // entries.
            AppUi.Btn(root.transform, "Flowers $" + Love.Gifts[0].Cost, 16, 60, 376, blue, () => Say(Love.Gift(Sel(), 0)));
            AppUi.Btn(root.transform, "Chocolates $" + Love.Gifts[1].Cost, 402, 60, 376, blue, () => Say(Love.Gift(Sel(), 1)));
            AppUi.Btn(root.transform, "Necklace $" + Love.Gifts[2].Cost, 788, 60, 378, blue, () => Say(Love.Gift(Sel(), 2)));

            // Plan a date — two buttons, from whatever the place list has.
            var p0 = LoveHost.Places.Length > 0 ? LoveHost.Places[0] : null;
            if (p0 != null) AppUi.Btn(root.transform, p0.Button + (p0.Cost > 0 ? " $" + p0.Cost : ""), 16, 16, 570, pink, () => Say(Love.PlanDate(Sel(), p0.Key)));
            var p1 = LoveHost.Places.Length > 1 ? LoveHost.Places[1] : null;
            if (p1 != null) AppUi.Btn(root.transform, p1.Button + (p1.Cost > 0 ? " $" + p1.Cost : ""), 596, 16, 570, pink, () => Say(Love.PlanDate(Sel(), p1.Key)));

            // Draws once so the body has content before the first Tick.
            Fill();
        }

        // Pops the phone up on this app, then back down.
        internal static string DevOpen()
        {
            // If an exception is thrown, its message is returned instead; with no Instance the
            // menu still opens and "open" is returned.
            try
            {
                Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.Open();
                Instance?.OpenApp();
                return "open";
            }
            catch (System.Exception ex) { return ex.Message; }
        }
        /// <summary>
        /// Reverses DevOpen: the app closes first, then the menu; errors come back as text.
        /// </summary>
        internal static string DevClose()
        {
            try
            {
                Instance?.CloseApp();
                Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.Close();
                return "closed";
            }
            catch (System.Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// The id is stored unchecked; if it is not eligible, the next Sel() replaces it. The
        /// current note is kept.
        /// </summary>
        internal static string DevPick(string id)
        {
            var a = Instance;
            if (a == null) return "no app";
            a._selId = id;
            a.Fill();
            return "picked " + id;
        }

        /// <summary>
        /// Rebuilt on every call, so eligibility changes show up at the next Fill.
        /// </summary>
        private Love.Person[] List() => Love.Eligible().ToArray();

        /// <summary>
        /// Keeps the stored selection if it is still eligible, else falls back to the partner if
        /// eligible, else to the first eligible person, and writes the choice back to _selId so
        /// later calls agree.
        /// </summary>
        private Love.Person Sel()
        {
            var list = List();
            foreach (var p in list) if (p.Id == _selId) return p;
            var partner = Love.PartnerP;
            if (partner != null && list.Contains(partner)) { _selId = partner.Id; return partner; }
            _selId = list[0].Id;
            return list[0];
        }

        /// <summary>
        /// Null becomes empty so the length check in Fill holds.
        /// </summary>
        private void Say(string s) { _note = s ?? ""; Fill(); }

        /// <summary>
        /// Turns an affection value into ten coloured bars plus the number; a negative value means
        /// not met. Example: 67 gives 6.7, rounded to 7 lit bars and 3 grey, in the middle colour
        /// because it is at least 40 but below 70. Mathf.RoundToInt rounds halves to even, so 45
        /// gives 4 lit bars.
        /// </summary>
        private static string Bar(int v)
        {
            if (v < 0) return "<color=#777777>not met yet</color>";
            int n = Mathf.RoundToInt(v / 10f);
            string col = v >= 70 ? "#ff6fa0" : v >= 40 ? "#f5bd45" : "#9a9a9a";
            return $"<color={col}>{new string('|', n)}</color><color=#444444>{new string('|', 10 - n)}</color> {v}";
        }

        private void Fill()
        {
            if (_body == null) return;
            var d = Love.D;
            var sb = new System.Text.StringBuilder();

            // With no preference setting, Either is used.
            var pick = Love.Pref != null ? Love.Pref.Value : DatingPick.Either;
            sb.Append("<size=13><color=#9a9a9a>Looking for: ")
              .Append(pick == DatingPick.Either ? "a girlfriend or boyfriend" : pick == DatingPick.Girls ? "a girlfriend" : "a boyfriend")
              .Append(" (Mods app > " + LoveHost.SettingsName + ")</color></size>\n\n");

            var list = List();
            var sel = Sel();
            int row = 0;
            // Visible names use their own row counter, so hidden people leave no gaps in the
            // column.
            foreach (var (p, box, txt) in _names)
            {
                bool show = list.Contains(p);
                box.gameObject.SetActive(show);
                if (!show) continue;
                var rt = box.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(16, -52 - row * 34);
                row++;
                // A matching partner id is not enough; the stage must also be above zero.
                bool has = d.Partner == p.Id && d.Stage > 0;
                box.color = p.Id == sel.Id ? NameOn : NameOff;
                txt.text = p.Name + (has ? "  (yours)" : "");
            }

            var person = Sel();
            int m = Love.MeterOf(person.Id);

            sb.Append("<b>").Append(person.Name).Append("</b>   ").Append(Bar(m));
            if (d.Partner == person.Id && d.Stage > 0) sb.Append("   <color=#ff6fa0>your ").Append(Love.BF(person)).Append("</color>");
            sb.Append("\n");

            if (m >= 0 && Love.DidToday(person.Id))
                sb.Append($"<color=#9a9a9a>You've already done something with {person.First} today. Tomorrow you can again.</color>\n");

            if (m < 0)
            {
                sb.Append($"You haven't met {person.First}. Find {Love.Him(person)} around town, talk to {Love.Him(person)} and pick Flirt to get {(person.Woman ? "her" : "his")} number.\n");
            }
            else if (d.Partner == person.Id && d.Stage > 0)
            {
                // Days since the later of the last date and the start of the relationship.
                // Example: on day 10, with the last date on day 5 and together since day 2, this
                // is 5, so the text reads "due in 2 day(s)"; from 6 on it reads as due.
                int dueIn = Love.Day - System.Math.Max(d.LastDate, d.Since);
                sb.Append($"Together {Love.Day - d.Since} day(s), {d.Dates} date night(s). ");
                sb.Append(dueIn >= 6 ? "<color=#ff6050>Date night is due!</color>" : $"Next date night due in {7 - dueIn} day(s).");
                sb.Append("\n");
                sb.Append($"<color=#9a9a9a>{person.First} shows on your map as a {(person.Woman ? "pink" : "blue")} heart.</color>\n");

                // Stage 2 means living together; below that, the move-in status is shown instead.
                if (d.Stage == 2)
                {
                    var home = Love.HomeProp();
                    sb.Append($"Lives with you at {(home != null ? home.PropertyName : "your place")}. Dinner's at 6.\n");
                }
                else if (Love.CanMoveIn(person.Id))
                    sb.Append($"{person.First} is ready to move in with you.\n");
                else
                    sb.Append($"<color=#9a9a9a>Moving in: after day {Love.MoveInDay}, {Love.DatesBeforeMoveIn} date nights ({d.Dates} so far) and a meter of 75.</color>\n");

                // A DateState above 0 means a date is booked; a DateDay equal to today reads
                // "tonight", otherwise "tomorrow", and state 2 adds that the partner is already
                // there.
                if (d.DateState > 0)
                    sb.Append("<color=#9fd38a>Date: " + (Love.Place(d.DatePlace)?.Where ?? "your date") + (d.DateDay == Love.Day ? " tonight" : " tomorrow") + " at 8 PM"
                        + (d.DateState == 2 ? " (" + Love.He(person) + "'s there now)" : "") + ".</color>\n");
            }
            else
            {
                // For people met but not dated, the meter picks the hint: 50 or more and past the
                // ask-out day says yes, 50 or more but too soon names the day, 35 or more says
                // keep going, and anything lower gives the daily tip; from 25 on, their Like is
                // also shown.
                bool tooSoon = Love.Day < Love.AskOutDay(person.Id);
                sb.Append(m >= 50 && !tooSoon ? person.First + " would say yes if you asked " + Love.Him(person) + " out.\n"
                    : (m >= 50 ? person.First + " likes you. Get to know " + Love.Him(person) + " a little longer (ask after day " + Love.AskOutDay(person.Id) + ").\n"
                    : (m >= 35 ? person.First + " likes you. Keep going.\n" : "One thing a day: flirt in person, text, or send a gift.\n")));

                if (m >= 25)
                    sb.Append("<color=#9a9a9a>").Append(person.First).Append(" goes for ").Append(person.Like).Append(".</color>\n");
            }

            // The note comes last, so action feedback sits under the status text.
            if (_note.Length > 0) sb.Append("\n<color=#9fd38a>").Append(_note).Append("</color>");
            _body.text = sb.ToString();
        }

        /// <summary>
        /// Redraws at most once per second of unscaled time, so game time scale has no effect;
        /// _next starts at 0, so the first call draws at once, and any exception from Fill is
        /// swallowed.
        /// </summary>
        public static void Tick()
        {
            var a = Instance;
            if (a == null || Time.unscaledTime < a._next) return;
            a._next = Time.unscaledTime + 1f;
            try { a.Fill(); } catch { }
        }
        private float _next;
    }
}
