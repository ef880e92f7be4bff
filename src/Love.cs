/*
 * Runs a dating feature as one static class that the host calls every frame through Tick. It adds
 * talk choices to six townspeople's dialogue controllers, queues phone texts with reply buttons,
 * and moves a partner NPC through meeting, dating, date nights and living together. Lasting state
 * lives in the LoveData object returned by LoveHost.Data(): a meter per person, stage, partner,
 * date plan, home and many per-day stamps. Scene state lives in static fields: the held NPC, the
 * hidden flag, the speed buff and the map pin. Tick runs the fade, key hint, outbox and follow
 * logic often, and the rules and daily checks once a second. Reset must be called when the scene
 * changes so choices are hooked again and the pin and buff are undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using S1API.Internal.Utils;
using S1API.Map;
using UnityEngine;
using UnityEngine.AI;
using Money = S1API.Money.Money;
using Time = UnityEngine.Time;

namespace Schedule2.Game
{
    /// <summary>
    /// All members are static; stage in D.Stage is 0 single, 1 dating and 2 living together, and
    /// D.DateState is 0 no date, 1 planned and 2 waiting at the place.
    /// </summary>
    internal static class Love
    {
        /// <summary>
        /// Added to the day a person was met in AskOutDay, so someone met on day 10 can be asked
        /// out from day 13.
        /// </summary>
        internal const int DaysBeforeAskOut = 3;

        /// <summary>
        /// Added to D.Since in MoveInDay; together with DatesBeforeMoveIn and a meter of at least
        /// 75 it gates CanMoveIn and the move-in refusal text.
        /// </summary>
        internal const int DaysBeforeMoveIn = 7;
        internal const int DatesBeforeMoveIn = 3;
        /// <summary>
        /// May be null, in which case Eligible treats the pick as Either.
        /// </summary>
        internal static MelonPreferences_Entry<DatingPick> Pref;

        /// <summary>
        /// Static description of one datable townsperson; Id is the key used for NPCManager, the
        /// S1API NPC list and every dictionary in LoveData.
        /// </summary>
        internal sealed class Person
        {
            public string Id;
            public string Name;
            public string First;
            public bool Woman;
            /// <summary>
            /// Must stay 0..2 because it indexes the three rows of FlirtLines and is compared
            /// against reply styles in Resp.
            /// </summary>
            public int Style; // 0 sweet, 1 funny, 2 confident
            public string Like;
        }

        /// <summary>
        /// Hook adds talk choices to each of these people, and Eligible filters them by Woman
        /// against the dating preference.
        /// </summary>
        internal static readonly Person[] People =
        {
            new Person { Id = "jennifer_rivera", Name = "Jennifer Rivera", First = "Jennifer", Woman = true, Style = 0, Like = "sweet talk" },
            new Person { Id = "lily_turner", Name = "Lily Turner", First = "Lily", Woman = true, Style = 1, Like = "making her laugh" },
            new Person { Id = "chloe_bowers", Name = "Chloe Bowers", First = "Chloe", Woman = true, Style = 2, Like = "confidence" },
            new Person { Id = "chris_sullivan", Name = "Chris Sullivan", First = "Chris", Woman = false, Style = 1, Like = "making him laugh" },
            new Person { Id = "javier_perez", Name = "Javier Pérez", First = "Javier", Woman = false, Style = 0, Like = "sweet talk" },
            new Person { Id = "kyle_cooley", Name = "Kyle Cooley", First = "Kyle", Woman = false, Style = 2, Like = "confidence" },
        };

        /// <summary>
        /// Indexed by the which argument of Gift, which also picks the thank-you text by index, so
        /// the order of entries matters.
        /// </summary>
        internal static readonly (string Name, int Cost, int Gain)[] Gifts =
        {
            ("Flowers", 60, 6), ("Chocolates", 35, 4), ("Necklace", 450, 14),
        };

        /// <summary>
        /// Unscaled time when Tick next runs its once-per-second block.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Unscaled time of the next RefreshChoices, which runs at most every 2 seconds.
        /// </summary>
        private static float _dlgAt;
        /// <summary>
        /// Stays false until Hook found every person's NPC; Reset clears it so choices are added
        /// again after a scene change.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Dialogue controller whose open talk CloseTalk ends at _closeAt, set 0.15 seconds after a
        /// choice fires.
        /// </summary>
        private static DialogueController _closeTalk;
        private static float _closeAt;
        /// <summary>
        /// True when Hold had to disable the NavMeshAgent because the spot was off the NavMesh;
        /// Release re-enables the agent and clears it.
        /// </summary>
        private static bool _pausedAgent;
        /// <summary>
        /// Place key of the date spot the NPC is held at, so Release can ask that place for ground
        /// to put them on.
        /// </summary>
        private static string _heldAt = "";
        /// <summary>
        /// Unscaled time before which HomeTick won't start a new wander; setting it to 0 forces a
        /// wander on the next tick.
        /// </summary>
        private static float _wanderAt;
        /// <summary>
        /// True while this code has made the partner invisible, for sleeping or hiding during a
        /// raid; anything that shows them again clears it.
        /// </summary>
        private static bool _hidden;
        /// <summary>
        /// Guards a one-time subscription to the sleep-end event; the handler only sets _woke and
        /// Tick does the work on the next frame.
        /// </summary>
        private static bool _sleepHooked;
        private static bool _woke;
        /// <summary>
        /// _sped marks the meal buff as applied and _speedWas keeps the multiplier seen before it,
        /// so RestoreSpeed can put it back.
        /// </summary>
        private static bool _sped;
        private static float _speedWas = 1f;

        /// <summary>
        /// Read through LoveHost.Data() on every use rather than kept in a field, so a freshly
        /// loaded save is picked up at once.
        /// </summary>
        internal static LoveData D => LoveHost.Data();

        /// <summary>
        /// One shared action per person per day: flirting, text flirting and gifts all stamp
        /// D.Acted and are refused once it equals today.
        /// </summary>
        internal static bool DidToday(string id) { return D.Acted.TryGetValue(id, out int d) && d == Day; }
        /// <summary>
        /// Days since the first in-person flirt, or 0 for someone not met.
        /// </summary>
        internal static int KnownFor(string id) { return D.MetOn.TryGetValue(id, out int d) ? Day - d : 0; }
        /// <summary>
        /// For someone not met yet the base is today, so the day keeps sliding forward until they
        /// are met; met on day 10 gives day 13.
        /// </summary>
        internal static int AskOutDay(string id) { return (D.MetOn.TryGetValue(id, out int d) ? d : Day) + DaysBeforeAskOut; }

        /// <summary>
        /// Dating started on day 4 gives day 11 as the first day a move-in can be asked.
        /// </summary>
        internal static int MoveInDay => D.Since + DaysBeforeMoveIn;

        /// <summary>
        /// All five conditions must hold: this person is the partner, the stage is dating (not yet
        /// living together), meter 75 or more, at least three dates, and the move-in day reached.
        /// </summary>
        internal static bool CanMoveIn(string id)
        {
            return D.Partner == id && D.Stage == 1
                && MeterOf(id) >= 75 && D.Dates >= DatesBeforeMoveIn && Day >= MoveInDay;
        }

        /// <summary>
        /// Girls keeps only women, Either keeps all six, and any other pick keeps only the men.
        /// </summary>
        internal static IEnumerable<Person> Eligible()
        {
            var p = Pref != null ? Pref.Value : DatingPick.Either;
            return People.Where(x => p == DatingPick.Either || (p == DatingPick.Girls ? x.Woman : !x.Woman));
        }
        /// <summary>
        /// Returns null for an id that is not in People.
        /// </summary>
        internal static Person Find(string id) { return People.FirstOrDefault(x => x.Id == id); }
        /// <summary>
        /// Null both when there is no partner and when the stored id matches nobody in People.
        /// </summary>
        internal static Person PartnerP => string.IsNullOrEmpty(D.Partner) ? null : Find(D.Partner);

        /// <summary>
        /// Negative days from the host are clamped to 0 so day arithmetic never goes below zero.
        /// </summary>
        internal static int Day => Math.Max(0, LoveHost.Day());
        /// <summary>
        /// Clock as an hhmm integer, for example 1930 for 7:30 PM; if the time API throws, noon is
        /// assumed.
        /// </summary>
        internal static int Hhmm { get { try { return S1API.GameTime.TimeManager.CurrentTime; } catch { return 1200; } } }
        /// <summary>
        /// Absolute game minutes so spans can cross midnight; day 2 at 1930 gives 2*1440 + 19*60 +
        /// 30 = 4050.
        /// </summary>
        internal static float Minute => Day * 1440f + (Hhmm / 100) * 60 + Hhmm % 100;

        // meter: -1 = not met, 0..100
        internal static int MeterOf(string id) { return D.Meter.TryGetValue(id, out int v) ? v : -1; }
        /// <summary>
        /// A person counts as met once they have any meter entry, even a value of 0.
        /// </summary>
        internal static bool Met(string id) { return D.Meter.ContainsKey(id); }

        /// <summary>
        /// Returns an empty string for null so callers can build text without a check.
        /// </summary>
        internal static string BF(Person p) { return p == null ? "" : p.Woman ? "girlfriend" : "boyfriend"; }
        internal static string Him(Person p) { return p.Woman ? "her" : "him"; }
        internal static string He(Person p) { return p.Woman ? "she" : "he"; }

        /// <summary>
        /// Any exception from the lookup becomes null, so callers only need a null check.
        /// </summary>
        internal static NPC Native(string id)
        {
            try { return NPCManager.GetNPC(id); } catch { return null; }
        }

        /// <summary>
        /// Finds the S1API wrapper by scanning every NPC; a failed scan yields null.
        /// </summary>
        internal static S1API.Entities.NPC Api(string id)
        {
            try { foreach (var n in S1API.Entities.NPC.All) if (n != null && n.ID == id) return n; } catch { }
            return null;
        }

        /// <summary>
        /// Unmet people start from 0; the old value is clamped first, then the sum again, so 98 + 6
        /// gives 100 and 3 - 10 gives 0.
        /// </summary>
        internal static void Add(string id, int amount, string why = null)
        {
            int cur = MeterOf(id); if (cur < 0) cur = 0;
            int next = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Clamp(cur, 0, 100) + amount, 0, 100);
            D.Meter[id] = next;
            // Only gains reset the Talked stamp that Daily uses for decay, so a penalty never
            // counts as attention.
            if (amount > 0) D.Talked[id] = Day;
            // Logs only when a reason is given, with the sign written out, e.g. "+6 (gift:
            // Flowers), now 46".
            if (why != null) LoveHost.Log($"Date Night: {Find(id)?.First} {(amount >= 0 ? "+" : "")}{amount} ({why}), now {next}.");
        }

        // ------------------------------------------------------------ texting

        private sealed class Outgoing { public float At; public string Id; public string Msg; public Reply[] Replies; }
        /// <summary>
        /// Reply button text plus the callback run when the player picks it in the phone.
        /// </summary>
        internal sealed class Reply { public string Text; public Action Picked; }
        /// <summary>
        /// Texts waiting for their send time; Text adds to it and SendDue drains it every frame.
        /// </summary>
        private static readonly List<Outgoing> _outbox = new();

        /// <summary>
        /// The message is not sent here: it is sent by SendDue once delay unscaled seconds have
        /// passed, with negative delays treated as 0.
        /// </summary>
        internal static void Text(string id, string msg, Reply[] replies = null, float delay = 1f)
        {
            _outbox.Add(new Outgoing { At = Time.unscaledTime + Mathf.Max(0f, delay), Id = id, Msg = msg, Replies = replies });
        }

        /// <summary>
        /// Walks the outbox backward so RemoveAt doesn't skip entries; each due entry is removed
        /// before sending, so a failed send is dropped, not retried.
        /// </summary>
        private static void SendDue()
        {
            for (int i = _outbox.Count - 1; i >= 0; i--)
            {
                // Entries not yet due stay in the list for a later frame.
                if (Time.unscaledTime < _outbox[i].At) continue;
                var o = _outbox[i]; _outbox.RemoveAt(i);
                try
                {
                    var conv = Native(o.Id)?.MSGConversation ;
                    // Without a phone conversation for this NPC the message is lost, with only a
                    // warning.
                    if (conv == null) { LoveHost.Warn("Date Night: no phone conversation for " + o.Id + "."); continue; }
                    // Makes the conversation known and visible so the message shows up in the
                    // phone list; failures here don't stop the send.
                    try { conv.EnsureUIExists(); if (!conv.IsSenderKnown) conv.SetIsKnown(true); if (!conv.EntryVisible) conv.SetEntryVisibility(true); }
                    catch { }
                    // Sent as coming from the NPC, with a random message id.
                    conv.SendMessage(new Message(o.Msg, Message.ESenderType.Other, true, UnityEngine.Random.Range(1, int.MaxValue)), true, true);
                    if (o.Replies != null && o.Replies.Length > 0)
                    {
                        // Old reply buttons are cleared so only this message's replies show.
                        try { conv.ClearResponses(false); } catch { }
                        var list = new Il2CppSystem.Collections.Generic.List<Response>();
                        for (int k = 0; k < o.Replies.Length; k++)
                        {
                            // cap is a new local on each pass, so every lambda keeps its own reply
                            // instead of sharing the loop index.
                            var cap = o.Replies[k];
                            // Exceptions inside a reply callback are logged here so they don't
                            // escape into the game's event code.
                            Action act = () => { try { cap.Picked?.Invoke(); } catch (Exception e) { LoveHost.Warn("Date Night reply: " + e.Message); } };
                            // Each wrapper is converted to an Il2Cpp Action and given an id
                            // "love_0", "love_1" and so on by index.
                            list.Add(new Response(cap.Text, "love_" + k, DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(act), false));
                        }
                        conv.ShowResponses(list, 0.6f, true);
                    }
                }
                catch (Exception e) { LoveHost.Warn("Date Night text: " + e.Message); }
            }
        }

        /// <summary>
        /// Shows a speech bubble above the NPC for secs seconds; a missing NPC or failure just
        /// shows nothing.
        /// </summary>
        internal static void Say(string id, string line, float secs = 4f)
        {
            try { Native(id)?.DialogueHandler.ShowWorldspaceDialogue(line, secs); } catch { }
        }

        // ------------------------------------------------------------ dialog

        private sealed class Choices
        {
            /// <summary>
            /// One set of talk choices per person, kept so RefreshChoices can switch each one on or
            /// off by game state.
            /// </summary>
            public string Id;
            public DialogueController Dc;
            /// <summary>
            /// Needle and Diner are the dates at the first and second LovePlace and stay null when
            /// fewer places exist; every other choice is always created.
            /// </summary>
            public DialogueController.DialogueChoice Flirt, AskOut, Needle, Diner, MoveIn, Eat, Come, Stay, Break;
        }
        /// <summary>
        /// Hook fills this once per person; Reset removes only entries whose controller is gone.
        /// </summary>
        private static readonly List<Choices> _choices = new();

        /// <summary>
        /// Rows are indexed by Person.Style and FlirtInPerson picks one of the three lines at
        /// random.
        /// </summary>
        private static readonly string[][] FlirtLines =
        {
            new[] { "Oh, stop. ...Okay, don't stop.", "You're sweet, you know that?", "Well, that made my day." },
            new[] { "Ha! Was that a line? It kind of worked.", "You're ridiculous. I like it.", "Okay, that was smooth." },
            new[] { "Bold. I like bold.", "Somebody's confident today.", "Keep talking like that and see what happens." },
        };

        /// <summary>
        /// Entries whose dialogue controller was destroyed are dropped so Hook adds them again;
        /// live ones stay, which keeps Hook from adding duplicate choices.
        /// </summary>
        internal static void Reset()
        {
            _hooked = false;
            // A destroyed controller or one that throws on access counts as gone.
            _choices.RemoveAll(c => { try { return c.Dc == null || c.Dc.gameObject == null; } catch { return true; } });
            try { _pin?.Remove(); } catch { }
            _pin = null; _pinFor = "";
            // Takes off the meal speed buff so it doesn't carry over into the next scene.
            RestoreSpeed();
        }

        /// <summary>
        /// Fade, hint, outbox, CloseTalk and map focus run every frame, follow every 0.4 seconds,
        /// and the remaining game rules once a second.
        /// </summary>
        internal static void Tick()
        {
            // Does nothing at all while the host reports the feature off or the session as a
            // guest.
            if (LoveHost.Off || LoveHost.Guest()) return;
            Fade.Update();
            HintUpdate();
            SendDue();
            CloseTalk();
            FocusTick();
            // Subscribes once; the event only sets _woke and the partner is placed on the next
            // Tick.
            if (!_sleepHooked)
            {
                _sleepHooked = true;
                try { S1API.GameTime.TimeManager.OnSleepEnd += _ => _woke = true; } catch { }
            }
            // The flag is cleared before WakeBeside runs, so a throwing call doesn't repeat every
            // frame.
            if (_woke) { _woke = false; try { WakeBeside(); } catch { } }
            if (Time.unscaledTime >= _followNext)
            {
                _followNext = Time.unscaledTime + 0.4f;
                try { FollowTick(); } catch { }
            }
            // Everything below runs at most once per second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Hook is retried each second until every person's NPC has been found.
            if (!_hooked) Hook();
            if (Time.unscaledTime >= _dlgAt)
            {
                _dlgAt = Time.unscaledTime + 2f;
                RefreshChoices();
            }
            // Daily runs before the date, home and perk checks, so a break-up it triggers is
            // already seen by them this second.
            Daily();
            PinTick();
            DateTick();
            HomeTick();
            try { PassTick(); } catch { }
            Buff();
            Perks();
        }

        // Shortly after a choice, end the talk that is still open.
        private static void CloseTalk()
        {
            // Does nothing until a choice set _closeTalk and 0.15 seconds have passed; the field
            // is cleared first so this runs once per choice.
            if (_closeTalk == null || Time.unscaledTime < _closeAt) return;
            var dc = _closeTalk; _closeTalk = null;
            try
            {
                var h = dc.GetComponentInParent<NPC>()?.DialogueHandler;
                // Ends the conversation only if one is still in progress.
                if (h != null && h.IsDialogueInProgress) h.EndDialogue();
            }
            catch { }
            // clear the cooldown the choice leaves on the talk prompt
            try { dc.SetCooldown(0f); } catch { }
        }

        /// <summary>
        /// Sets _hooked up front and clears it when a person's NPC isn't loaded yet, so the next
        /// second tries again; people that already have choices are skipped.
        /// </summary>
        private static void Hook()
        {
            _hooked = true;
            foreach (var p in People)
            {
                var npc = Native(p.Id);
                if (npc == null) { _hooked = false; continue; }
                if (_choices.Any(x => x.Id == p.Id)) continue;
                // Searches inactive children too, so the controller is found even on an NPC that
                // is turned off.
                var dc = npc.GetComponentInChildren<DialogueController>(true);
                if (dc == null) continue;
                var c = new Choices { Id = p.Id, Dc = dc };
                // Priorities go from 40 for Flirt down to 30 for break up and set the order of the
                // choices in the talk menu.
                c.Flirt = Choice(dc, "Flirt", () => FlirtInPerson(p), 40);
                c.AskOut = Choice(dc, "Ask " + Him(p) + " out", () => AskOut(p), 39);
                var place0 = LoveHost.Places.Length > 0 ? LoveHost.Places[0] : null;
                var place1 = LoveHost.Places.Length > 1 ? LoveHost.Places[1] : null;
                // A place with Choice "Dinner" and Cost 50 gives the label "Dinner tonight ($50)";
                // free places show no price.
                if (place0 != null) c.Needle = Choice(dc, place0.Choice + " tonight" + (place0.Cost > 0 ? " ($" + place0.Cost + ")" : ""), () => PlanDate(p, place0.Key), 38);
                if (place1 != null) c.Diner = Choice(dc, place1.Choice + " tonight" + (place1.Cost > 0 ? " ($" + place1.Cost + ")" : ""), () => PlanDate(p, place1.Key), 37);
                c.MoveIn = Choice(dc, "Move in with me?", () => AskMoveIn(p), 36);
                c.Eat = Choice(dc, "Eat dinner together", () => EatDinner(p), 35);
                c.Come = Choice(dc, "Come with me", () => SetFollow(p, true), 34);
                c.Stay = Choice(dc, "Stay here", () => SetFollow(p, false), 33);
                c.Break = Choice(dc, "We need to talk... (break up)", () => BreakUp(p, true), 30);
                _choices.Add(c);
            }
            // Logs only on the pass that found everyone.
            if (_hooked) LoveHost.Log("Date Night: talk options added to " + _choices.Count + " people.");
        }

        /// <summary>
        /// Every choice starts disabled and RefreshChoices turns on the ones that fit; picking it
        /// runs act, then asks CloseTalk to end the talk 0.15 seconds later.
        /// </summary>
        private static DialogueController.DialogueChoice Choice(DialogueController dc, string text, Action act, int priority)
        {
            var ch = new DialogueController.DialogueChoice
            {
                ChoiceText = text, Enabled = false, ShowWorldspaceDialogue = false,
                onChoosen = new UnityEngine.Events.UnityEvent()
            };
            EventHelper.AddListener(() =>
            {
                // A failing action is logged and the talk is still closed afterward.
                try { act(); } catch (Exception e) { LoveHost.Warn("Date Night: " + e.Message); }
                _closeTalk = dc;
                _closeAt = Time.unscaledTime + 0.15f;
            }, ch.onChoosen);
            dc.AddDialogueChoice(ch, priority);
            return ch;
        }

        /// <summary>
        /// Runs every 2 seconds and only sets Enabled flags; the actions themselves recheck their
        /// rules when picked.
        /// </summary>
        private static void RefreshChoices()
        {
            var names = new HashSet<string>(Eligible().Select(x => x.Id));
            foreach (var c in _choices)
            {
                try
                {
                    bool eligible = names.Contains(c.Id);
                    bool isMine = D.Partner == c.Id && D.Stage > 0;
                    // True when the player is dating someone other than this person, which hides
                    // the flirt and ask-out choices.
                    bool otherPartner = !string.IsNullOrEmpty(D.Partner) && D.Stage > 0 && !isMine;
                    int m = MeterOf(c.Id);
                    c.Flirt.Enabled = eligible && !otherPartner;
                    // Shows from a meter of 35, though AskOut itself says yes only from 50, so
                    // between 35 and 49 the person declines.
                    c.AskOut.Enabled = eligible && !otherPartner && !isMine && m >= 35
                                       && Day >= AskOutDay(c.Id);
                    // Date choices show only for the partner and only while no date is planned or
                    // under way.
                    if (c.Needle != null) c.Needle.Enabled = isMine && D.DateState == 0;
                    if (c.Diner != null) c.Diner.Enabled = isMine && D.DateState == 0;
                    c.MoveIn.Enabled = CanMoveIn(c.Id);
                    // Dinner shows only on a day the partner cooked, before the player ate it,
                    // from 18:00 on.
                    c.Eat.Enabled = isMine && D.Stage == 2 && D.CookDay == Day && D.AteDay != Day && Hhmm >= 1800;
                    // Come with me is hidden while the partner waits at a date place, since Hold
                    // keeps them there.
                    c.Come.Enabled = isMine && !D.Follow && D.DateState != 2;
                    c.Stay.Enabled = isMine && D.Follow;
                    c.Break.Enabled = isMine;
                }
                catch { }
            }
        }

        /// <summary>
        /// The first in-person flirt is what meets a person: it records MetOn, creates their meter
        /// through Add and sends their number by text.
        /// </summary>
        private static void FlirtInPerson(Person p)
        {
            bool first = !Met(p.Id);
            // Refused when any action with this person already happened today.
            if (DidToday(p.Id)) { Say(p.Id, "You already made me blush today. Come back tomorrow.", 4f); return; }
            D.Flirted[p.Id] = Day;
            D.Acted[p.Id] = Day;
            if (first) D.MetOn[p.Id] = Day;
            // Integer Random.Range excludes the upper bound, so the gain is 4 to 7.
            int gain = UnityEngine.Random.Range(4, 8);
            Add(p.Id, gain, "flirted in person");
            Say(p.Id, FlirtLines[p.Style][UnityEngine.Random.Range(0, 3)], 4f);
            if (first)
            {
                // Sent after 4 seconds, so the number arrives after the spoken flirt line.
                Text(p.Id, "Hey, it's " + p.First + ". Now you've got my number. Don't make it weird.", null, 4f);
                LoveHost.Notify("Date Night", p.First + " gave you " + (p.Woman ? "her" : "his") + " number. Text " + Him(p) + " from the Date Night app.");
            }
        }

        /// <summary>
        /// Returns the spoken answer so the caller can show it too; a yes needs no other partner, a
        /// meter of 50 and the ask-out day reached.
        /// </summary>
        internal static string AskOut(Person p)
        {
            int m = MeterOf(p.Id);
            if (D.Stage > 0 && D.Partner != p.Id) return Answer(p, "Aren't you seeing someone?");
            if (m < 50 || Day < AskOutDay(p.Id)) return Answer(p, "Slow down. Get to know me a little first.");
            D.Partner = p.Id;
            // Starting to date resets the date count and sets LastDate to today, so Daily's weekly
            // date count starts from now.
            D.Stage = 1; D.Since = Day; D.Dates = 0; D.LastDate = Day; D.DateState = 0;
            Add(p.Id, 5, "said yes");
            LoveHost.Notify("Date Night", p.First + " is your " + BF(p) + " now. Plan a date night from the Date Night app or in person.");
            Text(p.Id, "So... I'm telling everyone you're my " + (p.Woman ? "boyfriend" : "girlfriend") + " now. Just so you know.", null, 6f);
            return Answer(p, "Yes. Obviously yes.");
        }

        /// <summary>
        /// Speaks the line above the NPC and returns it unchanged.
        /// </summary>
        private static string Answer(Person p, string line) { Say(p.Id, line, 4f); return line; }

        // Somewhere you can stand, with nothing but people in the way.
        internal static bool Free(Vector3 feet, NPC self = null, float radius = 0.28f)
        {
            try
            {
                var cols = Physics.OverlapCapsule(feet + Vector3.up * (radius + 0.12f),
                    feet + Vector3.up * 1.75f, radius, ~0, QueryTriggerInteraction.Ignore);
                foreach (var c in cols)
                {
                    if (c == null) continue;
                    if (self != null && c.transform.IsChildOf(self.transform)) continue;
                    if (c.GetComponentInParent<NPC>() != null || c.GetComponentInParent<Player>() != null) continue;
                    // Any other solid collider, such as a wall or furniture, makes the spot
                    // blocked.
                    return false;
                }
                return true;
            }
            catch { return true; }
        }

        // The nearest free NavMesh point, inside the given property and away
        // from its doors.
        internal static bool FreeSpot(Vector3 near, float range, NPC self, out Vector3 spot,
                                      Property inside = null)
        {
            spot = near;
            for (float r = 0f; r <= range; r += 0.5f)
            {
                int n = r < 0.01f ? 1 : Mathf.Max(8, Mathf.RoundToInt(r * 8f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    if (!NavMesh.SamplePosition(near + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), out var hit, 1.2f, NavMesh.AllAreas))
                        continue;
                    // With a property given, points outside it or within 1.7 of one of its doors
                    // are rejected.
                    if (inside != null && !inside.DoBoundsContainPoint(hit.position)) continue;
                    if (inside != null && NearDoor(hit.position, inside, 1.7f)) continue;
                    if (Free(hit.position, self)) { spot = hit.position; return true; }
                }
            }
            // On failure spot is left equal to near.
            return false;
        }

        /// <summary>
        /// Returns the hit distance, or -1 for no hit or a failed cast.
        /// </summary>
        private static float Ray(Vector3 from, Vector3 dir, float max)
        {
            try { if (Physics.Raycast(from, dir, out var h, max, ~0, QueryTriggerInteraction.Ignore)) return h.distance; }
            catch { }
            return -1f;
        }

        // Off the NavMesh: the free floor under the target.
        internal static bool FreeFloor(Vector3 near, float range, NPC self, out Vector3 spot)
        {
            spot = near;
            const float lift = 1f, drop = 1.4f;
            for (float r = 0f; r <= range; r += 0.4f)
            {
                int n = r < 0.01f ? 1 : Mathf.Max(8, Mathf.RoundToInt(r * 8f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    var p = near + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    float d = Ray(p + Vector3.up * lift, Vector3.down, drop);
                    if (d < 0f) continue;
                    // Hit point height is the start height minus the distance; with d 1.05 the
                    // floor lies 0.05 below the target, so it is accepted.
                    var pt = p + Vector3.up * (lift - d);
                    // Rejects tables, steps and lower floors whose height differs too much from
                    // the target.
                    if (Mathf.Abs(pt.y - near.y) > 0.15f) continue;
                    if (!Free(pt, self)) continue;
                    spot = pt;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null for an unknown key.
        /// </summary>
        internal static LovePlace Place(string key)
        {
            foreach (var p in LoveHost.Places) if (p.Key == key) return p;
            return null;
        }

        /// <summary>
        /// Returns "" for an unknown place and a refusal text when not dating this person or a date
        /// is already planned.
        /// </summary>
        internal static string PlanDate(Person p, string place)
        {
            var pl = Place(place);
            if (pl == null) return "";
            if (D.Partner != p.Id || D.Stage == 0) return "Not dating " + p.First + ".";
            if (D.DateState != 0) return "You already have a date planned.";
            D.DatePlace = place;
            // Asked after 8 PM, the date is the next night.
            D.DateDay = (Hhmm >= 2000) ? Day + 1 : Day;
            // State 1 means planned; DateTick moves the partner to the place on the evening of
            // DateDay.
            D.DateState = 1;
            string when = D.DateDay == Day ? "tonight" : "tomorrow night";
            Text(p.Id, "It's a date. " + pl.Short + ", " + when + " at 8. Don't be late." + (pl.Cost > 0 ? " ($" + pl.Cost + ", you're paying.)" : ""), null, 3f);
            LoveHost.Notify("Date Night", "Date with " + p.First + " " + when + " at 8 PM at " + pl.Where + ".");
            return Answer(p, pl.Yes);
        }

        // ------------------------------------------------- meet, wander, date

        private static void DateTick()
        {
            // Planned dates go to the place between 19:30 and 22:29 on the day; a planned date
            // left into a later day, or a waiting date still open after 23:00, before 4:00 or on a
            // later day, counts as standing the partner up.
            var p = PartnerP;
            if (p == null || D.Stage == 0 || D.DateState == 0) return;
            int t = Hhmm;
            if (D.DateState == 1 && Day > D.DateDay) { StoodUp(p); return; }
            if (D.DateState == 1 && Day == D.DateDay && t >= 1930 && t < 2230)
            {
                GoToDate(p);
                return;
            }
            if (D.DateState == 2)
            {
                if (Day > D.DateDay || t >= 2300 || t < 400) { StoodUp(p); return; }
            }
        }

        /// <summary>
        /// Finds a clear spot near the place's target: on the NavMesh it tries FreeSpot within 4
        /// and then the exact spot, off it FreeFloor within 2.5.
        /// </summary>
        private static void GoToDate(Person p)
        {
            var npc = Native(p.Id);
            if (npc == null) return;
            var pl = Place(D.DatePlace);
            if (pl == null || pl.Spot == null) return;
            Vector3 spot; Quaternion rot;
            // A place may lack a spot right now, or its spot delegate may throw; the date then
            // stays planned and is retried next second.
            try { if (!pl.Spot(out spot, out rot)) return; } catch { return; }
            Vector3 far;
            bool ok;
            if (NavMesh.SamplePosition(spot, out var hit, 1.5f, NavMesh.AllAreas))
            {
                ok = FreeSpot(spot, 4f, npc, out far);
                if (!ok && Free(spot, npc)) { far = spot; ok = true; }
            }
            else ok = FreeFloor(spot, 2.5f, npc, out far);
            if (!ok)
            {
                // The warning is limited to once every 60 seconds while DateTick keeps retrying.
                if (Time.unscaledTime >= _goWarn)
                {
                    _goWarn = Time.unscaledTime + 60f;
                    LoveHost.Warn("Date Night: no clear spot at " + pl.Where + " yet; trying again.");
                }
                return;
            }
            // Following is switched off so FollowTick doesn't pull the partner away from the date
            // spot.
            D.Follow = false;
            _heldAt = D.DatePlace;
            Hold(npc, far, rot);
            // Hold shows the partner, so HomeTick's night step may hide them again.
            _hidden = false;
            // State 2 means waiting at the place; HintUpdate then offers the E key near the held
            // NPC.
            D.DateState = 2;
            LoveHost.Log($"Date Night: {p.First} is waiting at {pl.Where}, standing clear at {far:F2}.");
            Text(p.Id, pl.Arrived, null, 2f);
        }

        /// <summary>
        /// The NPC currently pinned by Hold; HintUpdate measures distance to it and Release clears
        /// it.
        /// </summary>
        private static NPC _held;
        /// <summary>
        /// Unscaled time before which GoToDate won't log another "no clear spot" warning.
        /// </summary>
        private static float _goWarn;

        /// <summary>
        /// Turns off every schedule manager so routines don't walk the NPC away, then places them;
        /// off the NavMesh the agent is disabled first so the transform can be set directly.
        /// </summary>
        private static void Hold(NPC n, Vector3 pos, Quaternion rot)
        {
            _held = n;
            try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.DisableSchedule(); } catch { }
            try { n.Movement.Stop(); } catch { }
            if (NavMesh.SamplePosition(pos, out var hit, 1f, NavMesh.AllAreas))
            {
                try { n.Movement.Warp(hit.position); } catch { }
                try { n.transform.rotation = rot; } catch { }
            }
            else
            {
                _pausedAgent = true;
                try { var a = n.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(); if (a != null) a.enabled = false; } catch { }
                try { n.transform.SetPositionAndRotation(pos, rot); } catch { }
            }
            // Makes the NPC visible in case they were hidden at home.
            try { n.SetVisible(true, false); } catch { }
        }

        /// <summary>
        /// Does nothing unless Hold pinned someone. A partner who lives with the player and has a
        /// home spot is warped home with the schedule left off; anyone else gets the schedule back.
        /// </summary>
        internal static void Release()
        {
            var n = _held; _held = null;
            if (n == null) return;
            bool resume = D.Stage == 2 && HomeSpot(out _);
            HomeSpot(out Vector3 reHome);
            // The agent must stand on ground before being turned back on, so it is first put at
            // the home spot or at the place's Ground, if it reports one.
            if (_pausedAgent)
            {
                _pausedAgent = false;
                var put = resume ? reHome : n.transform.position;
                if (!resume)
                {
                    try
                    {
                        Vector3? ground = Place(_heldAt)?.Ground?.Invoke();
                        if (ground.HasValue) put = ground.Value;
                    }
                    catch { }
                }
                try { n.transform.position = put; } catch { }
                try { var a = n.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(); if (a != null) a.enabled = true; } catch { }
            }
            try { n.Movement.Stop(); } catch { }
            if (resume) { try { n.Movement.Warp(reHome); } catch { } }
            else { try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch { } }
            // Gives 4 seconds before HomeTick picks a wander target.
            _wanderAt = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Works only while the partner waits at the place; the price is checked against cash now
        /// and taken only once the screen is dark.
        /// </summary>
        internal static void StartDate()
        {
            var p = PartnerP;
            if (p == null || D.DateState != 2) return;
            var pl = Place(D.DatePlace);
            if (pl == null) return;
            int cost = pl.Cost;
            float cash = 0f;
            try { cash = Money.GetCashBalance(); } catch { }
            if (cash < cost) { Say(p.Id, "You don't have $" + cost + " on you? Seriously?", 4f); return; }
            Fade.Start(string.Format(pl.Fade, p.First), () =>
            {
                try { Money.ChangeCashBalance(-cost, true, true); } catch { }
                // Two hours pass, so a date started at 2000 ends at 2200.
                Skip(120);
                // All date bookkeeping happens in the dark callback, so D.Dates is already 1 after
                // the first date when the closing line is chosen.
                D.Dates++;
                D.LastDate = Day;
                D.DateState = 0; D.DatePlace = "";
                Add(p.Id, pl.Gain, "date night");
                try { Player.Local.Health.SetHealth(100f); } catch { }
                Release();
            }, () =>
            {
                Say(p.Id, D.Dates == 1 ? "Tonight was really fun. Let's do it again soon." : "Best night. Thanks for the date.", 6f);
            });
        }

        private static void StoodUp(Person p)
        {
            D.DateState = 0; D.DatePlace = "";
            // Costs 15 meter points and lets the held partner go.
            Add(p.Id, -15, "stood up");
            Release();
            Text(p.Id, "I waited for you all night. Don't bother texting me tonight.");
            LoveHost.Notify("Date Night", "You stood " + p.First + " up. That hurt.");
        }

        /// <summary>
        /// Converts hhmm to minutes, adds, wraps modulo 1440 and converts back; 2330 plus 45 gives
        /// 1455 % 1440 = 15, i.e. 0015, and the day is not changed here.
        /// </summary>
        private static void Skip(int minutes)
        {
            try
            {
                int cur = Hhmm;
                int total = (cur / 100 * 60 + cur % 100 + minutes) % 1440;
                NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.SetTime(total / 60 * 100 + total % 60);
            }
            catch { }
        }

        // ------------------------------------------------------ moving in

        internal static string AskMoveIn(Person p)
        {
            // Returns an empty string when this person is not the partner or the two already live
            // together.
            if (D.Partner != p.Id || D.Stage != 1) return "";
            if (!CanMoveIn(p.Id))
            {
                // The refusal names each unmet need; on day 9 with move-in day 11, two dates and
                // meter 80 it says "Give it 2 more days. Take me on 1 more date first."
                int wait = Math.Max(0, MoveInDay - Day);
                int dates = Math.Max(0, DatesBeforeMoveIn - D.Dates);
                return Answer(p, "Move in? It's a little soon." + (wait > 0 ? " Give it " + wait + " more day" + (wait == 1 ? "" : "s") + "." : "")
                    + (dates > 0 ? " Take me on " + dates + " more date" + (dates == 1 ? "" : "s") + " first." : "")
                    + (MeterOf(p.Id) < 75 ? " I need to be sure about us." : ""));
            }
            var home = HomeChoice();
            if (home == null) return Answer(p, "Move in where? You need a place with a bed first.");
            // CookDay -1 lets the partner cook on the first evening at the new home.
            D.Stage = 2; D.Home = home.PropertyCode; D.CookDay = -1;
            Add(p.Id, 6, "moved in");
            LoveHost.Notify("Date Night", p.First + " is moving into " + home.PropertyName + ".");
            Text(p.Id, "Packing my stuff now. See you at " + home.PropertyName + ".", null, 3f);
            // Zeroing the timer makes HomeTick start a wander on its next run.
            _wanderAt = 0f;
            return Answer(p, "Really? Yes! I'll bring my things over today.");
        }

        /// <summary>
        /// Owned properties that have a bed inside their bounds; empty if reading them fails.
        /// </summary>
        internal static List<Property> HomeOptions()
        {
            var list = new List<Property>();
            try
            {
                var props = Property.OwnedProperties;
                for (int i = 0; i < props.Count; i++)
                {
                    var pr = props[i];
                    if (pr == null || BedIn(pr) == null) continue;
                    list.Add(pr);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Shows the real home once living together, otherwise the pick; null if that property no
        /// longer has a bed or is no longer owned.
        /// </summary>
        internal static string HomePickName()
        {
            string code = D.Stage == 2 ? D.Home : D.HomePick;
            if (string.IsNullOrEmpty(code)) return null;
            foreach (var p in HomeOptions()) if (p.PropertyCode == code) return p.PropertyName;
            return null;
        }

        /// <summary>
        /// Moves to the option after the current one; a current code not in the list gives index
        /// -1, so the first option comes next, and with three options index 2 wraps to 0.
        /// </summary>
        internal static string CycleHome()
        {
            var props = HomeOptions();
            if (props.Count == 0) return "You need a place with a bed first. Put a bed down where you want them to live.";
            string code = D.Stage == 2 ? D.Home : D.HomePick;
            int at = -1;
            for (int i = 0; i < props.Count; i++) if (props[i].PropertyCode == code) at = i;
            var next = props[(at + 1) % props.Count];
            D.HomePick = next.PropertyCode;
            var p = PartnerP;
            // While living together the partner moves at once; next can equal the current home
            // only when it is the one option left.
            if (D.Stage == 2 && p != null)
            {
                if (D.Home == next.PropertyCode) return p.First + " lives at " + next.PropertyName + ". It's your only place with a bed.";
                // CookDay and _wanderAt are reset so the partner cooks and wanders at the new home
                // right away.
                D.Home = next.PropertyCode; D.CookDay = -1; _wanderAt = 0f;
                Text(p.Id, "Okay! Moving my things to " + next.PropertyName + ".", null, 2f);
                return p.First + " is moving to " + next.PropertyName + " and will stay there.";
            }
            return "Home: " + next.PropertyName + ". When your partner moves in, that's where they'll live.";
        }

        private static Property HomeChoice()
        {
            // your pick first, so you can choose between your places; else the
            // place with a bed you stand in, else the first place with a bed
            if (!string.IsNullOrEmpty(D.HomePick))
                foreach (var p in HomeOptions()) if (p.PropertyCode == D.HomePick) return p;
            // A stored pick without a bed is skipped and the fallbacks are used; null when no
            // owned property has a bed.
            try
            {
                var local = Player.Local;
                Property first = null;
                var props = Property.OwnedProperties;
                for (int i = 0; i < props.Count; i++)
                {
                    var pr = props[i];
                    if (pr == null || BedIn(pr) == null) continue;
                    if (local != null && pr.DoBoundsContainPoint(local.transform.position)) return pr;
                    if (first == null) first = pr;
                }
                return first;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null when no home is set or the home is no longer owned; HomeTick then makes the partner
        /// move out.
        /// </summary>
        internal static Property HomeProp()
        {
            if (string.IsNullOrEmpty(D.Home)) return null;
            try
            {
                var props = Property.OwnedProperties;
                for (int i = 0; i < props.Count; i++)
                {
                    var p = props[i];
                    if (p != null && p.PropertyCode == D.Home) return p;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Scans every Bed in the scene on each call and returns the first one inside the
        /// property's bounds.
        /// </summary>
        private static Transform BedIn(Property pr)
        {
            try
            {
                var beds = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None);
                foreach (var b in beds)
                    if (b != null && pr.DoBoundsContainPoint(b.transform.position)) return b.transform;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Starts from the interior spawn point, then the NPC spawn point, then the spawn point;
        /// returns true whenever any of them exists, even if no free spot was found.
        /// </summary>
        private static bool HomeSpot(out Vector3 pos)
        {
            pos = default;
            var p = HomeProp();
            if (p == null) return false;
            var anchor = p.InteriorSpawnPoint != null ? p.InteriorSpawnPoint
                       : p.NPCSpawnPoint != null ? p.NPCSpawnPoint : p.SpawnPoint;
            if (anchor == null) return false;
            pos = anchor.position;
            // Prefers a free NavMesh spot within 5 inside the property and away from doors, else
            // the nearest NavMesh point within 4, else the anchor itself.
            if (FreeSpot(pos, 5f, Native(D.Partner), out Vector3 free, p)) { pos = free; return true; }
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) pos = hit.position;
            return true;
        }

        // At home from the evening on: no schedule, wander the place, and
        // sleep hidden at night.
        private static void HomeTick()
        {
            // Idle while not living together, while a date waits or while following; at
            // 07:00–17:59 the partner's own schedule runs, at 18:00–22:59 they stay home, cook and
            // wander, and at 23:00–06:59 they go to bed and are hidden.
            var p = PartnerP;
            if (p == null || D.Stage != 2 || D.DateState == 2 || D.Follow) return;
            var home = HomeProp();
            // Losing the home property ends the living arrangement with a message.
            if (home == null) { MoveOut(p, "The place you shared isn't yours any more."); return; }
            var npc = Native(p.Id);
            if (npc == null) return;
            int t = Hhmm;
            bool night = t >= 2300 || t < 700;
            // After a raid call they stay hidden until the player is back within 60 units of the
            // shared home, as OnRaid measures it.
            bool hiding = false;
            try { var pl = Player.Local; hiding = D.RaidDay == Day && pl != null && (pl.transform.position - home.transform.position).sqrMagnitude >= 60f * 60f; } catch { }
            // in the daytime they keep their own schedule
            if (t >= 700 && t < 1800)
            {
                if (_hidden && !hiding) { try { npc.SetVisible(true, false); } catch { } _hidden = false; }
                try
                {
                    foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true))
                        if (!sm.ScheduleEnabled) sm.EnableSchedule();
                }
                catch { }
                return;
            }
            // Outside the daytime window the schedule is turned off so it can't take the partner
            // away from home.
            try { foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) if (sm.ScheduleEnabled) sm.DisableSchedule(); } catch { }
            // don't warp them home while you're with them
            bool close = false;
            // Close means within 30 units of the player, compared as squared distances.
            try { var pl = Player.Local; close = pl != null && (pl.transform.position - npc.transform.position).sqrMagnitude < 30f * 30f; } catch { }
            // Only a partner outside the home and more than 20 units from the home spot is brought
            // back: they walk when the player is close, else they are warped.
            if (!home.DoBoundsContainPoint(npc.transform.position) && HomeSpot(out Vector3 spot)
                && (npc.transform.position - spot).sqrMagnitude > 20f * 20f)
            {
                if (close) { try { if (!npc.Movement.IsMoving) npc.Movement.SetDestination(spot); } catch { } return; }
                try { npc.Movement.Stop(); npc.Movement.Warp(spot); } catch { }
                _wanderAt = Time.unscaledTime + 4f;
            }
            if (night)
            {
                var bed = BedIn(home);
                if (!_hidden)
                {
                    // walk beside the bed first, then hide for the night
                    Vector3 stand = npc.transform.position;
                    // The stand spot is 1.1 to the bed's right, inside the home; while more than 1
                    // away the partner keeps walking to it each second, and once there, or with no
                    // bed or spot, they are hidden.
                    if (bed != null && FreeSpot(bed.position + bed.right * 1.1f, 2.5f, npc, out stand, home)
                        && (npc.transform.position - stand).sqrMagnitude > 1f)
                    {
                        try { npc.Movement.SetDestination(stand); } catch { }
                    }
                    else { try { npc.SetVisible(false, false); } catch { } _hidden = true; }
                }
                return;
            }
            if (_hidden && !hiding) { try { npc.SetVisible(true, false); } catch { } _hidden = false; }
            // Cooks once per day from 18:00; CookDay then enables the dinner choice and EatDinner
            // for that day.
            if (t >= 1800 && D.CookDay != Day)
            {
                D.CookDay = Day;
                var pl = Player.Local;
                if (pl != null && home.DoBoundsContainPoint(pl.transform.position))
                    Say(p.Id, "Dinner's ready! Come eat.", 5f);
                else
                    Text(p.Id, "I made dinner. It's at " + home.PropertyName + " whenever you get home.");
            }
            // standing still by a door with you close by: wander off now
            try
            {
                // A partner standing still by a door with the player within 4 units gets an
                // immediate wander so they don't block the way.
                var pl = Player.Local;
                if (pl != null && !npc.Movement.IsMoving && NearDoor(npc.transform.position, home))
                    if ((pl.transform.position - npc.transform.position).sqrMagnitude < 16f) _wanderAt = 0f;
            }
            catch { }
            if (Time.unscaledTime < _wanderAt) return;
            // The next wander is 25 to 60 seconds away, set even when this one is skipped below.
            _wanderAt = Time.unscaledTime + UnityEngine.Random.Range(25f, 60f);
            try { if (npc.Movement.IsMoving) return; } catch { }  // never cut a trip short
            Wander(npc, home);
        }

        /// <summary>
        /// Only the current partner can be asked; turning on is refused while they wait at a date
        /// place.
        /// </summary>
        internal static void SetFollow(Person p, bool on)
        {
            if (D.Partner != p.Id || D.Stage == 0) return;
            if (on)
            {
                if (D.DateState == 2) return;
                D.Follow = true;
                var npc = Native(p.Id);
                if (npc != null) try { npc.SetVisible(true, false); } catch { }
                _hidden = false;
                Say(p.Id, p.Style == 1 ? "Road trip! Kind of." : p.Style == 2 ? "Lead the way." : "I'd go anywhere with you.", 4f);
            }
            else
            {
                StopFollow(p);
                if (D.Stage == 2) Say(p.Id, "Okay, I'll head home. See you there.", 4f);
                else Say(p.Id, "Okay. Text me later.", 4f);
            }
        }

        /// <summary>
        /// Does nothing when not following; a partner who lives with the player keeps the schedule
        /// off, since HomeTick manages it.
        /// </summary>
        internal static void StopFollow(Person p)
        {
            if (!D.Follow) return;
            D.Follow = false;
            var npc = Native(p.Id);
            if (npc == null) return;
            try { npc.Movement.Stop(); } catch { }
            if (D.Stage != 2) { try { foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch { } }
            _wanderAt = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Runs every 0.4 seconds: beyond 35 the partner is warped 2.2 behind the player, beyond
        /// 3.2 they walk to a point 1.6 behind and 0.8 to the right, and within 3.2 they stop.
        /// </summary>
        private static void FollowTick()
        {
            if (!D.Follow) return;
            var p = PartnerP;
            // Following ends by itself once there is no partner or a date is waiting.
            if (p == null || D.Stage == 0 || D.DateState == 2) { D.Follow = false; return; }
            var npc = Native(p.Id);
            var pl = Player.Local;
            if (npc == null || pl == null) return;
            // while following, the schedule is off or it pulls them away
            try { foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) if (sm.ScheduleEnabled) sm.DisableSchedule(); } catch { }
            if (_hidden) { try { npc.SetVisible(true, false); } catch { } _hidden = false; }
            bool inCar = false;
            try { inCar = pl.CurrentVehicle != null; } catch { }
            // While the player is in a vehicle the partner is left where they are.
            if (inCar) return;

            var pos = pl.transform.position;
            var fwd = pl.transform.forward; fwd.y = 0f;
            // A forward pointing straight up or down has no flat part, so world forward is used.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            float d2 = (npc.transform.position - pos).sqrMagnitude;
            if (d2 > 35f * 35f)
            {
                if (FreeSpot(pos - fwd * 2.2f, 4f, npc, out Vector3 spot))
                {
                    try { npc.Movement.Stop(); npc.Movement.Warp(spot); } catch { }
                }
                return;
            }
            if (d2 > 3.2f * 3.2f)
            {
                // Cross(up, fwd) is the player's right, so the walk target sits behind and beside
                // the player.
                if (NavMesh.SamplePosition(pos - fwd * 1.6f + Vector3.Cross(Vector3.up, fwd) * 0.8f, out var hit, 2.5f, NavMesh.AllAreas))
                    try { npc.Movement.SetDestination(hit.position); } catch { }
            }
            else
            {
                try { if (npc.Movement.IsMoving) npc.Movement.Stop(); } catch { }
            }
        }

        private static readonly string[] MorningLines =
        {
            "Morning, sleepyhead.", "Good morning. You snore, by the way.", "Morning! Coffee?", "Hey you. Sleep okay?",
        };

        // On waking, the partner stands beside you if they follow you or you
        // woke up in the home you share.
        private static void WakeBeside()
        {
            // The partner goes 1 to the player's right, kept inside the home when the player woke
            // there, else to the NavMesh point under the player within 3; if neither exists
            // nothing happens.
            var p = PartnerP;
            if (p == null || D.Stage == 0 || D.DateState == 2) return;
            var pl = Player.Local;
            var npc = Native(p.Id);
            if (pl == null || npc == null) return;
            var home = HomeProp();
            bool atHome = D.Stage == 2 && home != null && home.DoBoundsContainPoint(pl.transform.position);
            // Only when following or when the player woke inside the shared home.
            if (!D.Follow && !atHome) return;
            var pos = pl.transform.position;
            var side = pl.transform.right; side.y = 0f;
            if (!FreeSpot(pos + side.normalized * 1f, 5f, npc, out Vector3 spot, atHome ? home : null))
            {
                if (!NavMesh.SamplePosition(pos, out var hit, 3f, NavMesh.AllAreas)) return;
                spot = hit.position;
            }
            try { npc.SetVisible(true, false); } catch { }
            _hidden = false;
            try { npc.Movement.Stop(); npc.Movement.Warp(spot); } catch { }
            try
            {
                var look = pos - spot; look.y = 0f;
                if (look.sqrMagnitude > 0.01f) npc.transform.rotation = Quaternion.LookRotation(look);
            }
            catch { }
            // Holds off wandering for 30 seconds so the partner stays beside the player.
            _wanderAt = Time.unscaledTime + 30f;
            Say(p.Id, MorningLines[UnityEngine.Random.Range(0, MorningLines.Length)], 5f);
        }

        /// <summary>
        /// Unscaled time of the next FollowTick; _passAt is the next time PassTick reapplies
        /// collisions.
        /// </summary>
        private static float _followNext;
        private static float _passAt;
        // The partner you can walk through.
        private static string _passId = "";

        /// <summary>
        /// Runs every 5 seconds or as soon as the partner changes; collisions with the old partner
        /// are restored before they are ignored for the new one.
        /// </summary>
        private static void PassTick()
        {
            string want = D.Stage > 0 ? (D.Partner ?? "") : "";
            if (want == _passId && Time.unscaledTime < _passAt) return;
            _passAt = Time.unscaledTime + 5f;
            if (want != _passId && !string.IsNullOrEmpty(_passId)) Pass(Native(_passId), false);
            _passId = want;
            if (!string.IsNullOrEmpty(want)) Pass(Native(want), true);
        }

        // Turn collisions between you and the NPC off or back on.
        private static void Pass(NPC n, bool on)
        {
            if (n == null) return;
            try
            {
                // Both the player's capsule collider and the movement CharacterController are
                // collected, so neither bumps the partner.
                var mine = new List<Collider>();
                var pl = Player.Local;
                if (pl != null && pl.CapCol != null) mine.Add(pl.CapCol);
                var mv = PlayerSingleton<PlayerMovement>.Instance;
                if (mv != null && mv.Controller != null) mine.Add(mv.Controller);
                if (mine.Count == 0) return;
                foreach (var c in n.GetComponentsInChildren<Collider>(true))
                {
                    // Triggers are skipped so interaction zones keep working.
                    if (c == null || c.isTrigger) continue;
                    foreach (var m in mine) Physics.IgnoreCollision(c, m, on);
                }
            }
            catch { }
        }

        /// <summary>
        /// Door positions are cached per property code and the whole cache is dropped every 60
        /// seconds.
        /// </summary>
        private static float _doorsAt;
        private static readonly Dictionary<string, List<Vector3>> _doors = new();
        /// <summary>
        /// True when a cached door lies within r horizontally and within 2.5 vertically of the
        /// point.
        /// </summary>
        internal static bool NearDoor(Vector3 p, Property pr, float r = 1.7f)
        {
            if (pr == null) return false;
            if (Time.unscaledTime > _doorsAt) { _doors.Clear(); _doorsAt = Time.unscaledTime + 60f; }
            string key = pr.PropertyCode ?? "";
            if (!_doors.TryGetValue(key, out var list))
            {
                list = new List<Vector3>();
                try
                {
                    // the bounding box has a collider or a renderer: prefer
                    // the collider, fall back to the property's own bounds
                    var box = new Bounds(pr.transform.position, Vector3.zero);
                    bool have = false;
                    try
                    {
                        var bb = pr.BoundingBox;
                        if (bb != null)
                        {
                            var col = bb.GetComponent<Collider>();
                            if (col != null) { box = col.bounds; have = true; }
                            else { var ren = bb.GetComponent<Renderer>(); if (ren != null) { box = ren.bounds; have = true; } }
                        }
                    }
                    catch { }
                    // Expand grows the box's size by 4 on each axis, 2 on each side, so doors in
                    // the outer walls count.
                    box.Expand(new Vector3(4f, 4f, 4f));
                    foreach (var d in UnityEngine.Object.FindObjectsByType<DoorController>(FindObjectsSortMode.None))
                    {
                        if (d == null) continue;
                        var at = d.transform.position;
                        // With no collider or renderer box, the property's own bounds test decides
                        // which doors belong to it.
                        if (have ? !box.Contains(at) : !pr.DoBoundsContainPoint(at)) continue;
                        list.Add(at);
                    }
                }
                catch { }
                _doors[key] = list;
            }
            foreach (var dpos in list)
            {
                var dv = dpos - p; float y = dv.y; dv.y = 0f;
                if (dv.sqrMagnitude < r * r && Mathf.Abs(y) < 2.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// The search box is centred on the partner's home spot, 14 by 4 by 14 by default or the
        /// property's collider or renderer bounds; up to 24 random points at the spot's height are
        /// tried.
        /// </summary>
        internal static bool Wander(NPC n, Property pr)
        {
            // his place, not whichever property you are standing in
            if (!HomeSpot(out Vector3 center))
                return false;
            Bounds b = new Bounds(center, new Vector3(14f, 4f, 14f));
            try
            {
                var bb = pr.BoundingBox;
                if (bb != null)
                {
                    var col = bb.GetComponent<Collider>();
                    if (col != null) b = col.bounds;
                    else { var ren = bb.GetComponent<Renderer>(); if (ren != null) b = ren.bounds; }
                }
            } catch { }
            for (int i = 0; i < 24; i++)
            {
                var pt = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x), center.y,
                                     UnityEngine.Random.Range(b.min.z, b.max.z));
                // Squared distance 2.5 means points closer than about 1.58 are skipped so the
                // partner actually moves.
                if ((pt - n.transform.position).sqrMagnitude < 2.5f) continue;
                if (!NavMesh.SamplePosition(pt, out var hit, 2f, NavMesh.AllAreas)) continue;
                if (!pr.DoBoundsContainPoint(hit.position)) continue;
                if (NearDoor(hit.position, pr)) continue;
                // A point must be on the NavMesh within 2, inside the property, away from doors
                // and free before it becomes the destination.
                if (!Free(hit.position, n)) continue;
                try { n.Movement.SetDestination(hit.position); return true; }
                catch { continue; }
            }
            return false;
        }

        // ------------------------------------------------------ dinner at home

        internal static void EatDinner(Person p)
        {
            // Only for the partner who lives with the player, on a day they cooked, and once per
            // day.
            if (D.Partner != p.Id || D.Stage != 2 || D.CookDay != Day || D.AteDay == Day) return;
            Fade.Start("Dinner at home with " + p.First + ". " + (p.Style == 1 ? "Tacos and terrible jokes." : p.Style == 2 ? "Steak, done exactly how you like it." : "Pasta, candles, the works."),
                () =>
                {
                    D.AteDay = Day;
                    Skip(45);
                    Add(p.Id, 3, "dinner at home");
                    try { Player.Local.Health.SetHealth(100f); } catch { }
                    // The buff ends 180 game minutes later in absolute minutes, so a meal at 2230
                    // lasts to 0130 the next day.
                    D.BuffUntil = Minute + 180f;
                },
                () => LoveHost.Notify("Date Night", "Home-cooked meal: full health and 15% faster for 3 hours."));
        }

        /// <summary>
        /// Applies once when the buff starts, multiplying the current multiplier by 1.15 (1.0
        /// becomes 1.15), and restores the saved value once Minute passes BuffUntil.
        /// </summary>
        private static void Buff()
        {
            bool on = D.BuffUntil > 0 && Minute < D.BuffUntil;
            try
            {
                if (on && !_sped) { _speedWas = PlayerMovement.StaticMoveSpeedMultiplier; PlayerMovement.StaticMoveSpeedMultiplier = _speedWas * 1.15f; _sped = true; }
                else if (!on && _sped) RestoreSpeed();
            }
            catch { }
        }

        /// <summary>
        /// Does nothing if the buff isn't applied, so it can be called freely from Reset and Buff.
        /// </summary>
        private static void RestoreSpeed()
        {
            if (!_sped) return;
            try { PlayerMovement.StaticMoveSpeedMultiplier = _speedWas; } catch { }
            _sped = false;
        }

        // ------------------------------------------------------ living together

        internal static void MoveOut(Person p, string why)
        {
            // A partner who lives with the player is made visible and gets the schedule back,
            // since HomeTick no longer looks after them.
            if (D.Stage == 2)
            {
                var npc = Native(p.Id);
                if (npc != null)
                {
                    try { npc.SetVisible(true, false); } catch { }
                    try { foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch { }
                }
                _hidden = false;
            }
            D.Stage = D.Stage == 2 ? 1 : D.Stage; // moving out drops back to dating
            D.Home = "";
            // A null reason moves out silently, as BreakUp does.
            if (why != null) LoveHost.Notify("Date Night", p.First + " moved out. " + why);
        }

        internal static void BreakUp(Person p, bool byPlayer)
        {
            // Ignored for anyone who is not the current partner.
            if (D.Partner != p.Id) return;
            // Follow, the date hold and the shared home are undone first, while the partner id is
            // still set, before the state is cleared.
            StopFollow(p);
            Release();
            if (D.Stage == 2) MoveOut(p, null);
            D.Stage = 0; D.Partner = ""; D.DateState = 0; D.DatePlace = ""; D.Home = "";
            // The meter drops to at most 10 when the player ends it and 5 when the partner does;
            // 60 becomes 10 while 3 stays 3.
            D.Meter[p.Id] = Math.Min(MeterOf(p.Id), byPlayer ? 10 : 5);
            if (byPlayer)
            {
                Say(p.Id, "Wow. Okay. Fine. I'll get my stuff.", 4f);
                // Sent 30 seconds later, after the spoken reply.
                Text(p.Id, "Came by for the rest of my things. Have a nice life.", null, 30f);
            }
            else Text(p.Id, "I can't do this anymore. You're never around. We're done. I'm moving my stuff out.");
            LoveHost.Notify("Date Night", byPlayer ? "You broke up with " + p.First + "." : p.First + " broke up with you.");
        }

        // -------------------------------------------------------- map pin

        private static MapPOI _pin;
        /// <summary>
        /// Each colour's heart is built once and reused for later pins.
        /// </summary>
        private static Sprite _pinPink, _pinBlue;
        /// <summary>
        /// Partner id the current pin was made for; empty when there is no pin.
        /// </summary>
        private static string _pinFor = "";
        /// <summary>
        /// Unscaled time at which FocusTick centres the map on the pin; -1 means nothing pending.
        /// </summary>
        private static float _focusAt = -1f;

        /// <summary>
        /// Rebuilds the pin when the partner changes or the pin was removed elsewhere, and removes
        /// it when there is no partner.
        /// </summary>
        private static void PinTick()
        {
            var p = PartnerP;
            string want = (p != null && D.Stage > 0) ? p.Id : "";
            if (want == _pinFor && (_pin == null || !_pin.IsRemoved)) return;
            try { _pin?.Remove(); } catch { }
            _pin = null;
            _pinFor = want;
            if (want == "") return;
            var npc = Native(want);
            // With the NPC not loaded, _pinFor is cleared so the next second tries again.
            if (npc == null) { _pinFor = ""; return; }
            try
            {
                // a heart: pink for her, blue for him
                Sprite s = p.Woman ? (_pinPink ?? (_pinPink = HeartSprite(new Color(1f, 0.42f, 0.7f))))
                                   : (_pinBlue ?? (_pinBlue = HeartSprite(new Color(0.3f, 0.6f, 1f))));
                // The pin follows the NPC's transform, so it moves with them.
                _pin = new MapPOIBuilder("eldelio.datenight:partner")
                    .WithLabel(p.First + " (your " + BF(p) + ")")
                    .WithTarget(npc.transform)
                    .WithIcon(s)
                    .Build();
            }
            catch (Exception e) { LoveHost.Warn("Date Night map pin: " + e.Message); }
        }

        private static void FocusTick()
        {
            if (_focusAt < 0f || Time.unscaledTime < _focusAt) return;
            _focusAt = -1f;
            // Centres the map app on the pin's UI position.
            try { var rt = _pin?.UI; if (rt != null) PlayerSingleton<MapApp>.Instance.FocusPosition(rt.anchoredPosition); }
            catch { }
        }

        /// <summary>
        /// Needs a live pin; closes the dating app, opens the map, and lets FocusTick centre it a
        /// quarter second later.
        /// </summary>
        internal static string ShowOnMap()
        {
            var p = PartnerP;
            if (p == null || D.Stage == 0 || _pin == null || _pin.IsRemoved) return "You're not seeing anyone yet.";
            try
            {
                try { LoveApp.Instance?.CloseApp(); } catch { }
                PlayerSingleton<MapApp>.Instance.SetOpen(true);
                _focusAt = Time.unscaledTime + 0.25f; // focus once the map has laid out
                return p.First + " is the " + (p.Woman ? "pink" : "blue") + " heart on your map.";
            }
            catch (Exception e) { return "Couldn't open the map (" + e.Message + ")."; }
        }

        /// <summary>
        /// Draws a 64 by 64 heart from an implicit curve: u and v are pixel offsets from (31.5, 28)
        /// divided by 26, and a = u² + (v − 0.75·√|u|)² − 1.
        /// </summary>
        private static Sprite HeartSprite(Color c)
        {
            const int S = 64;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (x - (S - 1) / 2f) / 26f;
                    float v = (y - 28f) / 26f;
                    float a = u * u + Mathf.Pow(v - Mathf.Sqrt(Mathf.Abs(u)) * 0.75f, 2f) - 1f;
                    // a below −0.18 is the fill colour, between −0.18 and 0 a white rim, and
                    // outside transparent; pixel (32, 28) gives a ≈ −0.99, so it is filled.
                    Color col = a < -0.18f ? c : a < 0f ? Color.white : Color.clear;
                    px[y * S + x] = col;
                }
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            tex.Apply();
            // Marks the texture so unloading unused assets doesn't free it while the pin still
            // uses it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        }

        // ------------------------------------------------------------ daily

        private static void Daily()
        {
            if (D.DecayDay == Day) return;      // already ran today
            bool first = D.DecayDay < 0;
            D.DecayDay = Day;
            if (first) return;                  // remember the day, charge nothing
            var partner = PartnerP;
            // Keys are copied first because Add writes to Meter inside the loop; each met person
            // is checked once per new day.
            foreach (var id in D.Meter.Keys.ToList())
            {
                // A person never given a gain has t 0, so days equals the full day number.
                D.Talked.TryGetValue(id, out int t);
                int days = Day - t;
                bool isPartner = partner != null && partner.Id == id && D.Stage > 0;
                // The partner loses 4 per day after 2 quiet days and others 1 per day after 4;
                // living together adds 2 days of grace, so last attention on day 10 costs nothing
                // until day 14.
                if (isPartner && D.Stage == 2) days = Math.Max(0, days - 2); // She's there all day.
                if (days >= (isPartner ? 2 : 4)) Add(id, isPartner ? -4 : -1, "no attention for " + days + " days");
            }
            if (partner != null && D.Stage > 0)
            {
                // Days since the later of the last date and the start of dating; 6 sends one
                // reminder and 7, 14, 21 and so on cost 10 each.
                int quiet = Day - Math.Max(D.LastDate, D.Since);
                if (quiet == 6 && D.NudgeDay != Day)
                {
                    D.NudgeDay = Day;
                    Text(partner.Id, "Hey. We haven't had a date night all week. Just saying.", null, 1f);
                }
                if (quiet >= 7 && quiet % 7 == 0) Add(partner.Id, -10, "missed the weekly date night");
                // Checked after this day's penalties, so a meter pushed under 15 ends the
                // relationship the same day.
                if (MeterOf(partner.Id) < 15) BreakUp(partner, false);
            }
        }

        // -------------------------------------------------------------- raids

        internal static void OnRaid(Property prop)
        {
            try
            {
                var p = PartnerP;
                // Only for a partner living with the player who isn't following, only for the
                // shared home, and once per day.
                if (p == null || D.Stage != 2 || D.Follow || prop == null || prop.PropertyCode != D.Home || D.RaidDay == Day) return;
                if (MeterOf(p.Id) < 30) return;
                D.RaidDay = Day;
                var local = Player.Local;
                // With the player within 60 units the partner just warns aloud; otherwise they
                // text, a call notice is shown and they hide.
                if (local != null && (local.transform.position - prop.transform.position).sqrMagnitude < 60f * 60f)
                {
                    Say(p.Id, "Someone's at the door! Watch out!", 5f);
                    return;
                }
                Text(p.Id, "Babe, there are guys trying to break in at " + prop.PropertyName + "! I'm hiding upstairs. GET HERE.", null, 0.5f);
                LoveHost.Notify("Incoming call: " + p.First, "\"Someone's breaking into " + prop.PropertyName + "! Get back here!\"");
                try { var npc = Native(p.Id); if (npc != null) { npc.SetVisible(false, false); _hidden = true; } } catch { }
            }
            catch { }
        }

        // ------------------------------------------------------------- hospital

        internal static void OnBillOpen(float total)
        {
            try
            {
                var p = PartnerP;
                // At most once every 3 days, for any partner with a meter of 40 or more.
                if (p == null || D.Stage == 0 || Day - D.BillDay < 3 || MeterOf(p.Id) < 40) return;
                D.BillDay = Day;
                // The partner pays half, rounded; a 250 bill gives 125 back in cash.
                int share = UnityEngine.Mathf.RoundToInt(total * 0.5f);
                if (share > 0) Money.ChangeCashBalance(share, true, false);
                var npc = Native(p.Id);
                var local = Player.Local;
                if (npc != null && local != null)
                {
                    var spot = local.transform.position + local.transform.forward * 1.5f;
                    // FreeSpot leaves spot unchanged on failure, so the fallback snaps the point
                    // 1.5 ahead of the player to the NavMesh within 4.
                    if (!FreeSpot(spot, 4f, npc, out spot) && NavMesh.SamplePosition(spot, out var hit, 4f, NavMesh.AllAreas)) spot = hit.position;
                    try { npc.SetVisible(true, false); npc.Movement.Warp(spot); } catch { }
                    _hidden = false;
                }
                Say(p.Id, "Oh my god, are you okay? I came as fast as I could.", 6f);
                Text(p.Id, "I picked you up from Hyland Medical and paid half the bill ($" + share + "). Please be more careful.", null, 8f);
                LoveHost.Notify("Date Night", p.First + " picked you up from the hospital and covered $" + share + " of the bill.");
            }
            catch { }
        }

        /// <summary>
        /// Once a week at most, for a partner with a meter of 60 or more, and only when the host
        /// reports that bail can be paid.
        /// </summary>
        private static void Perks()
        {
            var p = PartnerP;
            if (p == null || D.Stage == 0 || Day - D.BailDay < 7 || MeterOf(p.Id) < 60) return;
            try
            {
                if (!LoveHost.BailReady()) return;
                D.BailDay = Day;
                int bail = LoveHost.BailCost();
                // N0 writes the amount with group separators, such as 1,500.
                LoveHost.BailOut(p.First + " posted your $" + bail.ToString("N0") + " bail.");
                Text(p.Id, "I paid your bail. You owe me a really, really nice dinner.", null, 10f);
            }
            catch { }
        }

        // ------------------------------------------------------------- keys

        private static string _hint;

        /// <summary>
        /// Shows a key prompt only while a date waits, the player is within 3 of the held partner,
        /// the cursor is hidden and no fade runs; E starts the date on that frame.
        /// </summary>
        private static void HintUpdate()
        {
            _hint = null;
            var p = PartnerP;
            if (p == null || D.Stage == 0) return;
            var pl = Player.Local;
            if (pl == null || Cursor.visible) return;
            if (Fade.On) return;
            if (D.DateState == 2 && _held != null)
            {
                var place = Place(D.DatePlace);
                float near = 3f;
                if ((pl.transform.position - _held.transform.position).sqrMagnitude < near * near)
                {
                    _hint = "[E] " + (place != null ? place.Prompt : "Start the date") + " with " + p.First + (place != null && place.Cost > 0 ? " ($" + place.Cost + ")" : "");
                    if (LoveHost.KeyDown(KeyCode.E)) StartDate();
                }
            }
        }

        // ------------------------------------------------------------ the date, on screen

        // Fade to black, show a line of text, fade back.
        internal static class Fade
        {
            /// <summary>
            /// -1 marks no fade; On tests for a positive start time.
            /// </summary>
            private static float _start = -1f;
            private static string _text;
            private static Action _dark, _after;
            private static bool _swapped;
            public static bool On => _start > 0f;
            /// <summary>
            /// Starting a new fade replaces any fade in progress along with its callbacks.
            /// </summary>
            public static void Start(string text, Action atDark, Action after)
            {
                _start = Time.unscaledTime; _text = text; _dark = atDark; _after = after; _swapped = false;
            }
            /// <summary>
            /// atDark runs once at 1 second, when the screen is fully black, and after runs at 5.2
            /// seconds as the fade ends.
            /// </summary>
            public static void Update()
            {
                if (!On) return;
                float t = Time.unscaledTime - _start;
                if (!_swapped && t >= 1f) { _swapped = true; try { _dark?.Invoke(); } catch (Exception e) { LoveHost.Warn("Date Night: " + e.Message); } }
                if (t >= 5.2f) { _start = -1f; try { _after?.Invoke(); } catch { } }
            }
            public static void Draw()
            {
                if (!On) return;
                float t = Time.unscaledTime - _start;
                // Black rises over the first second, holds until 4.2 and falls to 0 by 5.2; t 4.7
                // gives 0.5.
                float alpha = t < 1f ? t : (t > 4.2f ? Mathf.Clamp01(5.2f - t) : 1f);
                var full = new Rect(0, 0, Screen.width, Screen.height);
                LoveHost.Fill(full, new Color(0f, 0f, 0f, alpha));
                if (t > 1.2f && t < 4.6f)
                {
                    // Text fades in over half a second from 1.2 and out over the last half second
                    // before 4.6; t 1.45 gives 0.5.
                    float a = Mathf.Clamp01(Mathf.Min(t - 1.2f, 4.6f - t) * 2f);
                    LoveHost.Text(new Rect(Screen.width * 0.15f, Screen.height * 0.45f, Screen.width * 0.7f, 80f),
                        _text, 22, new Color(0.95f, 0.95f, 0.95f, a), TextAnchor.MiddleCenter, false);
                }
            }
        }

        /// <summary>
        /// Draws the fade over the screen first, then the hint in a 340 by 32 bar centred at 72% of
        /// the screen height.
        /// </summary>
        internal static void Draw()
        {
            if (LoveHost.Off) return;
            Fade.Draw();
            if (string.IsNullOrEmpty(_hint)) return;
            var r = new Rect(Screen.width / 2f - 170f, Screen.height * 0.72f, 340f, 32f);
            LoveHost.Fill(r, new Color(0.04f, 0.05f, 0.04f, 0.72f));
            LoveHost.Text(r, _hint, 16, new Color(0.9f, 1f, 0.9f), TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// A single row; TextFlirt picks one of its three openers at random.
        /// </summary>
        private static readonly string[][] Openers =
        {
            new[] { "Hey you. What are you up to?", "Thinking about anything good today?", "I'm bored. Entertain me." },
        };
        
        // -------------------------------------------------------- text reactions

        // Met but not asked out: a little flirting by text. The replies are
        // the player's own words.
        internal static string TextFlirt(Person p)
        {
            // Shares the one-action-per-day rule with in-person flirting and gifts.
            if (!Met(p.Id)) return "Say hi to " + p.First + " in person first to get " + (p.Woman ? "her" : "his") + " number.";
            if (DidToday(p.Id)) return "You already did something with " + p.First + " today. Try again tomorrow.";
            D.Texted[p.Id] = Day;
            D.Acted[p.Id] = Day;
            string opener = Openers[0][UnityEngine.Random.Range(0, 3)];
            var sweet = new[] { "Honestly? Just thinking about you.", "Better now that you texted.", "Wishing I was with you." };
            var funny = new[] { "Teaching my plants to talk. Slow progress.", "Losing an argument with a vending machine.", "Running from my responsibilities. You?" };
            var dare = new[] { "Planning where I'm taking you this weekend.", "Waiting for you to admit you like me.", "Come find out." };
            // One reply per style in the order sweet, funny, confident, so each reply's index
            // matches Person.Style.
            var replies = new[] { Resp(p, sweet[UnityEngine.Random.Range(0, 3)], 0), Resp(p, funny[UnityEngine.Random.Range(0, 3)], 1), Resp(p, dare[UnityEngine.Random.Range(0, 3)], 2) };
            Text(p.Id, opener, replies, 1.5f);
            return p.First + " texted you back. Open Messages to reply.";
        }

        /// <summary>
        /// Matching the person's style gains 7, a neighbouring style 2, and the opposite end (0
        /// against 2) loses 2; a sweet person answered with a confident line loses 2.
        /// </summary>
        private static Reply Resp(Person p, string text, int style)
        {
            return new Reply
            {
                Text = text,
                Picked = () =>
                {
                    bool match = style == p.Style;
                    int gain = match ? 7 : Math.Abs(style - p.Style) == 1 ? 2 : -2;
                    Add(p.Id, gain, "text flirt");
                    // The answer texts follow the gain: delighted for a match, mild for a small
                    // gain, puzzled for a loss.
                    var reps = match ? new[] { "Okay, you're dangerous.", "Stop, I'm literally smiling at my phone.", "That's exactly the right answer." }
                        : gain > 0 ? new[] { "Haha okay.", "Cute.", "You're funny." }
                        : new[] { "...okay?", "Not sure what to say to that.", "Weird flex but okay." };
                    Text(p.Id, reps[UnityEngine.Random.Range(0, 3)], null, 2f);
                },
            };
        }

        /// <summary>
        /// Checks, in order: met, not dating someone else, nothing done today, enough cash; then
        /// pays and adds the gift's gain.
        /// </summary>
        internal static string Gift(Person p, int which)
        {
            if (!Met(p.Id)) return "You haven't met " + p.First + " yet.";
            if (D.Stage > 0 && D.Partner != p.Id) return "You're seeing someone else.";
            if (DidToday(p.Id)) return "You already did something with " + p.First + " today. Try again tomorrow.";
            var g = Gifts[which];
            float cash = 0f;
            try { cash = Money.GetCashBalance(); } catch { }
            if (cash < g.Cost) return "You need $" + g.Cost + " cash.";
            try { Money.ChangeCashBalance(-g.Cost, true, true); } catch { }
            D.Gifted[p.Id] = Day;
            D.Acted[p.Id] = Day;
            Add(p.Id, g.Gain, "gift: " + g.Name);
            // The thank-you text arrives 20 seconds later, chosen by gift index.
            Text(p.Id, which == 0 ? "Flowers?! You didn't have to. They're beautiful." : which == 1 ? "Chocolate. You know the way to my heart." : "Oh my god. A necklace?! I'm wearing it right now.", null, 20f);
            return g.Name + " are on the way to " + p.First + ".";
        }

        // ------------------------------------------------------- deep dev tools

        internal static string DevState()
        {
            // One line of debug state: preference, partner, stage, dates, home, date plan, every
            // meter and hook status.
            var p = PartnerP;
            return $"pref {Pref?.Value} partner {p?.First ?? "-"} stage {D.Stage} dates {D.Dates} "
                 + $"home {D.Home} date {D.DatePlace}/{D.DateDay}/{D.DateState} "
                 + $"meters {string.Join(",", D.Meter.Select(kv => kv.Key + "=" + kv.Value))} "
                 + $"held {_held != null} hooked {_hooked} choices {_choices.Count}";
        }

        /// <summary>
        /// The meter must be an integer string and is clamped to 0..100; MetOn is set 3 days back
        /// so the ask-out day is today.
        /// </summary>
        internal static string DevSet(string id, string meter)
        {
            D.Meter[id] = UnityEngine.Mathf.Clamp(int.Parse(meter), 0, 100);
            D.Talked[id] = Day; D.MetOn[id] = Day - DaysBeforeAskOut;
            return DevState();
        }

        /// <summary>
        /// Runs the real ask-out path, so the normal rules still apply.
        /// </summary>
        internal static string DevAskOut(string id, string a)
        {
            var p = Find(id);
            return p != null ? AskOut(p) : "no";
        }

        /// <summary>
        /// Clears any plan, plans at the given place, forces it to today and tries to place the
        /// partner now, whatever the clock.
        /// </summary>
        internal static string DevDate(string place, string a)
        {
            var p = PartnerP;
            if (p == null) return "no partner";
            D.DateState = 0;
            PlanDate(p, place);
            D.DateDay = Day; // skip the wait
            GoToDate(p);
            return DevState();
        }

        internal static string DevStart()
        {
            StartDate();
            return DevState();
        }

        /// <summary>
        /// Reports whether any of the partner's schedule managers is enabled, plus time, stage,
        /// home and visibility.
        /// </summary>
        internal static string DevSched()
        {
            var p = PartnerP;
            if (p == null) return "no partner";
            var npc = Native(p.Id);
            if (npc == null) return "no npc";
            bool any = false;
            try { foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) any |= sm.ScheduleEnabled; } catch { }
            var home = HomeProp();
            return p.First + " t=" + Hhmm + " stage=" + D.Stage + " schedule=" + any
                 + " atHome=" + (home != null && home.DoBoundsContainPoint(npc.transform.position))
                 + " pos=" + npc.transform.position.ToString("F0")
                 + " visible=" + !_hidden;
        }

        /// <summary>
        /// Raises dates, backdates Since and lifts the meter to the minimums, then asks; stage 1
        /// and a home with a bed are still needed.
        /// </summary>
        internal static string DevMoveIn()
        {
            var p = PartnerP;
            if (p == null) return "no partner";
            D.Dates = Math.Max(D.Dates, DatesBeforeMoveIn);
            D.Since = Math.Min(D.Since, Day - DaysBeforeMoveIn);
            D.Meter[p.Id] = Math.Max(MeterOf(p.Id), 75);
            return AskMoveIn(p);
        }

        internal static string DevText(string id, string a)
        {
            var p = Find(id);
            return p != null ? TextFlirt(p) : "no";
        }

        internal static string DevHome()
        {
            string msg = CycleHome();
            return msg + " | options " + string.Join(",", HomeOptions().Select(x => x.PropertyName))
                + " | home " + D.Home + " pick " + D.HomePick;
        }

        /// <summary>
        /// Runs the raid reaction for the current home; its usual conditions still apply.
        /// </summary>
        internal static string DevRaid()
        {
            OnRaid(HomeProp());
            return "raid call";
        }

        /// <summary>
        /// With a 250 bill a qualifying partner pays back 125.
        /// </summary>
        internal static string DevBill()
        {
            // reset the cooldown so the test can run again
            D.BillDay = -100;
            OnBillOpen(250f);
            return "bill";
        }

        internal static string DevBreak()
        {
            var p = PartnerP;
            if (p != null) BreakUp(p, true);
            return DevState();
        }

        internal static string DevPhone()
        {
            try
            {
                Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.Open();
                LoveApp.Instance?.OpenApp();
                return "phone open";
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Opens the messages app straight into this person's conversation.
        /// </summary>
        internal static string DevMessages(string id, string a)
        {
            try
            {
                Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.Open();
                PlayerSingleton<MessagesApp>.Instance.SetOpen(true);
                var conv = Native(id)?.MSGConversation;
                if (conv != null)
                {
                    conv.EnsureUIExists();
                    conv.SetIsKnown(true);
                    conv.SetEntryVisibility(true);
                    conv.EntryClicked();
                }
                return "messages " + id;
            }
            catch (Exception e) { return e.Message; }
        }

        internal static string DevPhoneClose()
        {
            try
            {
                LoveApp.Instance?.CloseApp();
                Singleton<Il2CppScheduleOne.UI.GameplayMenu>.Instance.Close();
                return "phone closed";
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Refreshes choices first so the talk menu matches current state; a missing NPC returns
        /// the error message.
        /// </summary>
        internal static string DevTalk(string id, string a)
        {
            try
            {
                var npc = Native(id);
                RefreshChoices();
                npc.GetComponentInChildren<DialogueController>(true).Interacted();
                return "talking to " + id;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Holds the NPC 1.6 ahead of the player, facing them; the schedule stays off and, if the
        /// spot was off the NavMesh, the agent too, until DevFree.
        /// </summary>
        internal static string DevPut(string id, string a)
        {
            try
            {
                var npc = Native(id);
                var pl = Player.Local;
                Vector3 spot = pl.transform.position + pl.transform.forward * 1.6f;
                Hold(npc, spot, Quaternion.LookRotation(-pl.transform.forward));
                _held = null; // stand down the guard
                return "put " + id + " at " + spot.ToString("F1");
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Undoes Hold by hand: turns the agent on and re-enables every schedule manager.
        /// </summary>
        internal static string DevFree(string id, string a)
        {
            try
            {
                var npc = Native(id);
                var agent = npc.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>();
                if (agent != null) agent.enabled = true;
                foreach (var sm in npc.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule();
                return "freed " + id;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Shows the first place's fade text with no callbacks, so nothing changes in the game.
        /// </summary>
        internal static string DevFade()
        {
            Fade.Start(string.Format(LoveHost.Places[0].Fade, PartnerP?.First ?? "your date"), null, null);
            return "fade";
        }

        internal static string DevPick(string id, string idx)
        {
            try
            {
                Native(id).DialogueHandler.ChoiceSelected(int.Parse(idx));
                return "picked " + idx + " | " + DevState();
            }
            catch (Exception e) { return e.Message; }
        }

        internal static string DevEnd(string id, string a)
        {
            try { Native(id).DialogueHandler.EndDialogue(); return "ended"; }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Uses the same capsule as Free, 0.4 to 1.75 with radius 0.28, but lists every overlapping
        /// collider except the NPC's own, NPCs and players included.
        /// </summary>
        internal static string DevClear()
        {
            var n = _held ?? Native(D.Partner);
            if (n == null) return "none";
            var p = n.transform.position;
            var sb = new System.Text.StringBuilder("at " + p.ToString("F2") + " free " + Free(p, n) + " hits:");
            try
            {
                foreach (var c in Physics.OverlapCapsule(p + Vector3.up * 0.4f, p + Vector3.up * 1.75f, 0.28f, ~0, QueryTriggerInteraction.Ignore))
                    if (c != null && !c.transform.IsChildOf(n.transform)) sb.Append(" " + c.name);
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// "1" turns following on; any other value turns it off.
        /// </summary>
        internal static string DevFollow(string on)
        {
            var p = PartnerP;
            if (p == null) return "no partner";
            SetFollow(p, on == "1");
            return "follow " + D.Follow + " | " + DevState();
        }

        internal static string DevWake()
        {
            WakeBeside();
            var npc = Native(D.Partner); var pl = Player.Local;
            if (npc == null || pl == null) return "none";
            return "dist " + Vector3.Distance(npc.transform.position, pl.transform.position).ToString("F2") + " free " + Free(npc.transform.position, npc);
        }

        internal static string DevDist()
        {
            var npc = Native(D.Partner); var pl = Player.Local;
            if (npc == null || pl == null) return "none";
            return "dist " + Vector3.Distance(npc.transform.position, pl.transform.position).ToString("F2")
                 + " moving " + npc.Movement.IsMoving
                 + " follow " + D.Follow + " stage " + D.Stage + " hidden " + _hidden;
        }

        internal static string DevWander()
        {
            var npc = Native(D.Partner);
            var home = HomeProp();
            if (npc == null || home == null) return "none";
            bool ok = Wander(npc, home);
            string box = "?";
            try
            {
                var bb = home.BoundingBox;
                var b = bb != null ? bb.GetComponent<Collider>() : null;
                box = b != null ? b.bounds.size.ToString("F1") : "no collider";
            }
            catch { }
            return "wander " + ok + " bounds " + box + " moving " + npc.Movement.IsMoving;
        }

        internal static string DevMap() { return ShowOnMap() + ", pin for " + _pinFor; }
    }
}
