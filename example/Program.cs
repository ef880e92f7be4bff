// Starts the example host on a game folder (default ./game, which holds UserData and Saves) and
// plays each line typed on standard input.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var root = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            Directory.CreateDirectory(root);
            var host = new Host(root);
            Console.WriteLine("Date Night example. Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (!host.Do(line)) break;
            }
        }
    }
}
