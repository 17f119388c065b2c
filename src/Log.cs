/*
 * Wraps the MelonLoader logger and drops messages while Logger is unset.
 */
using System.Collections.Generic;
using MelonLoader;

namespace BodyMallSearch
{
    internal static class Log
    {
        internal static MelonLogger.Instance Logger;

        internal static void Info(string s)
        {
            Logger?.Msg(s);
        }

        internal static void Warn(string s)
        {
            Logger?.Warning(s);
        }

        private static readonly HashSet<string> _said = new HashSet<string>();

        internal static void Once(string key, string s)
        {
            // Add returns false for a key already seen, so repeats stay silent.
            if (_said.Add(key)) Warn(s);
        }
    }
}
