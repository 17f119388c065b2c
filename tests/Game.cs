// The mod's hooks and its logged-once faults are process-wide, so the tests take turns.
using System;
using System.IO;
using System.Linq;
using BodyMallSearch.Example;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BodyMallSearch.Tests
{
    /// <summary>Plays the example host: the mod is loaded once, with its log caught from the start.</summary>
    internal static class Game
    {
        internal static readonly StringWriter Log = new StringWriter();

        static Game()
        {
            Console.SetOut(Log);
        }

        // The example's own avatars, ten of them.
        internal static readonly string[] Avatars = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "avatars.txt"));

        internal static Host Start(int slotRows = 2, params string[] avatars)
        {
            return new Host(avatars.Length > 0 ? avatars : Avatars, slotRows);
        }

        /// <summary>Each action in turn; returns the screen after the last one.</summary>
        internal static string Play(this Host h, params string[] actions)
        {
            string screen = null;
            foreach (var a in actions) screen = h.Act(a);
            return screen;
        }

        /// <summary>Presses the keys for the text, a space as Space.</summary>
        internal static string Type(this Host h, string text)
        {
            return h.Play(text.Select(c => "press Key " + (c == ' ' ? "Space" : c.ToString())).ToArray());
        }

        /// <summary>What is logged from now while the action runs.</summary>
        internal static string Logged(Action a)
        {
            int from = Log.GetStringBuilder().Length;
            a();
            return Log.ToString().Substring(from);
        }
    }
}
