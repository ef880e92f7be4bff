/*
 * The lasting dating state that Love reads through LoveHost.Data(). Dictionaries are keyed by
 * Person.Id and hold day numbers, except Meter, which holds the 0..100 affection. Day stamps that
 * mean "never" start below 0 so they can't match day 0; the cooldown stamps start far enough back
 * that the first bill or bail counts at once.
 */
using System.Collections.Generic;

namespace Schedule2.Game
{
    /// <summary>
    /// Who the player wants to date.
    /// </summary>
    internal enum DatingPick { Girls = 0, Guys = 1, Either = 2 }

    internal sealed class LoveData
    {
        public Dictionary<string, int> Meter = new(), Talked = new(), MetOn = new(), Acted = new(), Texted = new(), Gifted = new(), Flirted = new();
        /// <summary>
        /// Stage 0 single, 1 dating, 2 living together; DateState 0 none, 1 planned, 2 waiting.
        /// </summary>
        public int Stage, Dates, Since, LastDate, DateState, DateDay;
        public int CookDay = -1, AteDay = -1, DecayDay = -1, NudgeDay = -1, RaidDay = -1;
        public int BillDay = -100, BailDay = -100;
        public string Partner = "", DatePlace = "", Home = "", HomePick = "";
        public bool Follow;
        /// <summary>
        /// Absolute game minute the meal buff lasts until; 0 means none.
        /// </summary>
        public float BuffUntil;
    }
}
