/*
 * Entry point that sets the shared logger first, so that install warnings from the menu hooks can
 * already be reported.
 */
using MelonLoader;

[assembly: MelonInfo(typeof(BodyMallSearch.Mod), BodyMallSearch.Mod.Title, BodyMallSearch.Mod.Version, null)]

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
