/*
 * Runs a romance layer over six fixed townsfolk. Each one has a 0–100 affection meter in the saved
 * LoveData; a daily flirt, text or gift raises it and neglect wears it down. Tick is the only
 * driver: every frame it runs the fade, the date prompt, queued phone texts and following, and
 * once a second it hooks and refreshes talk choices, then runs decay, the map pin, the date
 * schedule, the home routine, the meal buff and perks. Partner state lives in D: Stage is 0 none,
 * 1 dating, 2 living together; DateState is 0 none, 1 planned, 2 waiting. Shared statics such as
 * _held, _hidden and _wanderAt pass control between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using MelonLoader;
using S1API.GameTime;
using S1API.Map;
using S1API.Money;
using S1API.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Dialogue;

namespace Schedule2.Game
{
    internal static class Love   // Everything lives in here.
    {
        // ---------------------------------------------------------- The six of them

        internal sealed class Person
        {
            public string Id;            // NPC id in the save
            public string Name;          // "Jennifer Rivera"
            public string First;         // "Jennifer"
            public bool Woman;
            public int Style;            // 0 romantic, 1 charming, 2 flirty. What they fall for.
            public string Like;
        }
        /// <summary>
        /// Fixed roster that Find, Eligible and Hook all walk. Native and the phone conversation
        /// are looked up by Id, so each Id has to match the NPC id the game uses.
        /// </summary>
        internal static readonly Person[] People = new[]
        {
            new Person { Id = "jennifer_rivera", Name = "Jennifer Rivera", First = "Jennifer", Woman = true,  Style = 0, Like = "sweet talk" },
            new Person { Id = "lily_turner",    Name = "Lily Turner",    First = "Lily",     Woman = true,  Style = 1, Like = "making her laugh" },
            new Person { Id = "chloe_bowers",   Name = "Chloe Bowers",   First = "Chloe",    Woman = true,  Style = 2, Like = "confidence" },
            new Person { Id = "chris_sullivan", Name = "Chris Sullivan", First = "Chris",    Woman = false, Style = 1, Like = "making him laugh" },
            new Person { Id = "javier_perez",   Name = "Javier Pérez",   First = "Javier",   Woman = false, Style = 0, Like = "sweet talk" },
            new Person { Id = "kyle_cooley",    Name = "Kyle Cooley",    First = "Kyle",     Woman = false, Style = 2, Like = "confidence" },
        };

        // One thing per day: a flirt, a text or a gift.
        internal static bool DidToday(string id) { return D.Acted.TryGetValue(id, out var d) && d == Day; }

        /// <summary>
        /// Days since the first in-person flirt stamped MetOn; someone never met counts as 0.
        /// </summary>
        internal static int KnownFor(string id) { return D.MetOn.TryGetValue(id, out var d) ? Day - d : 0; }

        /// <summary>
        /// Waiting days after the meeting day; AskOutDay adds this to MetOn.
        /// </summary>
        internal const int DaysBeforeAskOut = 3;

        /// <summary>
        /// All five must hold: she is the partner, still at Stage 1 rather than living together,
        /// her meter is at least 75, at least DatesBeforeMoveIn dates are done, and MoveInDay has
        /// come. RefreshChoices and AskMoveIn both rely on this one check.
        /// </summary>
        internal static bool CanMoveIn(string id)
        {
            if (D.Partner != id || D.Stage != 1 || MeterOf(id) < 75) return false;
            return D.Dates >= DatesBeforeMoveIn && Day >= MoveInDay;
        }

        /// <summary>
        /// Set up outside this class; while it is null, Eligible treats the pick as Either.
        /// </summary>
        internal static MelonPreferences_Entry<DatingPick> Pref;

        /// <summary>
        /// Filters the roster by the dating preference. Either keeps all six, Women keeps the three
        /// with Woman set, and any other pick keeps only the men.
        /// </summary>
        internal static IEnumerable<Person> Eligible()
        {
            var pick = Pref != null ? (DatingPick)Pref.Value : DatingPick.Either;
            return People.Where(p => pick == DatingPick.Either || (pick == DatingPick.Women ? p.Woman : !p.Woman));
        }

        internal static Person Find(string id) { return People.FirstOrDefault(x => x.Id == id); }

        /// <summary>
        /// The partner's Person, or null when D.Partner is empty or holds an id that is not in the
        /// roster. Most steps start from this and stop on null.
        /// </summary>
        internal static Person PartnerP { get { return !string.IsNullOrEmpty(D.Partner) ? Find(D.Partner) : null; } }

        // The saved state, from the host.
        internal static LoveData D { get { return LoveHost.Data(); } }

        /// <summary>
        /// Compared with D.Dates, which only StartDate increments.
        /// </summary>
        internal const int DatesBeforeMoveIn = 3;

        // Never below zero.
        internal static int Day { get { return Math.Max(0, LoveHost.Day()); } }

        // Forget the hooks, the pin and the speed buff.
        internal static void Reset()
        {
            // Clearing _hooked makes the next tick run Hook again. Entries whose controller is
            // gone, or throws when asked, are dropped so Hook can rebuild them. Live entries stay,
            // and Hook skips their ids, so nothing is added twice.
            _hooked = false; _choices.RemoveAll(c => { try { return c.Dc == null || c.Dc.gameObject == null; } catch { return true; } });
            try { _pin?.Remove(); } catch {}
            _pin = null; _pinFor = "";
            RestoreSpeed();
        }

        // ------------------------------------------------------------------ Data

        internal static int Hhmm { get { try { return TimeManager.CurrentTime; } catch { return 1200; } } }
        private static string _heldAt = "";         // which date place she was held at, so she knows where to step off to afterwards.

        /// <summary>
        /// Built from Hhmm split into hours and minutes. For example, Day 3 at 1830 gives 3*1440 +
        /// 18*60 + 30 = 5430. Buff compares this value with D.BuffUntil.
        /// </summary>
        internal static float Minute   // game minutes since day zero
        { get { int h = Hhmm; return (float)Day * 1440f + (h / 100) * 60 + (h % 100); } }

        /// <summary>
        /// -1 marks someone never met; Add treats that as 0, and the meter checks in RefreshChoices
        /// then fail.
        /// </summary>
        internal static int MeterOf(string id) { return D.Meter.TryGetValue(id, out var v) ? v : -1; }
        /// <summary>
        /// Any meter entry counts as met, so the first Add for an id also marks that person met.
        /// </summary>
        internal static bool Met(string id) { return D.Meter.ContainsKey(id); }

        /// <summary>
        /// Returns an empty string for null, so the result can go straight into a notification or
        /// label.
        /// </summary>
        internal static string BF(Person p) { return p == null ? "" : (p.Woman ? "girlfriend" : "boyfriend"); }
        internal static string Him(Person p) { return p.Woman ? "her" : "him"; }
        internal static string He(Person p) { return p.Woman ? "she" : "he"; }

        // ------------------------------------------------------------------ NPC plumbing

        internal static NPC Native(string id) { try { return NPCManager.GetNPC(id); } catch { return null; } }
        /// <summary>
        /// Linear search of the API's NPC list by ID; an exception while enumerating gives null.
        /// </summary>
        internal static S1API.Entities.NPC Api(string id)
        {
            try { foreach (var n in S1API.Entities.NPC.All) if (n != null && n.ID == id) return n; } catch {}
            return null;
        }

        /// <summary>
        /// Shifts the meter and clamps it to 0..100: 97 + 7 gives 100 and 3 - 15 gives 0. An unmet
        /// id starts from 0 and becomes met. Only gains refresh D.Talked, the day Daily counts
        /// neglect from, so penalties never reset that clock. A non-null why also logs the change.
        /// </summary>
        internal static void Add(string id, int amount, string why = null)
        {
            var cur = MeterOf(id); if (cur < 0) cur = 0;
            int v = Mathf.Clamp(cur + amount, 0, 100);
            D.Meter[id] = v;
            if (amount > 0) D.Talked[id] = Day;
            if (why != null) LoveHost.Log($"Date Night: {Find(id)?.First} {(amount >= 0 ? "+" : "")}{amount} ({why}), now {v}.");
        }

        // ------------------------------------------------------------------ The phone texting her

        internal const int DaysBeforeMoveIn = 7;
        /// <summary>
        /// Three days after the meeting day. For someone never met it is always three days past
        /// today, so the ask-out never opens before a meeting.
        /// </summary>
        internal static int AskOutDay(string id) { return (D.MetOn.TryGetValue(id, out var d) ? d : Day) + DaysBeforeAskOut; }
        /// <summary>
        /// D.Since is the day AskOut said yes; moving in needs seven days on top of it.
        /// </summary>
        internal static int MoveInDay { get { return D.Since + DaysBeforeMoveIn; } }

        /// <summary>
        /// One tappable answer under a text; Picked runs when the player taps it.
        /// </summary>
        internal sealed class Reply { public string Text; public Action Picked; }
        /// <summary>
        /// At is a Time.unscaledTime deadline, so a paused or slowed game clock does not hold texts
        /// back.
        /// </summary>
        private sealed class Outgoing { public float At; public string Id; public string Msg; public Reply[] Replies; }
        private static readonly List<Outgoing> _outbox = new List<Outgoing>();

        /// <summary>
        /// Only queues the text; SendDue delivers it once the delay has passed. A negative delay
        /// counts as zero.
        /// </summary>
        internal static void Text(string id, string msg, Reply[] replies = null, float delay = 1f)
        { _outbox.Add(new Outgoing { At = Time.unscaledTime + Mathf.Max(0f, delay), Id = id, Msg = msg, Replies = replies }); }

        /// <summary>
        /// Delivers every queued text whose time has come, and adds the answer buttons when it has
        /// replies.
        /// </summary>
        private static void SendDue()
        {
            // Walks the queue backwards so that RemoveAt never skips the next item.
            for (int i = _outbox.Count - 1; i >= 0; i--)
            {
                // A due message is removed before it is sent, so a send that throws is logged and
                // dropped, not retried.
                var o = _outbox[i]; if (Time.unscaledTime < o.At) continue; _outbox.RemoveAt(i);
                try
                {
                    var conv = Native(o.Id)?.MSGConversation;
                    if (conv == null) { LoveHost.Warn("Date Night: no phone conversation for " + o.Id + "."); continue; }
                    // The conversation is created, marked known and listed first, so a first-ever
                    // text from this person still shows in the phone.
                    try { conv.EnsureUIExists(); if (!conv.IsSenderKnown) conv.SetIsKnown(true); if (!conv.EntryVisible) conv.SetEntryVisibility(true); } catch {}
                    // Sent from the other side, with a random message id from 1 to int.MaxValue -
                    // 1.
                    conv.SendMessage(new Message(o.Msg, Message.ESenderType.Other, true, UnityEngine.Random.Range(1, int.MaxValue)), true, true);
                    if (o.Replies != null && o.Replies.Length > 0)
                    {
                        // Old answers are cleared so only this text's replies are offered.
                        try { conv.ClearResponses(false); } catch {}
                        var resp = new Il2CppSystem.Collections.Generic.List<Response>();
                        for (int r = 0; r < o.Replies.Length; r++)
                        {
                            // slot and rep are copied on each pass so each callback keeps its own
                            // reply, not the loop's last one.
                            int slot = r; var rep = o.Replies[r];
                            Action cb = delegate { try { rep.Picked?.Invoke(); } catch (Exception e) { LoveHost.Warn("Date Night reply: " + e.Message); } };
                            // Keys run love_0, love_1 and so on, by position. The managed callback
                            // is wrapped into an Il2Cpp Action, and exceptions from Picked are
                            // logged inside it.
                            resp.Add(new Response(rep.Text, "love_" + slot, DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(cb), false));
                        }
                        conv.ShowResponses(resp, 0.6f, true);
                    }
                }
                catch (Exception e) { LoveHost.Warn("Date Night text: " + e.Message); }
            }
        }

        /// <summary>
        /// Shows a speech line over the NPC for secs seconds; nothing happens if the NPC is not
        /// found.
        /// </summary>
        internal static void Say(string id, string line, float secs = 4f)
        { try { Native(id)?.DialogueHandler.ShowWorldspaceDialogue(line, secs); } catch {} }

        // ================================================================== Talk options
        private sealed class Choices
        {
            /// <summary>
            /// NPC id this set belongs to; Hook checks it to avoid adding a second set.
            /// </summary>
            public string Id;
            /// <summary>
            /// Controller the choices were added to; Reset drops entries whose controller has been
            /// destroyed.
            /// </summary>
            public DialogueController Dc;
            /// <summary>
            /// Needle and Diner are the buttons for the first two entries of LoveHost.Places. Each
            /// stays null when its place is missing, which is why RefreshChoices guards them.
            /// </summary>
            public DialogueController.DialogueChoice Flirt, AskOut, Needle, Diner, MoveIn, Eat, Come, Stay, Break;
        }
        private static readonly List<Choices> _choices = new List<Choices>();

        /// <summary>
        /// Next time the once-a-second part of Tick may run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Next time RefreshChoices may run, every two seconds.
        /// </summary>
        private static float _dlgAt;
        /// <summary>
        /// True once every roster NPC has its choices; Hook clears it again if any NPC was missing.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Dialogue waiting to be closed after a pick. Choice's listener sets it and CloseTalk
        /// consumes it.
        /// </summary>
        private static DialogueController _closeTalk;
        private static float _closeAt;
        /// <summary>
        /// Guards the one-time subscription to the sleep-end event.
        /// </summary>
        private static bool _sleepHooked;
        /// <summary>
        /// Set by the sleep-end handler and consumed on the next frame, so WakeBeside runs from
        /// Tick and not inside the event.
        /// </summary>
        private static bool _woke;
        /// <summary>
        /// Next time FollowTick may run.
        /// </summary>
        private static float _followNext;

        // Every frame for the fade, texts and following; the rest once a second.
        internal static void Tick()
        {
            // While LoveHost.Off or LoveHost.Guest() is true, none of this runs, so no state
            // changes and no texts are sent from here.
            if (LoveHost.Off || LoveHost.Guest()) return;
            Fade.Update();
            HintUpdate();
            SendDue();
            CloseTalk();
            FocusTick();
            // Subscribed once only. If the subscription throws, the flag stays set and it is not
            // tried again.
            if (!_sleepHooked)
            {
                _sleepHooked = true;
                try { TimeManager.OnSleepEnd += _ => { _woke = true; }; } catch {}
            }
            if (_woke) { _woke = false; try { WakeBeside(); } catch {} }
            // Following updates every 0.4 seconds, more often than the work below, so she keeps up
            // with the player.
            if (Time.unscaledTime >= _followNext)
            {
                _followNext = Time.unscaledTime + 0.4f;
                try { FollowTick(); } catch {}
            }
            // Everything after this runs at most once per real second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Hook runs before RefreshChoices so newly added choices are enabled in the same pass.
            if (!_hooked) Hook();
            if (Time.unscaledTime >= _dlgAt) { _dlgAt = Time.unscaledTime + 2f; RefreshChoices(); }
            // Daily runs before PinTick, so a break-up from decay also drops the map pin in the
            // same pass. DateTick runs before HomeTick, so a partner just held at a date place is
            // skipped by the home routine.
            Daily();
            PinTick();
            DateTick();
            HomeTick();
            Buff();
            Perks();
        }

        // Shut the conversation a moment after a choice was picked.
        private static void CloseTalk()
        {
            // Waits until 0.15 s after the pick, the delay Choice set.
            if (_closeTalk == null || Time.unscaledTime < _closeAt) return;
            var dc = _closeTalk; _closeTalk = null;
            // Ends the dialogue only if it is still open, then sets the controller's cooldown to
            // zero.
            try { var h = dc.GetComponentInParent<NPC>()?.DialogueHandler; if (h != null && h.IsDialogueInProgress) h.EndDialogue(); } catch {}
            try { dc.SetCooldown(0f); } catch {}
        }

        /// <summary>
        /// Adds the custom choices to each roster NPC's DialogueController once. Every choice
        /// starts disabled and RefreshChoices decides which ones show. Priorities run from 40 for
        /// Flirt down to 30 for the break-up.
        /// </summary>
        private static void Hook()
        {
            _hooked = true;
            foreach (var p in People)
            {
                NPC n = Native(p.Id);
                // An NPC that is not loaded yet leaves _hooked false, so the whole pass repeats
                // next second. Ids already in _choices are skipped, so repeats add nothing twice.
                if (n == null) { _hooked = false; continue; }
                if (_choices.Any(c => c.Id == p.Id)) continue;
                var dc = n.GetComponentInChildren<DialogueController>(true); if (dc == null) continue;
                var g = new Choices { Id = p.Id, Dc = dc };
                g.Flirt = Choice(dc, "Flirt", () => FlirtInPerson(p), 40);
                g.AskOut = Choice(dc, "Ask " + Him(p) + " out", () => AskOut(p), 39);
                // The first two date places each get a button. Its text carries the cost when that
                // is above zero, for example " tonight ($50)" for a cost of 50.
                LovePlace p0 = LoveHost.Places.Length > 0 ? LoveHost.Places[0] : null;
                LovePlace p1 = LoveHost.Places.Length > 1 ? LoveHost.Places[1] : null;
                if (p0 != null) g.Needle = Choice(dc, p0.Choice + " tonight" + (p0.Cost > 0 ? " ($" + p0.Cost + ")" : ""), () => PlanDate(p, p0.Key), 38);
                if (p1 != null) g.Diner = Choice(dc, p1.Choice + " tonight" + (p1.Cost > 0 ? " ($" + p1.Cost + ")" : ""), () => PlanDate(p, p1.Key), 37);
                g.MoveIn = Choice(dc, "Move in with me?", () => AskMoveIn(p), 36);
                g.Eat = Choice(dc, "Eat dinner together", () => EatDinner(p), 35);
                g.Come = Choice(dc, "Come with me", () => SetFollow(p, true), 34);
                g.Stay = Choice(dc, "Stay here", () => SetFollow(p, false), 33);
                g.Break = Choice(dc, "We need to talk... (break up)", () => BreakUp(p, true), 30);
                _choices.Add(g);
            }
            if (_hooked) LoveHost.Log("Date Night: talk options added to " + _choices.Count + " people.");
        }

        /// <summary>
        /// Builds a disabled choice and wires its chosen event. The event runs the action, logging
        /// any error instead of throwing, then schedules the dialogue to close 0.15 s later.
        /// </summary>
        private static DialogueController.DialogueChoice Choice(DialogueController dc, string text, Action act, int priority)
        {
            var c = new DialogueController.DialogueChoice();
            c.ChoiceText = text;
            // Stays disabled until RefreshChoices has checked the state.
            c.Enabled = false;
            c.ShowWorldspaceDialogue = false;
            c.onChoosen = new UnityEngine.Events.UnityEvent();
            EventHelper.AddListener(() =>
            {
                try { act(); } catch (Exception e) { LoveHost.Warn("Date Night: " + e.Message); }
                _closeTalk = dc; _closeAt = Time.unscaledTime + 0.15f;
            }, c.onChoosen);
            dc.AddDialogueChoice(c, priority);
            return c;
        }

        /// <summary>
        /// Runs every two seconds and matches each NPC's choices to the saved state. An exception
        /// on one NPC is swallowed so the others still update.
        /// </summary>
        private static void RefreshChoices()
        {
            var ok = new HashSet<string>(Eligible().Select(x => x.Id));
            foreach (var c in _choices)
            {
                try
                {
                    bool eligible = ok.Contains(c.Id);
                    bool mine = D.Partner == c.Id && D.Stage > 0;
                    // taken means the player is dating someone else. Only Flirt and AskOut need
                    // it, because the partner-only options already require mine.
                    bool taken = !string.IsNullOrEmpty(D.Partner) && D.Stage > 0 && !mine;
                    int m = MeterOf(c.Id);
                    c.Flirt.Enabled = eligible && !taken;
                    // Shown from meter 35 once the ask-out day has come; AskOut applies its own
                    // checks when picked.
                    c.AskOut.Enabled = eligible && !taken && !mine && m >= 35 && Day >= AskOutDay(c.Id);
                    // The date buttons show only for the partner, and only when no date is planned
                    // or waiting.
                    if (c.Needle != null) c.Needle.Enabled = mine && D.DateState == 0;
                    if (c.Diner != null) c.Diner.Enabled = mine && D.DateState == 0;
                    c.MoveIn.Enabled = CanMoveIn(c.Id);
                    // Dinner needs all of these: living together, she cooked today (HomeTick
                    // stamps CookDay from 1800), it has not been eaten today, and the time is 1800
                    // or later.
                    c.Eat.Enabled = mine && D.Stage == 2 && D.CookDay == Day && D.AteDay != Day && Hhmm >= 1800;
                    // Hidden while she waits at a date place, because FollowTick drops following
                    // in that state.
                    c.Come.Enabled = mine && !D.Follow && D.DateState != 2;
                    c.Stay.Enabled = mine && D.Follow;
                    c.Break.Enabled = mine;
                }
                catch {}
            }
        }

        /// <summary>
        /// One in-person flirt per day; D.Acted shares that limit with texts and gifts. The first
        /// flirt records the meeting day and sends her number by text four seconds later.
        /// </summary>
        private static void FlirtInPerson(Person p)
        {
            // Read before Add, which creates the meter entry and would make her count as met.
            bool first = !Met(p.Id);
            if (DidToday(p.Id)) { Say(p.Id, "You already made me blush today. Come back tomorrow."); return; }
            D.Flirted[p.Id] = Day; D.Acted[p.Id] = Day;
            if (first) D.MetOn[p.Id] = Day;
            // Random.Range with ints excludes the top, so the gain is 4 to 7. The spoken line is
            // chosen by her Style.
            Add(p.Id, UnityEngine.Random.Range(4, 8), "flirted in person");
            Say(p.Id, FlirtLines[p.Style][UnityEngine.Random.Range(0, 3)]);
            if (first)
            {
                Text(p.Id, "Hey, it's " + p.First + ". Now you've got my number. Don't make it weird.", delay: 4f);
                LoveHost.Notify("Date Night", p.First + " gave you " + (p.Woman ? "her" : "his") + " number. Text " + Him(p) + " from the Date Night app.");
            }
        }

        /// <summary>
        /// Returns the line she says. It refuses while the player dates someone else, below meter
        /// 50, or before AskOutDay. On yes it starts Stage 1 and resets the date counters; Since
        /// and LastDate become today, so the move-in wait and the weekly date clock start now.
        /// </summary>
        internal static string AskOut(Person p)
        {
            int m = MeterOf(p.Id);
            if (D.Stage > 0 && D.Partner != p.Id) return Answer(p, "Aren't you seeing someone?");
            if (m < 50 || Day < AskOutDay(p.Id)) return Answer(p, "Slow down. Get to know me a little first.");
            D.Partner = p.Id; D.Stage = 1; D.Since = Day; D.Dates = 0; D.LastDate = Day; D.DateState = 0;
            Add(p.Id, 5, "said yes");
            LoveHost.Notify("Date Night", p.First + " is your " + BF(p) + " now. Plan a date night from the Date Night app or in person.");
            Text(p.Id, "So... I'm telling everyone you're my " + (p.Woman ? "boyfriend" : "girlfriend") + " now. Just so you know.", delay: 6f);
            return Answer(p, "Yes. Obviously yes.");
        }

        /// <summary>
        /// Speaks the line and also returns it, so phone and console callers show the same text.
        /// </summary>
        private static string Answer(Person p, string line)
        {
            Say(p.Id, line);
            return line;
        }

        /// <summary>
        /// Indexed by Style, then by a random index from 0 to 2.
        /// </summary>
        private static readonly string[][] FlirtLines = new[]
        {
            new[] { "Oh, stop. ...Okay, don't stop.", "You're sweet, you know that?", "Well, that made my day." },
            new[] { "Ha! Was that a line? It kind of worked.", "You're ridiculous. I like it.", "Okay, that was smooth." },
            new[] { "Bold. I like bold.", "Somebody's confident today.", "Keep talking like that and see what happens." },
        };
        /// <summary>
        /// Only row 0 is read, by TextFlirt.
        /// </summary>
        private static readonly string[][] Openers = new[]
        {
            new[] { "Hey you. What are you up to?", "Thinking about anything good today?", "I'm bored. Entertain me." },
        };

        // Where she's standing has to be somewhere it's okay to stand: nothing solid in a capsule her size,
        // other people and the player aside.
        internal static bool Free(Vector3 feet, NPC self = null, float radius = 0.28f)
        {
            try
            {
                // The capsule's lower sphere sits radius + 0.12 above the feet, so the floor she
                // stands on does not count. It reaches up to 1.75 m, covers every layer and
                // ignores triggers.
                var cols = Physics.OverlapCapsule(feet + Vector3.up * (radius + 0.12f), feet + Vector3.up * 1.75f, radius, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cols.Length; i++)
                {
                    var c = cols[i]; if (c == null) continue;
                    // Her own colliders, and those of any NPC or player, are skipped; anything
                    // else overlapping means blocked. If the physics query throws, the spot counts
                    // as free.
                    if (self != null && c.transform.IsChildOf(self.transform)) continue;
                    if (c.GetComponentInParent<NPC>() != null || c.GetComponentInParent<Player>() != null) continue;
                    return false;
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Searches outwards in rings 0.5 m apart, from the point itself up to range. Each
        /// candidate is snapped to the navmesh within 1.2 m, optionally kept inside the given
        /// property, and must pass Free. The first hit wins; on failure spot stays at near and the
        /// result is false.
        /// </summary>
        internal static bool FreeSpot(Vector3 near, float range, NPC self, out Vector3 spot, Property inside = null)
        {
            spot = near;
            for (float r = 0f; r <= range; r += 0.5f)
            {
                // Points per ring grow with the radius but never drop below 8: r=0 gives 1, r=0.5
                // and r=1 give 8, r=2 gives 16 and r=4 gives 32.
                int n = r < 0.01f ? 1 : Mathf.Max(8, Mathf.RoundToInt(r * 8f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 guess = near + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (!NavMesh.SamplePosition(guess, out var h, 1.2f, NavMesh.AllAreas)) continue;
                    if (inside != null && !inside.DoBoundsContainPoint(h.position)) continue;
                    if (!Free(h.position, self)) continue;
                    spot = h.position; return true;
                }
            }
            return false;
        }

        // How far away something hard is in one direction, or -1 if nothing is within reach.
        private static float Ray(Vector3 from, Vector3 dir, float max)
        { try { if (Physics.Raycast(from, dir, out var h, max, ~0, QueryTriggerInteraction.Ignore)) return h.distance; } catch {} return -1f; }

        // Where there is no navmesh, ask the ground instead: a point is clear if there is floor under it at
        // about the same height as the spot, and nothing is in the way.
        internal static bool FreeFloor(Vector3 near, float range, NPC self, out Vector3 spot)
        {
            // Same ring search as FreeSpot for places without navmesh, with rings 0.4 m apart, but
            // each point is judged by a downward ray.
            spot = near;
            for (float r = 0f; r <= range; r += 0.4f)
            {
                int n = r < 0.01f ? 1 : Mathf.Max(8, Mathf.RoundToInt(r * 8f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 guess = near + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    // The ray starts 1 m above the guess and reaches 1.4 m, so floor counts from 1
                    // m above to 0.4 m below it. No hit skips the point.
                    float down = Ray(guess + Vector3.up * 1.0f, Vector3.down, 1.4f);
                    if (down < 0f) continue;
                    Vector3 p = guess + Vector3.up * (1.0f - down);     // where her feet would land
                    if (Mathf.Abs(p.y - near.y) > 0.15f) continue;      // a step up or down is not floor she could be standing on here
                    if (!Free(p, self)) continue;
                    spot = p; return true;
                }
            }
            return false;
        }

        // The date place with this key.
        internal static LovePlace Place(string key)
        { foreach (var pl in LoveHost.Places) { if (pl.Key == key) return pl; } return null; }

        /// <summary>
        /// Returns her answer. It returns an empty string for an unknown place key, and a reason
        /// when she is not the partner or a date is already set. The date is always at 8 PM.
        /// </summary>
        internal static string PlanDate(Person p, string place)
        {
            var pl = Place(place); if (pl == null) return "";
            if (D.Partner != p.Id || D.Stage == 0) return "Not dating " + p.First + ".";
            if (D.DateState != 0) return "You already have a date planned.";
            D.DatePlace = place;
            // Planned at 1945, the date is today; planned at 2010, DateDay is Day + 1 and the text
            // says tomorrow night.
            D.DateDay = Hhmm >= 2000 ? Day + 1 : Day;
            D.DateState = 1;
            string when = D.DateDay == Day ? "tonight" : "tomorrow night";
            Text(p.Id, "It's a date. " + pl.Short + ", " + when + " at 8. Don't be late." + (pl.Cost > 0 ? " ($" + pl.Cost + ", you're paying.)" : ""), delay: 3f);
            LoveHost.Notify("Date Night", "Date with " + p.First + " " + when + " at 8 PM at " + pl.Where + ".");
            return Answer(p, pl.Yes);
        }

        /// <summary>
        /// Moves a planned date along. State 1 becomes a stand-up once its day has passed, and on
        /// its day from 1930 up to 2230 it sends her to the place. State 2 ends as a stand-up from
        /// 2300, before 0400, or once the day has passed.
        /// </summary>
        private static void DateTick()
        {
            var p = PartnerP; if (p == null || D.Stage == 0 || D.DateState == 0) return;
            int now = Hhmm;
            if (D.DateState == 1 && Day > D.DateDay) { StoodUp(p); return; }
            // GoToDate is retried every second inside this window until it finds a clear spot and
            // moves the state to 2.
            if (D.DateState == 1 && Day == D.DateDay && now >= 19 * 100 + 30 && now < 22 * 100 + 30) { GoToDate(p); return; }
            if (D.DateState == 2)
            {
                // She waits until 23:00, but that's all: don't trap her forever.
                if (Day > D.DateDay || now >= 23 * 100 || now < 400) { StoodUp(p); return; }
            }
        }

        /// <summary>
        /// Earliest time the no-clear-spot warning may be logged again, so a blocked spot logs once
        /// a minute.
        /// </summary>
        private static float _goWarn;

        /// <summary>
        /// Reads the place's Spot delegate for a position and a facing, finds clear standing room
        /// near it, holds her there and sets the date to waiting.
        /// </summary>
        private static void GoToDate(Person p)
        {
            var n = Native(p.Id); if (n == null) return;
            var pl = Place(D.DatePlace); if (pl?.Spot == null) return;
            Vector3 pos; Quaternion rot;
            try { if (!pl.Spot.Invoke(out pos, out rot)) return; } catch { return; }    // not set; nothing for her to stand on
            // Her own spot if it is on the navmesh, else clear ground just off it.
            bool ok; Vector3 spot;
            // If the spot is on navmesh within 1.5 m, clear navmesh is searched up to 4 m away,
            // and the exact spot is still accepted when it passes Free. Off the mesh, clear floor
            // is searched within 2.5 m.
            if (NavMesh.SamplePosition(pos, out var navHit, 1.5f, NavMesh.AllAreas))
            {
                ok = FreeSpot(pos, 4f, n, out spot);
                if (!ok && Free(pos, n)) { spot = pos; ok = true; }
            }
            else ok = FreeFloor(pos, 2.5f, n, out spot);
            if (!ok)
            {
                if (Time.unscaledTime >= _goWarn) { _goWarn = Time.unscaledTime + 60f; LoveHost.Warn("Date Night: no clear spot at " + pl.Where + " yet; trying again."); }
                return;
            }
            // Following is turned off first so FollowTick does not pull her back to the player.
            D.Follow = false;
            // Release later asks this place's Ground delegate where to set her down.
            _heldAt = D.DatePlace;
            Hold(n, spot, rot);
            _hidden = false;                              // Hold shows her, so HomeTick may hide her again at night
            D.DateState = 2;                              // waiting
            LoveHost.Log($"Date Night: {p.First} is waiting at {pl.Where}, standing clear at {spot:F2}.");
            Text(p.Id, pl.Arrived, delay: 2f);
        }

        // Put her where she is, and stop her schedule taking her straight back.
        // Off the navmesh the agent is switched off and she is placed directly.
        private static bool _pausedAgent;
        /// <summary>
        /// NPC held at a date place; Release, HintUpdate and DevClear read it.
        /// </summary>
        private static NPC _held;
        /// <summary>
        /// Turns off her schedules and stops her. On navmesh within 1 m she is warped there;
        /// otherwise her NavMeshAgent is switched off and her transform set directly. _pausedAgent
        /// records which happened so Release can undo it.
        /// </summary>
        private static void Hold(NPC n, Vector3 pos, Quaternion rot)
        {
            _held = n;
            try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.DisableSchedule(); } catch {}
            try { n.Movement.Stop(); } catch {}

            // Put her on the navmesh near the spot if there is one.
            if (NavMesh.SamplePosition(pos, out var onMesh, 1f, NavMesh.AllAreas))
            {
                try { n.Movement.Warp(onMesh.position); } catch {}
                try { n.transform.rotation = rot; } catch {}              // Warp leaves the rotation alone
            }
            else
            {
                _pausedAgent = true;
                try { var ag = n.GetComponentInChildren<NavMeshAgent>(); if (ag != null) ag.enabled = false; } catch {}
                try { n.transform.SetPositionAndRotation(pos, rot); } catch {}
            }
            // Made visible in case she was hidden at home.
            try { n.SetVisible(true); } catch {}
        }

        // Let her go: home if she lives with you, otherwise back to her schedule.
        internal static void Release()
        {
            // Takes _held and clears it first, so a second call does nothing. She goes home only
            // at Stage 2 with a usable home spot.
            var n = _held; _held = null; if (n == null) return;
            Vector3 homePos = default;
            bool home = D.Stage == 2 && HomeSpot(out homePos);

            if (_pausedAgent)
            {
                _pausedAgent = false;
                // With the agent off, she is placed before the agent is switched back on: at home,
                // at the place's Ground point if it gives one, or else where she stands.
                Vector3 spot = home ? homePos : n.transform.position;
                if (!home) { try { var nl = Place(_heldAt)?.Ground?.Invoke(); if (nl.HasValue) spot = nl.Value; } catch {} }
                try { n.transform.position = spot; } catch {}
                try { var ag = n.GetComponentInChildren<NavMeshAgent>(); if (ag != null) ag.enabled = true; } catch {}
            }
            try { n.Movement.Stop(); } catch {}
            // At home she is warped and left off schedule for HomeTick to run; otherwise her
            // schedules are switched back on.
            if (home)
            {
                try { n.Movement.Warp(homePos); } catch {}
            }
            else
            {
                try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch {}
            }
            // Holds off HomeTick's next wander for four seconds after placing her.
            _wanderAt = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Runs when the player presses E next to her while she waits. Cash is checked first, and
        /// too little gets a complaint and nothing else.
        /// </summary>
        internal static void StartDate()
        {
            var p = PartnerP; if (p == null || D.DateState != 2) return;
            var pl = Place(D.DatePlace); if (pl == null) return;
            int cost = pl.Cost; float cash = 0; try { cash = Money.GetCashBalance(); } catch {}
            if (cash < cost) { Say(p.Id, "You don't have $" + cost + " on you? Seriously?", 4f); return; }
            // {0} in the place's Fade text becomes her first name. At full black, one second in,
            // the player pays, the clock jumps two hours, the date is counted and cleared, the
            // place's Gain is added, health goes to 100 and she is released. Her closing line
            // comes after the fade ends.
            Fade.Start(string.Format(pl.Fade, p.First), atDark: delegate {
                // Black: pay, skip the evening, heal.
                try { Money.ChangeCashBalance(-cost, true, true); } catch {}
                Skip(120);
                D.Dates++;
                D.LastDate = Day;
                D.DateState = 0;
                D.DatePlace = "";
                Add(p.Id, pl.Gain, "date night");
                try { Player.Local.Health.SetHealth(100f); } catch {}
                Release();
            }, after: delegate { Say(p.Id, D.Dates == 1 ? "Tonight was really fun. Let's do it again soon." : "Best night. Thanks for the date.", 6f); });
        }

        /// <summary>
        /// Clears the date, takes 15 off her meter, releases her and sends an angry text and a
        /// notification.
        /// </summary>
        private static void StoodUp(Person p)
        {
            D.DateState = 0; D.DatePlace = "";
            Add(p.Id, -15, "stood up");
            Release();
            Text(p.Id, "I waited for you all night. Don't bother texting me tonight.");
            LoveHost.Notify("Date Night", "You stood " + p.First + " up. That hurt.");
        }

        /// <summary>
        /// Moves the clock forward through the game's TimeManager, wrapping past midnight. At 2330
        /// plus 120 minutes: 1410 + 120 = 1530, mod 1440 = 90, set as 0130. Errors are ignored.
        /// </summary>
        private static void Skip(int minutes)
        {
            try { int h = Hhmm; int t = (h / 100) * 60 + h % 100 + minutes; t %= 1440;
                NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.SetTime((t / 60) * 100 + t % 60); } catch {}
        }

        // ---------------------------------------------------------- Moving in

        // Offered once she's settled in with you. Taking it needs somewhere of your own with a bed,
        // and after that she lives there.
        internal static string AskMoveIn(Person p)
        {
            // Returns an empty string unless she is the partner at Stage 1.
            if (D.Partner != p.Id || D.Stage != 1) return "";
            if (!CanMoveIn(p.Id))
            {
                // The refusal lists what is missing. On day 9 with Since 5, one date and meter 70,
                // MoveInDay is 12, so she says to give it 3 more days, take her on 2 more dates,
                // and that she needs to be sure.
                int dayLeft = Math.Max(0, MoveInDay - Day);
                int datesLeft = Math.Max(0, DatesBeforeMoveIn - D.Dates);
                string why = "Move in? It's a little soon.";
                if (dayLeft > 0) why += " Give it " + dayLeft + " more day" + (dayLeft == 1 ? "" : "s") + ".";
                if (datesLeft > 0) why += " Take me on " + datesLeft + " more date" + (datesLeft == 1 ? "" : "s") + " first.";
                if (MeterOf(p.Id) < 75) why += " I need to be sure about us.";
                return Answer(p, why);
            }
            var home = HomeChoice();
            if (home == null) return Answer(p, "Move in where? You need a place with a bed first.");

            // CookDay -1 lets HomeTick announce dinner on the first evening. The home is stored by
            // property code, which HomeProp looks up.
            D.Stage = 2; D.Home = home.PropertyCode; D.CookDay = -1;
            Add(p.Id, 6, "moved in");
            LoveHost.Notify("Date Night", p.First + " is moving into " + home.PropertyName + ".");
            Text(p.Id, "Packing my stuff now. See you at " + home.PropertyName + ".", delay: 3f);
            // Zero lets HomeTick start her wandering on its next pass.
            _wanderAt = 0;
            return Answer(p, "Really? Yes! I'll bring my things over today.");
        }

        // Owned property with a bed in it. The one the player is standing in wins; otherwise
        // the first one that has a bed.
        private static Property HomeChoice()
        {
            // Owned properties without a bed are skipped. One that contains the player is returned
            // at once; otherwise the first with a bed in list order, or null. An exception also
            // gives null.
            try
            {
                var pl = Player.Local;
                Property first = null;
                var owned = Property.OwnedProperties;
                for (int i = 0; i < owned.Count; i++)
                {
                    var pr = owned[i];
                    if (pr == null || BedIn(pr) == null) continue;
                    if (pl != null && pr.DoBoundsContainPoint(pl.transform.position)) return pr;
                    if (first == null) first = pr;
                }
                return first;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the stored code among owned properties, so a home the player no longer owns gives
        /// null. HomeTick treats that as losing the place.
        /// </summary>
        internal static Property HomeProp()
        {
            if (string.IsNullOrEmpty(D.Home)) return null;
            try { var owned = Property.OwnedProperties; for (int i = 0; i < owned.Count; i++) if (owned[i] != null && owned[i].PropertyCode == D.Home) return owned[i]; }
            catch {}
            return null;
        }

        /// <summary>
        /// Scans every Bed in the scene and returns the first one whose position lies inside the
        /// property's bounds, or null.
        /// </summary>
        private static Transform BedIn(Property pr)
        {
            try { foreach (var b in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)) if (b != null && pr.DoBoundsContainPoint(b.transform.position)) return b.transform; } catch {}
            return null
            ;
        }

        // Where she stands at home: the property's spawn point, moved to clear floor inside the property,
        // or at least onto the navmesh near it.
        private static bool HomeSpot(out Vector3 pos)
        {
            // Uses the interior spawn point first, then the NPC spawn point, then the general one.
            // It returns false only when there is no home or no spawn point. Otherwise it returns
            // true even when neither a clear spot nor a navmesh point is found, leaving the raw
            // spawn position.
            pos = default;
            Property pr = HomeProp(); if (pr == null) return false;
            Transform sp = null;
            try
            {
                sp = pr.InteriorSpawnPoint != null ? pr.InteriorSpawnPoint
                   : pr.NPCSpawnPoint != null ? pr.NPCSpawnPoint
                   : pr.SpawnPoint;
            }
            catch {}
            if (sp == null) return false;
            pos = sp.position;
            // Looks for clear standing room within 5 m, kept inside the property.
            if (FreeSpot(pos, 5f, Native(D.Partner), out var free, pr))
            {
                pos = free;
                return true;
            }
            // The spawn can sit inside a wall; put her on the mesh instead.
            if (NavMesh.SamplePosition(pos, out var home, 4f, NavMesh.AllAreas)) pos = home.position;
            return true;
        }

        /// <summary>
        /// Earliest time HomeTick may start another wander. Steps that move her themselves push it
        /// forward.
        /// </summary>
        private static float _wanderAt;
        /// <summary>
        /// True while she has been hidden for the night or during a raid. Whoever shows her again
        /// clears it, and the bedtime step hides her only while it is false.
        /// </summary>
        private static bool _hidden;

        /// <summary>
        /// Runs the live-in routine once a second: bring her back if she is far off, bed at night,
        /// dinner from 1800, and wandering. It stands down while she waits at a date or follows the
        /// player.
        /// </summary>
        private static void HomeTick()
        {
            var p = PartnerP; if (p == null || D.Stage != 2 || D.DateState == 2 || D.Follow) return;
            Property pr = HomeProp();
            // Losing the home ends living together at once.
            if (pr == null) { MoveOut(p, "The place you shared isn't yours any more."); return; }
            NPC n = Native(p.Id); if (n == null) return;

            // Keep her off her schedule while she lives here.
            try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) if (sm.ScheduleEnabled) sm.DisableSchedule(); } catch {}

            // If she's a long way outside the property, bring her back: walk her if the player is nearby,
            // otherwise warp her.
            bool watched = false;
            // watched means the player is within 30 m of her.
            try { var local = Player.Local; watched = local != null && (local.transform.position - n.transform.position).sqrMagnitude < 30f * 30f; } catch {}
            // Acts only when she is outside the property and more than 20 m from her home spot. If
            // the player is watching she walks back; otherwise she is warped.
            if (!pr.DoBoundsContainPoint(n.transform.position) && HomeSpot(out var backPos))
            {
                if ((n.transform.position - backPos).sqrMagnitude > 20f * 20f)
                {
                    if (watched) {
                        try { if (!n.Movement.IsMoving) n.Movement.SetDestination(backPos); } catch {}
                        return;
                    }
                    try { n.Movement.Stop(); n.Movement.Warp(backPos); } catch {}
                    _wanderAt = Time.unscaledTime + 4f;
                }
            }

            int now = Hhmm;
            // Night runs from 2300 through 0659.
            bool night = now >= 23 * 100 || now < 7 * 100;

            // Bedtime: walk to the bed, then out of sight.
            if (night)
            {
                // At bedtime she walks to clear floor about 1.1 m to the bed's right. Once she is
                // within 1 m of it, or if there is no bed or clear spot, she is hidden. Nothing
                // else in HomeTick runs at night.
                var bed = BedIn(pr);
                if (!_hidden)
                {
                    Vector3 goal = n.transform.position;
                    if (bed != null && FreeSpot(bed.position + bed.right * 1.1f, 2.5f, n, out goal, pr)
                        && (n.transform.position - goal).sqrMagnitude > 1f)
                    {
                        try { n.Movement.SetDestination(goal); } catch {}
                    }
                    else { try { n.SetVisible(false); } catch {} _hidden = true; }
                }
                return;
            }
            // After a raid call she stays hidden until the player is back within 60 m of the home.
            bool hiding = false;
            try { var pl = Player.Local; hiding = D.RaidDay == Day && pl != null && (pl.transform.position - pr.transform.position).sqrMagnitude >= 60f * 60f; } catch {}
            if (_hidden && !hiding)
            {
                try { n.SetVisible(true); } catch {}
                _hidden = false;
            }

            // Dinner, once a day from 18:00: said aloud if you're home, texted if not.
            if (now >= 18 * 100 && D.CookDay != Day)
            {
                // The CookDay stamp means dinner is announced once a day, and EatDinner needs it
                // to equal today.
                D.CookDay = Day;
                var pl = Player.Local;
                if (pl != null && pr.DoBoundsContainPoint(pl.transform.position)) Say(p.Id, "Dinner's ready! Come eat.", 5f);
                else { Text(p.Id, "I made dinner. It's at " + pr.PropertyName + " whenever you get home."); }
            }

            // She wanders every 25 to 60 seconds and skips a turn while already walking.
            if (Time.unscaledTime < _wanderAt) return;
            _wanderAt = Time.unscaledTime + UnityEngine.Random.Range(25f, 60f);
            try { if (n.Movement.IsMoving) return; } catch {}
            Wander(n, pr);
        }

        /// <summary>
        /// Only for the current partner. Starting is refused while she waits at a date place;
        /// stopping goes through StopFollow.
        /// </summary>
        internal static void SetFollow(Person p, bool on)
        {
            if (D.Partner != p.Id || D.Stage == 0) return;
            if (on)
            {
                if (D.DateState == 2) return;
                D.Follow = true;
                var n = Native(p.Id); if (n != null) { try { n.SetVisible(true); } catch {} }
                _hidden = false;
                Say(p.Id, p.Style == 1 ? "Road trip! Kind of." : p.Style == 2 ? "Lead the way." : "I'd go anywhere with you.");
            }
            else
            {
                StopFollow(p);
                Say(p.Id, D.Stage == 2 ? "Okay, I'll head home. See you there." : "Okay. Text me later.");
            }
        }

        /// <summary>
        /// Does nothing unless she is following. When living together her schedule stays off for
        /// HomeTick; otherwise it comes back on.
        /// </summary>
        internal static void StopFollow(Person p)
        {
            if (!D.Follow) return;
            D.Follow = false;
            var n = Native(p.Id); if (n == null) return;
            try { n.Movement.Stop(); } catch {}
            if (D.Stage != 2) { try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch {} }
            // She was put off her schedule when this began so she wouldn't fight the walking.
            _wanderAt = Time.unscaledTime + 4f;
        }

        // Keeps her a little behind and to the side of the player; warps her behind the player if she falls far back.
        private static void FollowTick()
        {
            // Following drops by itself when there is no partner or she is waiting at a date.
            if (!D.Follow) return;
            var p = PartnerP; if (p == null || D.Stage == 0 || D.DateState == 2) { D.Follow = false; return; }
            NPC n = Native(p.Id);
            var local = Player.Local;
            if (n == null || local == null) return;
            // Her schedule would send her off again; she follows until you say otherwise.
            try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) if (sm.ScheduleEnabled) sm.DisableSchedule(); } catch {}
            if (_hidden) { try { n.SetVisible(true); } catch {} _hidden = false; }
            bool inCar = false; try { inCar = local.CurrentVehicle != null; } catch {}
            // While the player drives she is left where she is; the 35 m warp catches her up once
            // the player is on foot.
            if (inCar) return;
            Vector3 at = local.transform.position;
            Vector3 fwd = local.transform.forward; fwd.y = 0;
            // Facing straight up or down gives a near-zero flat forward, so world forward is used
            // instead and the offsets below stay defined.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd = fwd.normalized;
            float gap = (n.transform.position - at).sqrMagnitude;

            // More than 35 m away: warp behind you.
            if (gap > 35f * 35f)
            {
                // Beyond 35 m she is warped to clear navmesh within 4 m of a point 2.2 m behind
                // the player. If none is found she stays where she is.
                if (FreeSpot(at - fwd * 2.2f, 4f, n, out var catchPos)) { try { n.Movement.Stop(); n.Movement.Warp(catchPos); } catch {} }
                return;
            }
            // Between 3.2 and 35 m she walks to a point 1.6 m behind and 0.8 m to the player's
            // right, since Cross(up, forward) points right, snapped to navmesh within 2.5 m.
            // Closer than that she stops.
            if (gap > 3.2f * 3.2f)
            {
                if (NavMesh.SamplePosition(at - fwd * 1.6f + Vector3.Cross(Vector3.up, fwd) * 0.8f, out var h, 2.5f, NavMesh.AllAreas))
                { try { n.Movement.SetDestination(h.position); } catch {} }
            }
            else
            {
                try { if (n.Movement.IsMoving) n.Movement.Stop(); } catch {}
            }
        }

        private static readonly string[] MorningLines = new[] { "Morning, sleepyhead.", "Good morning. You snore, by the way.", "Morning! Coffee?", "Hey you. Sleep okay?" };

        // After sleeping, she wakes up beside you if she is following you or you slept at home together.
        private static void WakeBeside()
        {
            // Runs after the sleep-end event, through _woke. She appears only if she is following,
            // or lives with the player and the player is inside the home. Nothing happens while
            // she waits at a date.
            var p = PartnerP; if (p == null || D.Stage == 0 || D.DateState == 2) return;
            var pl = Player.Local;
            var n = Native(p.Id);
            if (pl == null || n == null) return;

            var home = HomeProp();
            bool atHome = D.Stage == 2 && home != null && home.DoBoundsContainPoint(pl.transform.position);
            if (!D.Follow && !atHome) return;                 // only sharing one wakes up with you

            // A clear spot a metre to your right, or failing that the nearest navmesh.
            Vector3 at; Vector3 dir = pl.transform.right; dir.y = 0f;
            // Tries a clear spot about 1 m to the player's right, kept inside the home when
            // sleeping there. Failing that it uses the nearest navmesh within 3 m of the player,
            // and otherwise she stays put.
            if (!FreeSpot(pl.transform.position + dir.normalized * 1f, 5f, n, out at, atHome ? home : null))
            {
                if (!NavMesh.SamplePosition(pl.transform.position, out var hit, 3f, NavMesh.AllAreas)) return;
                at = hit.position;
            }

            try { n.SetVisible(true); } catch {}              // she was asleep and hidden
            _hidden = false;
            try { n.Movement.Stop(); n.Movement.Warp(at); } catch {}
            try { var toward = pl.transform.position - at; toward.y = 0f;                 // face the player
                  if (toward.sqrMagnitude > 0.01f) n.transform.rotation = Quaternion.LookRotation(toward); }
            catch { }
            // Delays her next wander by 30 seconds so she stays beside the player a while.
            _wanderAt = Time.unscaledTime + 30f;
            Say(p.Id, MorningLines[UnityEngine.Random.Range(0, MorningLines.Length)], 5f);
        }

        /// <summary>
        /// Console helpers that pick a dialogue choice by index, or end the dialogue, on the given
        /// NPC. On failure they return the exception message.
        /// </summary>
        internal static string DevPick(string id, string idx) { try { Native(id).DialogueHandler.ChoiceSelected(int.Parse(idx)); return "picked " + idx + " | " + DevState(); } catch (Exception e) { return e.Message; } }
        internal static string DevEnd(string id, string _)          { try { Native(id).DialogueHandler.EndDialogue(); return "ended"; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// Reports the held NPC's (or else the partner's) position, Free's verdict, and the names
        /// of colliders in the capsule Free tests, which starts 0.28 + 0.12 = 0.4 m up; her own
        /// colliders are left out.
        /// </summary>
        internal static string DevClear() { var n = _held ?? Native(D.Partner); if (n == null) return "none"; var p = n.transform.position; var s = new System.Text.StringBuilder("at " + p.ToString("F2") + " free " + Free(p, n).ToString() + " hits:"); try { foreach (var c in Physics.OverlapCapsule(p + Vector3.up * 0.4f, p + Vector3.up * 1.75f, 0.28f, ~0, QueryTriggerInteraction.Ignore)) if (c != null && !c.transform.IsChildOf(n.transform)) s.Append(" " + c.name); } catch {} return s.ToString(); }

        // Somewhere inside the property that's walkable and clear.
        internal static bool Wander(NPC n, Property pr)
        {
            // Sends her to a random walkable point inside the home. The bounds default to a 14 x 4
            // x 14 box around the home spot and are replaced by the property's bounding-box
            // collider or renderer bounds. Up to 24 tries reject points within about 1.6 m of her
            // (squared distance 2.5), off navmesh within 2 m, outside the property, or not Free.
            if (!HomeSpot(out var pos)) return false;
            var b = new Bounds(pos, new Vector3(14f, 4f, 14f));
            try
            {
                var box = pr.BoundingBox; Collider col = box != null ? box.GetComponent<Collider>() : null;
                if (col != null) b = col.bounds;
                else { var rd = box != null ? box.GetComponent<Renderer>() : null; if (rd != null) b = rd.bounds; }
            }
            catch {}
            for (int i = 0; i < 24; i++)
            {
                var guess = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x), pos.y, UnityEngine.Random.Range(b.min.z, b.max.z));
                if ((guess - n.transform.position).sqrMagnitude < 2.5f) continue;
                if (!NavMesh.SamplePosition(guess, out var h, 2f, NavMesh.AllAreas)) continue;
                if (!pr.DoBoundsContainPoint(h.position)) continue;
                if (!Free(h.position, n)) continue;          // not into furniture
                try { n.Movement.SetDestination(h.position); return true; }
                catch { continue; }
            }
            return false;
        }

        /// <summary>
        /// Multiplier saved before the meal buff so RestoreSpeed can put it back; _sped records
        /// that the buff is applied.
        /// </summary>
        private static float _speedWas = 1f;
        private static bool _sped;
        /// <summary>
        /// Same gate as the Eat choice, without the hour check. At full black it marks today eaten,
        /// skips 45 minutes, adds 3, restores full health and sets the buff to end three game hours
        /// past Minute.
        /// </summary>
        internal static void EatDinner(Person p)
        {
            if (D.Partner != p.Id || D.Stage != 2 || D.CookDay != Day || D.AteDay == Day) return;
            Fade.Start("Dinner at home with " + p.First + ". " + (p.Style == 1 ? "Tacos and terrible jokes." : p.Style == 2 ? "Steak, done exactly how you like it." : "Pasta, candles, the works."),
                atDark: () => { D.AteDay = Day; Skip(45); Add(p.Id, 3, "dinner at home"); try { Player.Local.Health.SetHealth(100f); } catch {} D.BuffUntil = Minute + 3 * 60; },
                after: () => LoveHost.Notify("Date Night", "Home-cooked meal: full health and 15% faster for 3 hours."));
        }

        /// <summary>
        /// Runs once a second. It applies the speed boost once when the buff window opens and
        /// restores the saved value once it closes. A BuffUntil of 0 or less means no buff.
        /// </summary>
        private static void Buff()
        {
            bool on = D.BuffUntil > 0f && Minute < D.BuffUntil;
            try
            {
                // A multiplier of 1.0 is saved and becomes 1.15.
                if (on && !_sped)       { _speedWas = PlayerMovement.StaticMoveSpeedMultiplier; PlayerMovement.StaticMoveSpeedMultiplier = _speedWas * 1.15f; _sped = true; }
                else if (!on && _sped)  { RestoreSpeed(); }
            }
            catch {}
        }

        /// <summary>
        /// Also called from Reset.
        /// </summary>
        private static void RestoreSpeed()
        {
            if (!_sped) return;
            try { PlayerMovement.StaticMoveSpeedMultiplier = _speedWas; } catch {}
            _sped = false;
        }

        // ---------------------------------------------------------- Moving out / breaking up

        internal static void MoveOut(Person p, string why)
        {
            // At Stage 2 she drops to Stage 1, is shown and goes back on schedule; other stages
            // stay as they are. The home is cleared either way, and a null why sends no
            // notification.
            if (D.Stage == 2)
            {
                var n = Native(p.Id);
                if (n != null) { try { n.SetVisible(true); } catch {} try { foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); } catch {} }
                _hidden = false;
            }
            D.Stage = D.Stage == 2 ? 1 : D.Stage; D.Home = "";
            if (why != null) LoveHost.Notify("Date Night", p.First + " moved out. " + why);
        }

        /// <summary>
        /// Only for the current partner. Following and any date hold end first, and MoveOut runs
        /// while Stage is still 2 so her schedule is restored. The partner fields are cleared only
        /// after that.
        /// </summary>
        internal static void BreakUp(Person p, bool byPlayer)
        {
            if (D.Partner != p.Id) return;
            StopFollow(p); Release();
            if (D.Stage == 2) MoveOut(p, null);
            D.Stage = 0; D.Partner = ""; D.DateState = 0; D.DatePlace = ""; D.Home = "";
            // Caps the meter rather than setting it: 80 becomes 10 (5 when she ends it), while 3
            // stays 3.
            D.Meter[p.Id] = Math.Min(MeterOf(p.Id), byPlayer ? 10 : 5);
            if (byPlayer)
            {
                Say(p.Id, "Wow. Okay. Fine. I'll get my stuff.", 4f);
                Text(p.Id, "Came by for the rest of my things. Have a nice life.", delay: 30f);
            }
            else Text(p.Id, "I can't do this anymore. You're never around. We're done. I'm moving my stuff out.");
            LoveHost.Notify("Date Night", byPlayer ? "You broke up with " + p.First + "." : p.First + " broke up with you.");
        }

        // ------------------------------------------------- Map pin + tap-to-focus

        private static MapPOI _pin;
        /// <summary>
        /// Heart icons are built on first use and reused for every later pin.
        /// </summary>
        private static Sprite _pinPink;
        private static Sprite _pinBlue;

        /// <summary>
        /// Keeps one map pin on the current partner. It is rebuilt only when the partner changes or
        /// the pin was removed. If the NPC is not loaded, _pinFor is cleared so the next pass tries
        /// again.
        /// </summary>
        private static void PinTick()
        {
            Person p = PartnerP;
            string want = p != null && D.Stage > 0 ? p.Id : "";
            if (want == _pinFor && (_pin == null || !_pin.IsRemoved)) return;
            try { _pin?.Remove(); } catch {} _pin = null; _pinFor = want;
            if (want == "") return;
            NPC n = Native(want); if (n == null) { _pinFor = ""; return; }
            // A heart, pink or blue.
            try
            {
                Sprite icon; if (!p.Woman) icon = _pinBlue ?? (_pinBlue = HeartSprite(new Color(0.30f, 0.60f, 1.00f))); else icon = _pinPink ?? (_pinPink = HeartSprite(new Color(1.00f, 0.42f, 0.70f)));
                _pin = new MapPOIBuilder("eldelio.datenight:partner")
                    .WithLabel(p.First + " (your " + BF(p) + ")")
                    .WithTarget(n.transform)
                    .WithIcon(icon)
                    .Build();
            }
            catch (Exception e) { LoveHost.Warn("Date Night map pin: " + e.Message); }
        }

        // Centre the map on the pin shortly after the map app opens.
        private static float _focusAt = -1f;
        /// <summary>
        /// Clears _focusAt before acting, so it fires once and a failure is not retried.
        /// </summary>
        private static void FocusTick()
        {
            if (_focusAt < 0f || Time.unscaledTime < _focusAt) return; _focusAt = -1f;
            try
            {
                var rt = _pin?.UI; if (rt == null) return;
                // Centres the map on the pin's on-map UI position.
                PlayerSingleton<MapApp>.Instance.FocusPosition(rt.anchoredPosition);
            }
            catch {}
        }
        /// <summary>
        /// Closes this app, opens the map and arms FocusTick to focus on the pin a quarter second
        /// later.
        /// </summary>
        internal static string ShowOnMap()
        {
            Person p = PartnerP; if (p == null || D.Stage == 0 || _pin == null || _pin.IsRemoved) return "You're not seeing anyone yet.";
            try
            {
                try { LoveApp.Instance?.CloseApp(); } catch {}
                PlayerSingleton<MapApp>.Instance.SetOpen(true);
                _focusAt = Time.unscaledTime + 0.25f;
                return p.First + " is the " + (p.Woman ? "pink" : "blue") + " heart on your map.";
            }
            catch (Exception e) { return "Couldn't open the map (" + e.Message + ")."; }
        }

        /// <summary>
        /// Draws a 64x64 heart from an implicit curve. u and v are pixel offsets from (31.5, 28)
        /// divided by 26, and f is negative inside the heart. Where f &lt; -0.18 the pixel takes
        /// the colour, a thin band up to 0 is white as an outline, and outside is transparent.
        /// </summary>
        private static Sprite HeartSprite(Color c)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float u = (x - 31.5f) / 26f, v = (y - 28f) / 26f;
                float f = u * u + Mathf.Pow(v - Mathf.Sqrt(Mathf.Abs(u)) * 0.75f, 2f) - 1f;
                Color col = f < -0.18f ? c : f < 0f ? Color.white : Color.clear;
                px[y * 64 + x] = col;
            }
            // DontUnloadUnusedAsset keeps the texture from being unloaded while the cached sprite
            // uses it.
            t.SetPixels32(new Il2CppStructArray<Color32>(px)); t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Partner id the current pin belongs to; empty means no pin.
        /// </summary>
        private static string _pinFor = "";

        // ------------------------------------------------------------------ Daily

        private static void Daily()
        {
            // Runs its body once per game day. The first time ever, when DecayDay is below 0, it
            // only records the day, so a fresh save takes no decay.
            if (D.DecayDay == Day) return;
            bool firstDay = D.DecayDay < 0; D.DecayDay = Day;
            if (firstDay) return;
            Person p = PartnerP;
            var ids = D.Meter.Keys.ToList();
            foreach (var id in ids)
            {
                D.Talked.TryGetValue(id, out var t);
                // A missing Talked entry reads as 0, so silence is counted from day 0.
                int silent = Day - t;
                bool partner = p != null && p.Id == id && D.Stage > 0;
                // A live-in partner last pleased on day 5 is 4 days silent on day 9, and that
                // counts as 2.
                if (partner && D.Stage == 2) silent = Math.Max(0, silent - 2);   // living with you buys two days
                // The partner loses 4 a day once silence reaches 2 days; everyone else loses 1 a
                // day from 4 days, so someone last pleased on day 5 starts losing on day 9.
                // Penalties leave Talked alone, so the loss repeats daily until a gain.
                if (silent >= (partner ? 2 : 4)) Add(id, partner ? -4 : -1, "no attention for " + silent + " days");
            }

            // Partner-specific: text you when no date has happened all week.
            if (p != null && D.Stage > 0)
            {
                // Counts days since the later of the last date and the start of the relationship.
                // At 6 she sends one nudge; at 7, 14, 21 and so on she loses 10.
                int weekGap = Day - Math.Max(D.LastDate, D.Since);
                if (weekGap == 6 && D.NudgeDay != Day) { D.NudgeDay = Day; Text(p.Id, "Hey. We haven't had a date night all week. Just saying."); }
                if (weekGap >= 7 && weekGap % 7 == 0) Add(p.Id, -10, "missed the weekly date night");
                // Below 15 she ends it herself.
                if (MeterOf(p.Id) < 15) BreakUp(p, false);
            }
        }

        // ------------------------------------------------------------------ Perks

        // A raid on the home you share: she warns you in person or calls you.
        internal static void OnRaid(Property prop)
        {
            try
            {
                var p = PartnerP;
                if (p == null || D.Stage != 2 || D.Follow || prop == null) return;   // only when she lives with you and isn't out with you
                if (prop.PropertyCode != D.Home || D.RaidDay == Day) return;         // their place, once a day
                if (MeterOf(p.Id) < 30) return;                                      // not close enough to call about it
                D.RaidDay = Day;
                var pl = Player.Local;
                // Within 60 m of the property the player hears a spoken warning. Otherwise she
                // texts half a second later, a call-style notification appears, and she is hidden.
                if (pl != null && (pl.transform.position - prop.transform.position).sqrMagnitude < 60f * 60f)
                    Say(p.Id, "Someone's at the door! Watch out!", 5f);              // you're still there

                else { Text(p.Id, "Babe, there are guys trying to break in at " + prop.PropertyName + "! I'm hiding upstairs. GET HERE.", delay: 0.5f); LoveHost.Notify("Incoming call: " + p.First, "\"Someone's breaking into " + prop.PropertyName + "! Get back here!\""); try { var nn = Native(p.Id); if (nn != null) { nn.SetVisible(false); _hidden = true; } } catch {} }   // she hides
            }
            catch {}
        }

        // The hospital bill: she picks you up and pays half.
        internal static void OnBillOpen(float total)
        {
            try
            {
                // Pays out at most once every 3 days, and only from meter 40. Half the bill is
                // rounded and added to cash, so a 250 bill gives back 125.
                var p = PartnerP; if (p == null || D.Stage == 0 || Day - D.BillDay < 3 || MeterOf(p.Id) < 40) return;
                D.BillDay = Day;
                int half = Mathf.RoundToInt(total * 0.5f);
                if (half > 0) Money.ChangeCashBalance(half, true, false);
                var n = Native(p.Id); var pl = Player.Local;
                if (n != null && pl != null)
                {
                    Vector3 at = pl.transform.position + pl.transform.forward * 1.5f;
                    // The target is 1.5 m ahead of the player, moved to clear navmesh within 4 m.
                    // Failing that, it becomes the nearest navmesh point within 4 m of the
                    // original target.
                    if (!FreeSpot(at, 4f, n, out at) && NavMesh.SamplePosition(at, out var hh, 4f, NavMesh.AllAreas)) at = hh.position;   // 1.5 m in front can be a wall
                    try { n.SetVisible(true); n.Movement.Warp(at); } catch {}
                    _hidden = false;
                }
                Say(p.Id, "Oh my god, are you okay? I came as fast as I could.", 6f);
                Text(p.Id, "I picked you up from Hyland Medical and paid half the bill ($" + half + "). Please be more careful.", delay: 8f);
                LoveHost.Notify("Date Night", p.First + " picked you up from the hospital and covered $" + half + " of the bill.");
            }
            catch {}
        }

        // Bail: once a week she posts it for you.
        private static void Perks()
        {
            // At most once in 7 days and only from meter 60. BailReady decides whether there is
            // bail to pay, and D.BailDay is stamped only when there is.
            var p = PartnerP; if (p == null || D.Stage == 0 || Day - D.BailDay < 7 || MeterOf(p.Id) < 60) return;
            try
            {
                if (!LoveHost.BailReady()) return;
                D.BailDay = Day;
                int cost = LoveHost.BailCost();
                LoveHost.BailOut(p.First + " posted your $" + cost.ToString("N0") + " bail.");
                Text(p.Id, "I paid your bail. You owe me a really, really nice dinner.", delay: 10f);
            }
            catch {}
        }

        // ---------------------------------------------------------- The prompt on screen

        private static string _hint;

        private static void HintUpdate()
        {
            // Cleared every frame so the prompt disappears as soon as any condition fails.
            _hint = null;
            var p = PartnerP; if (p == null || D.Stage == 0) return;
            var pl = Player.Local;
            // No prompt while the cursor is visible or a fade is running.
            if (pl == null || Cursor.visible) return;
            if (Fade.On) return;
            if (D.DateState == 2 && _held != null)
            {
                var pc = Place(D.DatePlace);
                float reach = 3f;
                // Within 3 m of the held partner the prompt shows and E starts the date; the
                // place's own Prompt text is used when the place is known.
                if ((pl.transform.position - _held.transform.position).sqrMagnitude < reach * reach)
                {
                    _hint = "[E] " + (pc != null ? pc.Prompt : "Start the date") + " with " + p.First + (pc != null && pc.Cost > 0 ? " ($" + pc.Cost + ")" : "");
                    if (LoveHost.KeyDown(KeyCode.E)) StartDate();
                }
            }
        }

        /// <summary>
        /// Called for every GUI pass: the fade first, then the prompt in a 340 x 32 box centred
        /// horizontally at 72% of screen height.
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

        // Fade to black, run something while it is dark, show a line, fade back.
        internal static class Fade
        {
            /// <summary>
            /// -1 means no fade is running; otherwise it holds the real time the fade started.
            /// </summary>
            private static float _start = -1f;
            private static string _text;
            private static Action _dark;
            private static Action _after;
            /// <summary>
            /// Set once the dark action has run, so it runs only once per fade.
            /// </summary>
            private static bool _swapped;

            public static bool On { get { return _start > 0f; } }

            /// <summary>
            /// Starting again replaces any running fade, and that fade's pending actions never run.
            /// </summary>
            public static void Start(string text, Action atDark, Action after)
            {
                _start = Time.unscaledTime;
                _text = text; _dark = atDark; _after = after; _swapped = false;
            }

            /// <summary>
            /// Timeline in real seconds: at 1 s, full black, the dark action runs; at 5.2 s the
            /// fade ends and the after action runs.
            /// </summary>
            public static void Update()
            {
                if (!On) return;
                float t = Time.unscaledTime - _start;
                if (!_swapped && t >= 1f)
                {
                    _swapped = true;
                    try { _dark?.Invoke(); } catch (Exception e) { LoveHost.Warn("Date Night: " + e.Message); }
                }
                if (t >= 5.2f)
                {
                    _start = -1f;
                    try { _after?.Invoke(); } catch {}
                }
            }

            public static void Draw()
            {
                if (!On) return;
                float t = Time.unscaledTime - _start;
                // Fades in over 0–1 s, holds black until 4.2 s and is clear by 5.2 s.
                float alpha = t < 1f ? t : t > 4.2f ? Mathf.Clamp01(5.2f - t) : 1f;
                LoveHost.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, alpha));
                if (t > 1.2f && t < 4.6f)
                {
                    // The line shows from 1.2 to 4.6 s, its alpha rising or falling at twice per
                    // second at each end, so at 1.45 s it is 0.5.
                    float a = Mathf.Clamp01(Mathf.Min(t - 1.2f, 4.6f - t) * 2f);
                    LoveHost.Text(new Rect(Screen.width * 0.15f, Screen.height * 0.45f, Screen.width * 0.7f, 80f), _text, 22, new Color(0.95f, 0.95f, 0.95f, a), TextAnchor.MiddleCenter, false);
                }
            }
        }

        /// <summary>
        /// Needs a meeting and the day's action still unused. Queues a random opener with three
        /// answers, one for each Style in the order 0, 1, 2, each drawn at random from its own
        /// pool.
        /// </summary>
        internal static string TextFlirt(Person p)
        {
            if (!Met(p.Id)) return "Say hi to " + p.First + " in person first to get " + (p.Woman ? "her" : "his") + " number.";
            if (DidToday(p.Id)) return "You already did something with " + p.First + " today. Try again tomorrow.";
            D.Texted[p.Id] = Day; D.Acted[p.Id] = Day;
            string opener = Openers[0][UnityEngine.Random.Range(0, 3)];
            var replies = new[] {
                Resp(p, new[]{"Honestly? Just thinking about you.", "Better now that you texted.", "Wishing I was with you."}[UnityEngine.Random.Range(0,3)], 0),
                Resp(p, new[]{"Teaching my plants to talk. Slow progress.", "Losing an argument with a vending machine.", "Running from my responsibilities. You?"}[UnityEngine.Random.Range(0,3)], 1),
                Resp(p, new[]{"Planning where I'm taking you this weekend.", "Waiting for you to admit you like me.", "Come find out."}[UnityEngine.Random.Range(0,3)], 2),
            };
            Text(p.Id, opener, replies, 1.5f);
            return p.First + " texted you back. Open Messages to reply.";
        }

        /// <summary>
        /// Picked scores the answer against her Style: a match gives +7, a neighbouring style +2,
        /// and otherwise -2. For Style 0, a Style 2 answer gives -2; for Style 1, both other
        /// answers give +2. Her follow-up text depends on the score.
        /// </summary>
        private static Reply Resp(Person p, string text, int style)
        {
            return new Reply { Text = text, Picked = () => {
                bool right = style == p.Style; int d = right ? 7 : (Math.Abs(style - p.Style) == 1 ? 2 : -2);
                Add(p.Id, d, "text flirt");
                Text(p.Id, right ? new[]{"Okay, you're dangerous.","Stop, I'm literally smiling at my phone.","That's exactly the right answer."}[UnityEngine.Random.Range(0,3)]
                     : (d > 0 ? new[]{"Haha okay.","Cute.","You're funny."}[UnityEngine.Random.Range(0,3)] : new[]{"...okay?","Not sure what to say to that.","Weird flex but okay."}[UnityEngine.Random.Range(0,3)]), null, 2f);
            } };
        }

        /// <summary>
        /// Name, cash price and meter gain; Gift looks the entry up by which.
        /// </summary>
        internal static readonly (string N, int Cost, int Gain)[] Gifts =
        {
            ("Flowers",    60,  6),
            ("Chocolates", 35,  4),
            ("Necklace",   450, 14),
        };

        /// <summary>
        /// Needs a meeting, no other partner and the day's action unused. Cash is checked, then
        /// charged, and her thank-you text arrives 20 seconds later.
        /// </summary>
        internal static string Gift(Person p, int which)
        {
            if (!Met(p.Id)) return "You haven't met " + p.First + " yet.";
            if (D.Stage > 0 && D.Partner != p.Id) return "You're seeing someone else.";
            if (DidToday(p.Id)) return "You already did something with " + p.First + " today. Try again tomorrow.";
            var g = Gifts[which]; float cash = 0; try { cash = Money.GetCashBalance(); } catch {}
            if (cash < g.Cost) return "You need $" + g.Cost + " cash.";
            try { Money.ChangeCashBalance(-g.Cost, true, true); } catch {}
            D.Gifted[p.Id] = Day; D.Acted[p.Id] = Day;
            Add(p.Id, g.Gain, "gift: " + g.N);
            string line = which == 0 ? "Flowers?! You didn't have to. They're beautiful." : which == 1 ? "Chocolate. You know the way to my heart." : "Oh my god. A necklace?! I'm wearing it right now.";
            Text(p.Id, line, delay: 20f);
            return g.N + " are on the way to " + p.First + ".";
        }

        // ------------------------------------------------------------------ DevConsole

        internal static string DevState()
        {
            // One-line dump of the saved state and hook status for the console.
            var p = PartnerP;
            return $"pref {Pref?.Value} partner {(p==null?"-":p.First)} stage {D.Stage} dates {D.Dates} home {D.Home} date {D.DatePlace}/{D.DateDay}/{D.DateState} meters {string.Join(",", D.Meter.Select(kv=>kv.Key+"="+kv.Value))} held {_held!=null} hooked {_hooked} choices {_choices.Count}";
        }

        /// <summary>
        /// Sets the meter, clamped to 0..100, refreshes Talked, and backdates MetOn three days so
        /// the ask-out wait is already over.
        /// </summary>
        internal static string DevSet(string id, string meter) { D.Meter[id] = Mathf.Clamp(int.Parse(meter), 0, 100); D.Talked[id] = Love.Day; D.MetOn[id] = Love.Day-3; return DevState(); }
        internal static string DevAskOut(string id, string _) { var p = Find(id); return p == null ? "no" : AskOut(p); }
        internal static string DevDate(string place, string _)
        {
            var p = PartnerP; if (p == null) return "no partner";
            // Forces a fresh plan, pins it to today and sends her at once, outside the 1930
            // window.
            D.DateState = 0; PlanDate(p, place); D.DateDay = Love.Day;
            GoToDate(p);
            return DevState();
        }
        internal static string DevStart() { StartDate(); return DevState(); }
        /// <summary>
        /// Raises the dates, backdates Since and lifts the meter so that CanMoveIn passes, then
        /// asks.
        /// </summary>
        internal static string DevMoveIn()
        {
            var p = PartnerP; if (p == null) return "no partner";
            D.Dates = Math.Max(D.Dates, DatesBeforeMoveIn);
            D.Since = Math.Min(D.Since, Love.Day - DaysBeforeMoveIn);
            D.Meter[p.Id] = Math.Max(MeterOf(p.Id), 75);
            return AskMoveIn(p);
        }
        internal static string DevText(string id, string _) { var p = Find(id); return p == null ? "no" : TextFlirt(p); }
        internal static string DevRaid() { OnRaid(HomeProp()); return "raid call"; }
        /// <summary>
        /// Moving BillDay far into the past clears the 3-day wait, and a 250 bill pays back 125.
        /// </summary>
        internal static string DevBill() { D.BillDay = -100; OnBillOpen(250f); return "bill"; }
        internal static string DevBreak() { var p = PartnerP; if (p != null) BreakUp(p, true); return DevState(); }

        // Open the phone, open her conversation, stand her somewhere.
        internal static string DevPhone() { try { Singleton<GameplayMenu>.Instance.Open(); LoveApp.Instance?.OpenApp(); return "phone open"; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// Opens the messages app on this NPC's conversation, making it known and listed first.
        /// </summary>
        internal static string DevMessages(string id, string _) { try { Singleton<GameplayMenu>.Instance.Open(); PlayerSingleton<MessagesApp>.Instance.SetOpen(true); var conv = Native(id)?.MSGConversation; if (conv != null) { conv.EnsureUIExists(); conv.SetIsKnown(true); conv.SetEntryVisibility(true); conv.EntryClicked(); } return "messages " + id; } catch (Exception e) { return e.Message; } }
        internal static string DevPhoneClose() { try { LoveApp.Instance?.CloseApp(); Singleton<GameplayMenu>.Instance.Close(); return "phone closed"; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// Refreshes the choices first so the opened dialogue shows the current options.
        /// </summary>
        internal static string DevTalk(string id, string _) { try { var n = Native(id); RefreshChoices(); n.GetComponentInChildren<DialogueController>(true).Interacted(); return "talking to " + id; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// Holds her 1.6 m in front of the player, facing them, then clears _held so Release and
        /// the date prompt leave her alone; DevFree switches her agent and schedules back on.
        /// </summary>
        internal static string DevPut(string id, string _) { try { var n = Native(id); var pl = Player.Local; var ahead = pl.transform.position + pl.transform.forward * 1.6f; Hold(n, ahead, Quaternion.LookRotation(-pl.transform.forward)); _held = null; return "put " + id + " at " + ahead.ToString("F1"); } catch (Exception e) { return e.Message; } }
        internal static string DevFree(string id, string _) { try { var n = Native(id); var ag = n.GetComponentInChildren<NavMeshAgent>(); if (ag != null) ag.enabled = true; foreach (var sm in n.GetComponentsInChildren<NPCScheduleManager>(true)) sm.EnableSchedule(); return "freed " + id; } catch (Exception e) { return e.Message; } }
        /// <summary>
        /// Plays the first place's fade with no actions.
        /// </summary>
        internal static string DevFade() { Fade.Start(string.Format(LoveHost.Places[0].Fade, PartnerP?.First ?? "your date"), null, null); return "fade"; }

        internal static string DevFollow(string on)
        {
            var p = PartnerP; if (p == null) return "no partner";
            SetFollow(p, on == "1");
            return "follow " + D.Follow + " | " + DevState();
        }
        /// <summary>
        /// Runs the wake placement, then reports her distance to the player and whether her spot
        /// passes Free.
        /// </summary>
        internal static string DevWake()
        {
            WakeBeside();
            var n = Native(D.Partner); var pl = Player.Local;
            if (n == null || pl == null) return "none";
            return "dist " + Vector3.Distance(n.transform.position, pl.transform.position).ToString("F2") + " free " + Free(n.transform.position, n);
        }
        internal static string DevDist()
        {
            var n = Native(D.Partner); var pl = Player.Local;
            if (n == null || pl == null) return "none";
            return "dist " + Vector3.Distance(n.transform.position, pl.transform.position).ToString("F2") + " moving " + n.Movement.IsMoving + " follow " + D.Follow + " stage " + D.Stage + " hidden " + _hidden;
        }
        /// <summary>
        /// Forces one wander and reports the property's collider bounds size.
        /// </summary>
        internal static string DevWander()
        {
            var n = Native(D.Partner); var pr = HomeProp();
            if (n == null || pr == null) return "none";
            bool ok = Wander(n, pr);
            string size = "?";
            try { var box = pr.BoundingBox; var col = box != null ? box.GetComponent<Collider>() : null; size = col != null ? col.bounds.size.ToString("F1") : "no collider"; } catch {}
            return "wander " + ok + " bounds " + size + " moving " + n.Movement.IsMoving;
        }
        internal static string DevMap() { return ShowOnMap() + ", pin for " + _pinFor; }

    }
}
