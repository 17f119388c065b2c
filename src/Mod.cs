/*
 * Entry point that sets the shared logger first, so that install warnings from the menu hooks can
 * already be reported.
 */
using MelonLoader;

namespace BodyMallSearch
{
    public class Mod : MelonMod
    {
        internal const string Title = "BodyMallSearch";
        internal const string Version = "1.0.0";

        public override void OnInitializeMelon()
        {
            Log.Logger = LoggerInstance;
            Patches.Install(HarmonyInstance);
            Log.Info(Title + " " + Version + " loaded.");
        }
    }
}
