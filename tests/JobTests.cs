// One test for each job of the mod, played through the example host as a player would.
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppSLZ.UI;
using BodyMallSearch.Example;
using Xunit;

namespace BodyMallSearch.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Looks up a non-public static method by name on the BodyMallSearch.Patches type in the
        /// mod's assembly, so tests can call hooks directly; a missing method gives null and the
        /// later Invoke fails.
        /// </summary>
        private static MethodInfo Hook(string name)
        {
            return typeof(Mod).Assembly.GetType("BodyMallSearch.Patches").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        [Fact]
        public void Load_puts_ten_hooks_on_the_panel_and_warns_of_a_missing_method()
        {
            Game.Start();
            Assert.Contains("[BodyMallSearch] BodyMallSearch 1.0.0 loaded.", Game.Log.ToString());
            var hooked = new[] { "Activate", "OnEnable", "SwitchTab", "CalculateSceneList", "OnPalletAdded", "SelectItem", "Deactivate", "OnDisable" };
            // Sums the prefixes and postfixes over these eight methods; the total must be 10, so
            // some methods carry more than one hook.
            Assert.Equal(10, hooked.Select(m => Harmony.GetPatchInfo(AccessTools.Method(typeof(AvatarsPanelView), m)))
                .Sum(p => p.Prefixes.Count + p.Postfixes.Count));
            // Asks Patch to hook a method the panel lacks; the call must log a warning and return
            // instead of throwing.
            string log = Game.Logged(() => Hook("Patch").Invoke(null, new object[] { new Harmony("test"), "Missing", "Built", false }));
            Assert.Contains("[Warning] could not find AvatarsPanelView.Missing", log);
        }

        [Fact]
        public void Opening_the_screen_adds_a_search_tab_once_and_hidden_keyboards()
        {
            var h = Game.Start();
            string s = h.Play("open", "close", "open");
            // 4 tabs of 44.4 with 2 between them fit the row of 184
            Assert.StartsWith("tabs: *All* | A-M | N-Z | Search   (cells 44.4 wide, row 184)", s);
            Assert.EndsWith("showing: stats, details, stat control", s);
            // The tab is scaled from its 60 wide cell to 44.375, a factor of about 0.7396,
            // compared to four decimals.
            Assert.Equal(44.375f / 60f, h.Panel.tabButtons[0].transform.localScale.x, 4);

            var bare = Game.Start();
            // With only two tab buttons the screen is not taken for the Body Mall layout, so no
            // Search tab is added and the row stays as the game built it.
            bare.Panel.tabButtons = bare.Panel.tabButtons.Take(2).ToArray();
            string log = Game.Logged(() => s = bare.Act("open"));
            Assert.Contains("an avatar screen without the Body Mall layout was left as it is", log);
            Assert.StartsWith("tabs: *All* | A-M | N-Z   (", s);

            // nothing is changed before every piece to copy is found
            var noArrows = Game.Start();
            // Renaming both arrows means neither is found by name; the cells stay 60 wide, which
            // shows that nothing was resized before the lookup failed.
            noArrows.Root("button_back").name = noArrows.Root("button_next").name = "arrow";
            Assert.StartsWith("tabs: *All* | A-M | N-Z   (cells 60 wide", noArrows.Act("open"));
        }

        [Fact]
        public void Opening_search_shows_tab_0s_list_and_a_keyboard()
        {
            // A-M is pressed first to show that Search lists tab 0's avatars, not those of the
            // last game tab.
            string s = Game.Start().Play("open", "press button_Tab_A-M", "press button_Tab_Search");
            Assert.StartsWith("tabs: All | A-M | N-Z | *Search*", s);
            Assert.Contains("page 1/2: Red Bot Mk2 | Big Red Bot", s);
            Assert.Contains("search field: Type a name   count: 10 avatars", s);
            Assert.EndsWith("showing: big keyboard", s);

            // With the Body Log open, the small keyboard is shown beside it instead of the big
            // one.
            s = Game.Start().Play("open", "press button_BodyLog", "press button_Tab_Search");
            Assert.EndsWith("showing: small keyboard, Body Log", s);
        }

        [Fact]
        public void Typing_filters_and_ranks_the_list()
        {
            var h = Game.Start();
            // Moving to page 2 first lets the next check see that typing sends the list back to
            // page 1.
            Assert.Contains("page 2/2: ", h.Play("open", "press button_Tab_Search", "press button_next"));
            string s = h.Type("E");
            Assert.Contains("page 1/2: ", s);
            Assert.Contains("count: 9 avatars", s);
            h.Act("press Key Clear");
            // Upper-case input still matches mixed-case names, and the space keeps the two words
            // apart.
            s = h.Type("RED B");
            Assert.Contains("page 1/1: Red Bot Mk2 | Big Red Bot | Bot Red\n", s);
            Assert.Contains("search field: RED B_   count: 3 avatars", s);

            // The Search tab's own label shows the query with its cursor while the Body Log is
            // open.
            s = Game.Start().Play("open", "press button_BodyLog", "press button_Tab_Search", "press Key J");
            Assert.StartsWith("tabs: All | A-M | N-Z | *J_*", s);
            Assert.Contains("page 1/1: Jay | Ninja\n", s);
        }

        [Fact]
        public void Done_puts_the_pages_back_and_keeps_the_list()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            h.Type("NIN");
            // Done hides the keyboard and brings back the stat pages, but the filtered list of one
            // stays.
            string s = h.Act("press Key Done");
            Assert.Contains("page 1/1: Ninja\n", s);
            Assert.EndsWith("showing: stats, details, stat control", s);
        }

        [Fact]
        public void A_game_tab_hands_the_list_back_and_search_starts_again_from_tab_0()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            h.Type("NIN");
            string s = h.Act("press button_Tab_A-M");
            Assert.StartsWith("tabs: All | *A-M* | N-Z | Search   (", s);
            Assert.Contains("page 1/1: Big Red Bot | Bot Red | Ford | Jay\n", s);
            Assert.EndsWith("showing: stats, details, stat control", s);
            // Coming back to Search and clearing must show all 10 again, because the game tab
            // handed back the full list.
            s = h.Play("press button_Tab_Search", "press Key Clear");
            Assert.Contains("count: 10 avatars", s);
        }

        [Fact]
        public void A_rebuild_while_searching_filters_the_new_list_and_keeps_the_page()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            h.Type("E");
            // The rescan rebuilds the list while page 2 is shown; the filter is applied again and
            // the page is kept.
            Assert.Contains("page 2/2: Jay\n", h.Play("press button_next", "rescan"));
            // Otto has no E in its name but matches "E" through its other fields, so the count
            // rises from 9 to 10 and it joins page 2 after Jay.
            string s = h.Act("add Otto;New Pack;Eve");
            Assert.Contains("page 2/2: Jay | Otto\n", s);
            Assert.Contains("count: 10 avatars", s);
        }

        [Fact]
        public void Picking_an_avatar_under_the_big_keyboard()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            // Picking an avatar leaves the big keyboard in place.
            Assert.EndsWith("showing: big keyboard", h.Act("press button_Item1"));

            // six rows of Body Log slots leave too little room for the small keyboard
            var log = Game.Start(6);
            string said = Game.Logged(() => log.Play("open", "press button_BodyLog", "press button_Tab_Search"));
            Assert.Contains("using the big keyboard", said);
            // With the Body Log in use, picking an avatar hides the big keyboard and leaves only
            // the Body Log.
            Assert.EndsWith("showing: Body Log", log.Act("press button_Item1"));
        }

        [Fact]
        public void Closing_the_screen_hands_the_list_back_and_hides_the_keyboard()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            h.Type("NIN");
            h.Act("close");
            // The list was cut to one by the query; closing the screen must restore all 10 crates.
            Assert.Equal(10, h.Panel.avatarCrates.Count);
            Assert.False(h.Root("BodyMallSearch Keys").gameObject.activeSelf);
        }

        [Fact]
        public void Faults_behind_a_key_or_in_a_hook_are_logged_once_and_kept_from_the_game()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            // Removing the item buttons makes any later list update fault.
            h.Panel.itemButtons = null;
            string log = Game.Logged(() =>
            {
                // Press returns null because the fault is caught, and the second press must not
                // log the fault again.
                Assert.Null(h.Press("Key A"));
                Assert.Null(h.Press("Key A"));
            });
            Assert.Single(Regex.Matches(log, "search key A failed"));
            log = Game.Logged(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    // Suspend and Resume are run twice; the resume fault must be logged only on
                    // the first round.
                    Hook("Suspend").Invoke(null, new object[] { h.Panel });
                    Hook("Resume").Invoke(null, new object[] { h.Panel });
                }
            });
            Assert.Single(Regex.Matches(log, "search resume failed"));
        }
    }
}
