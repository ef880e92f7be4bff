// Test helper: a fresh game folder and host for each test, with what a typed line prints.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Schedule2.Game.Tests
{
    public sealed class Play : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "datenight-" + Guid.NewGuid().ToString("N"));
        public Host Host;

        public Play() { Host = Start(); }

        public Host Start() { Directory.CreateDirectory(Root); return Quiet(() => new Host(Root)); }

        private static T Quiet<T>(Func<T> f)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return f(); } finally { Console.SetOut(was); }
        }

        /// <summary>Plays each line and returns everything they printed.</summary>
        public string Do(params string[] lines)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { foreach (var l in lines) Host.Do(l); }
            finally { Console.SetOut(was); }
            return sw.ToString();
        }

        /// <summary>Meets Jennifer in person, then has the meter and day set so she says yes.</summary>
        public static readonly string[] Dating = { "talk jennifer", "choose 0", "DevSet jennifer_rivera 60", "DevAskOut jennifer_rivera" };

        /// <summary>Talks to a person and picks the talk choice with this label; the text of both.</summary>
        public string Choose(string person, string label)
        {
            string menu = Do("talk " + person);
            var m = Regex.Match(menu, @"choose (\d+): " + Regex.Escape(label));
            Assert.True(m.Success, menu);
            return menu + Do("choose " + m.Groups[1].Value);
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
