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
            // over 16 results, where a plain sort would no longer keep ties in order
            var h = Game.Start(2, new[] { "Bot Red;Scrap;Ann", "Tin Man;Red Bot Pack;Ann", "Red Bot Mk2;Works;Ann",
                "Big Red Bot;Works;Ann", "Red Tin;Bot Pack;Cole", "<i>Red</i> Bot Z;Works;Ann", "Nobody;Works;Ann" }
                .Concat(Enumerable.Range(1, 12).Select(i => $"Red Bot {i:00};Works;Ann")).ToArray());
            h.Play("open", "press button_Tab_Search");
            // tags are no part of the name
            Assert.Contains("page 1/3: Red Bot Mk2 | <i>Red</i> Bot Z | Red Bot 01 | Red Bot 02 | Red Bot 03 | Red Bot 04 | Red Bot 05 | Red Bot 06\n",
                h.Type("RED BOT"));
            // Of the 18 matches, 14 names start with the query and keep their input order; Big Red
            // Bot contains it, Bot Red has both words, and Tin Man and Red Tin match only with
            // their pallet, while Nobody drops out; at 8 a page that gives 3 pages.
            Assert.Contains("page 2/3: Red Bot 07 | Red Bot 08 | Red Bot 09 | Red Bot 10 | Red Bot 11 | Red Bot 12 | Big Red Bot | Bot Red\n",
                h.Act("press button_next"));
            Assert.Contains("page 3/3: Tin Man | Red Tin\n", h.Act("press button_next"));
        }

        [Fact]
        public void A_space_never_leads_or_doubles_and_the_query_stops_at_30()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            // The leading space is dropped and the double space is cut to one, giving "A B".
            Assert.Contains("search field: A B_ ", h.Type(" A  B"));
            string s = h.Type(new string('Q', 40));
            // "A B" takes 3 of the 30 characters, so only 27 of the 40 Q are kept.
            Assert.Contains("search field: A B" + new string('Q', 27) + "_ ", s);
        }

        [Fact]
        public void Del_and_Clear_on_an_empty_query_change_nothing()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            // Del on an empty query keeps the placeholder and the full count.
            Assert.Contains("search field: Type a name   count: 10 avatars", h.Act("press Key Del"));
            h.Type("NI");
            // Del removes only the last letter, so "NI" becomes "N".
            Assert.Contains("search field: N_ ", h.Act("press Key Del"));
            // Clear empties the query, and a Del after it still changes nothing.
            Assert.Contains("search field: Type a name   count: 10 avatars", h.Play("press Key Clear", "press Key Del"));
        }

        [Fact]
        public void The_count_line_says_one_avatar_or_none()
        {
            var h = Game.Start();
            h.Play("open", "press button_Tab_Search");
            // "NINJ" matches Ninja alone, so the count uses the singular.
            Assert.Contains("count: 1 avatar\n", h.Type("NINJ"));
            string s = h.Type("X");
            Assert.Contains("count: No avatars match", s);
            // With no match the list is empty but still reported as one page.
            Assert.Contains("page 1/1: \n", s);
        }
    }
}
