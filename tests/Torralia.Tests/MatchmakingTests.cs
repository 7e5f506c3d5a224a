/*
 * Checks matchmaking end to end against a real server process, using the Session, Until and
 * UseDataFolder helpers imported from OnlineSessionTests. The first test runs two Player processes
 * in match smoke mode, then reads the ranked board from an in-process session that uses the first
 * player's saved profile. The second shows that a profile can hold only one search at a time and
 * that cancelling a search ends it.
 */
using System;
using System.Linq;
using Xunit;
using static Torralia.Tests.OnlineSessionTests;

namespace Torralia.Tests
{
    /// <summary>
    /// Sharing the collection keeps these tests from running in parallel with OnlineSessionTests,
    /// which sets the same environment variable and pumps the same frame loop.
    /// </summary>
    [Collection("Frame loop")]
    public class MatchmakingTests
    {
        [Fact]
        public void VersusMatchIsPlayedRecordedAndRanked()
        {
            using var server = GameProcess.Server(out var endpoint);
            using var a = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-smoke", "match", "a.png", "--sf-match-mode", "1", "--sf-match-size", "1", "--sf-race", "0");
            // The second player uses a different race and its own profile slot, so the server
            // pairs two different profiles.
            using var b = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-smoke", "match", "b.png", "--sf-match-mode", "1", "--sf-match-size", "1", "--sf-race", "2", "--sf-profile-slot", "b");
            foreach (var game in new[] { a, b })
            {
                // A full match can take a while, so the timeout is 600 seconds; the finish line
                // must name winner 0 or 1 and report the result as recorded.
                Assert.Matches("winner=[01] recorded=True", game.WaitFor("SMOKE_FINISHED", 600));
                Assert.Equal(0, game.Exit());
            }
            // Points the in-process session at the first player's data folder, so it signs in with
            // that profile and board.me is "Smoke 0".
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", a.DataHome);
            var session = Session(endpoint); session.LoadLeaderboard(new MatchOptions { mode = 1 }, false);
            Until(() => session.Leaderboard != null);
            var board = session.Leaderboard;
            Assert.Equal(new[] { "Smoke 0", "Smoke 2" }, board.entries.Select(e => e.name).OrderBy(n => n));
            // One recorded match gives exactly one win and one loss in total, and the first entry
            // is ranked 1.
            Assert.Equal((1, 1, 1), (board.entries.Sum(e => e.wins), board.entries.Sum(e => e.losses), board.entries[0].rank));
            Assert.Equal("Smoke 0", board.me.name);
        }

        [Fact]
        public void SearchIsCancelledAndASecondSearchOfTheSameProfileRefused()
        {
            using var server = GameProcess.Server(out var endpoint);
            UseDataFolder(); var first = Session(endpoint); first.BeginSearch("A", new MatchOptions { mode = 2 });
            Until(() => first.Search?.status == "Searching");
            // The second session uses the same data folder, hence the same profile, and its search
            // is refused with the already-searching message.
            var second = Session(endpoint); second.BeginSearch("A", new MatchOptions { mode = 2 });
            Until(() => !second.Searching);
            Assert.Equal("Tento profil už hledá soupeře. Ukonči původní hledání.", second.Status);
            first.CancelSearch();
            Until(() => !first.Searching);
            Assert.Equal("Hledání zrušeno.", first.Status);
        }
    }
}
