using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Torralia.Tests
{
    public class PrivateRoomTests
    {
        [Fact]
        public void HostAndFriendEachPlayAWaveInOneRoom()
        {
            using var server = GameProcess.Server(out var endpoint);
            using var host = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-smoke", "create", "host.png", "--sf-profile-slot", "host", "--sf-smoke-rounds", "1");
            // The code is read from the host's output, since only the server assigns it.
            var code = Regex.Match(host.WaitFor("SMOKE_CONNECTED"), "room=([0-9A-F]{6}) seat=0").Groups[1].Value;
            Assert.NotEmpty(code);
            using var friend = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-smoke", code, "friend.png", "--sf-profile-slot", "friend", "--sf-smoke-rounds", "1");
            Assert.Contains("room=" + code + " seat=1", friend.WaitFor("SMOKE_CONNECTED"));
            foreach (var game in new[] { host, friend })
            {
                Assert.Contains("SMOKE_CHECKPOINT waves=1", game.WaitFor("SMOKE_CHECKPOINT"));
                Assert.Equal(0, game.Exit());
            }
        }

        [Fact]
        public void FriendStartedWithAnInvitationJoinsThatRoom()
        {
            using var server = GameProcess.Server(out var endpoint);
            using var host = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-smoke", "create", "host.png", "--sf-profile-slot", "host");
            var code = Regex.Match(host.WaitFor("SMOKE_CONNECTED"), "room=([0-9A-F]{6})").Groups[1].Value;
            // This friend is never waited on to exit; disposal kills it at the end of the test.
            using var friend = new GameProcess("Player", null, "--sf-server", endpoint, "--sf-invite", "torralia://join?code=" + code + "&server=" + Uri.EscapeDataString(endpoint));
            Assert.Contains("TORRALIA_JOINED code=" + code + " seat=1", friend.WaitFor("TORRALIA_JOINED", 60));
        }
    }
}
