// Stand-in for the game itself: starts like the game does with the loader in it, loads the plug-in
// from BepInEx/plugins, builds the world and reads the player's input, one command a line, from the
// file given or else from standard input.
// Options: --game DIR (the game folder, its config folder under it), --muc, --eaqs (those plug-ins
// stand loaded beside it), --cursor (Native Cursor Support's assembly is loaded).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<string> rest = args.ToList();
            string Option(string name)
            {
                int i = rest.IndexOf(name);
                if (i < 0) return null;
                string value = rest[i + 1];
                rest.RemoveRange(i, 2);
                return value;
            }
            bool Flag(string name) => rest.Remove(name);

            string game = Option("--game") ?? AppContext.BaseDirectory;
            List<string> others = new List<string>();
            if (Flag("--muc")) others.Add(World.MucGuid);
            bool eaqs = Flag("--eaqs");
            if (eaqs) others.Add(World.EaqsGuid);
            if (Flag("--cursor")) LoadCursor();
            World.Load(game, Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"), others.ToArray());

            // Equipment and Quick Slots gives the player extra rows below the main four.
            Session session = new Session(World.Build(eaqs ? 6 : 4));
            Console.Write(session.Run("pouches"));
            TextReader input = rest.Count > 0 ? new StringReader(File.ReadAllText(rest[0])) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
                Console.Write(session.Run(line));
            }
            Console.Write(Handed());
            return 0;
        }

        private static bool GarvoTixLoaded;

        private static void LoadCursor()
        {
            System.Reflection.Assembly.Load("GarvoTix");
            GarvoTixLoaded = true;
        }

        private static string Handed() =>
            GarvoTixLoaded ? string.Concat(GarvoTix.NativeCursorApi.Hands.Select(h => "hand cursor: " + h.name + "\n")) : "";
    }
}
