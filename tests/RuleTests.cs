// The rules that the search jobs rest on: ranking, what may be typed, and the count line.
using System.Linq;
using Xunit;

namespace BodyMallSearch.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Ranks_name_start_then_name_contains_then_all_words_in_name_then_pallet_or_author()
        {
            var h = Game.Start(2, "Bot Red;Scrap;Ann", "Tin Man;Red Bot Pack;Ann", "Red Bot Mk2;Works;Ann",
                "Big Red Bot;Works;Ann", "Red Tin;Bot Pack;Cole", "<i>Red</i> Bot Z;Works;Ann", "Nobody;Works;Ann");
            h.Play("open", "press button_Tab_Search");
            string s = h.Type("RED BOT");
            // ties keep the game's order; tags are no part of the name
            Assert.Contains("page 1/1: Red Bot Mk2 | <i>Red</i> Bot Z | Big Red Bot | Bot Red | Tin Man | Red Tin\n", s);
        }

        [Fact]
        public void A_space_never_leads_or_doubles_and_the_query_stops_at_30()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            Assert.Contains("search field: A B_ ", h.Type(" A  B"));
            string s = h.Type(new string('Q', 40));
            Assert.Contains("search field: A B" + new string('Q', 27) + "_ ", s);
        }

        [Fact]
        public void Del_and_Clear_on_an_empty_query_change_nothing()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            Assert.Contains("search field: Type a name   count: 10 avatars", h.Act("press Key Del"));
            h.Type("NI");
            Assert.Contains("search field: N_ ", h.Act("press Key Del"));
            Assert.Contains("search field: Type a name   count: 10 avatars", h.Play("press Key Clear", "press Key Del"));
        }

        [Fact]
        public void The_count_line_says_one_avatar_or_none()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            Assert.Contains("count: 1 avatar\n", h.Type("NINJ"));
            string s = h.Type("X");
            Assert.Contains("count: No avatars match", s);
            Assert.Contains("page 1/1: \n", s);
        }
    }
}
