/*
 * Patches methods of AvatarsPanelView by name through Harmony and forwards each call, with the
 * panel instance, to the matching Search method. Opening the panel (Activate or OnEnable) builds
 * the search UI, and closing it (Deactivate or OnDisable) leaves it. List rebuilds are wrapped by
 * Suspend before the rebuild and Resume after it. Every hook runs inside Run, so an exception from
 * the search code is caught instead of passing into the game's method.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.UI;

namespace BodyMallSearch
{
    internal static class Patches
    {
        internal static void Install(Harmony h)
        {
            Post(h, "Activate", "Built");
            Post(h, "OnEnable", "Built");
            Pre(h, "SwitchTab", "BeforeTab");
            // A prefix and a postfix on the same method wrap the rebuild with Suspend and Resume.
            Pre(h, "CalculateSceneList", "Suspend");
            Post(h, "CalculateSceneList", "Resume");
            Pre(h, "OnPalletAdded", "Suspend");
            Post(h, "OnPalletAdded", "Resume");
            Post(h, "SelectItem", "AfterSelect");
            Pre(h, "Deactivate", "Shut");
            Pre(h, "OnDisable", "Shut");
        }

        private static void Pre(Harmony h, string method, string hook)
        {
            Patch(h, method, hook, true);
        }

        private static void Post(Harmony h, string method, string hook)
        {
            Patch(h, method, hook, false);
        }

        /// <summary>
        /// A missing method or a failed patch is logged and skipped, so the other hooks still
        /// install.
        /// </summary>
        private static void Patch(Harmony h, string method, string hook, bool prefix)
        {
            try
            {
                var target = AccessTools.Method(typeof(AvatarsPanelView), method);
                if (target == null)
                {
                    Log.Warn("could not find AvatarsPanelView." + method);
                    return;
                }
                // Harmony looks the hook up by name on Patches, so the string must exactly match
                // one of the private methods below.
                var patch = new HarmonyMethod(typeof(Patches), hook);
                if (prefix) h.Patch(target, prefix: patch);
                else h.Patch(target, postfix: patch);
            }
            catch (Exception e)
            {
                Log.Warn("could not hook AvatarsPanelView." + method + ": " + e.Message);
            }
        }

        /// <summary>
        /// Harmony fills this parameter with the patched panel only because it is named __instance.
        /// </summary>
        private static void Built(AvatarsPanelView __instance)
        {
            Run(() => Search.Ensure(__instance), "build");
        }

        private static void BeforeTab(AvatarsPanelView __instance)
        {
            Run(() => Search.OnGameTab(__instance), "tab");
        }

        private static void Suspend(AvatarsPanelView __instance)
        {
            Run(() => Search.Suspend(__instance), "suspend");
        }

        private static void Resume(AvatarsPanelView __instance)
        {
            Run(() => Search.Resume(__instance), "resume");
        }

        private static void AfterSelect(AvatarsPanelView __instance)
        {
            Run(() => Search.AfterSelect(__instance), "select");
        }

        private static void Shut(AvatarsPanelView __instance)
        {
            Run(() => Search.Leave(__instance), "close");
        }

        /// <summary>
        /// Errors are keyed by kind, so a hook that keeps failing is reported only the first time.
        /// </summary>
        private static void Run(Action a, string what)
        {
            try { a(); }
            catch (Exception e) { Log.Once(what, "search " + what + " failed: " + e); }
        }
    }
}
