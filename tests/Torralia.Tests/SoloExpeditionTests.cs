/*
 * Runs one Player process through a one-round solo smoke as race 1. It checks that the battle view
 * reported fighters, visible fighters and movement all above zero, that the checkpoint names the
 * Dwarf race, and that the process exits with 0. Screenshots are looked up under DataHome/out
 * because DataHome is the process's working directory.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Torralia.Tests
{
    public class SoloExpeditionTests
    {
        [Fact]
        public void SmokePlaysAWaveShowsTheBattleAndWritesShots()
        {
            using var game = new GameProcess("Player", null, "--sf-smoke", "solo", "out/solo.png", "--sf-race", "1", "--sf-smoke-rounds", "1");
            game.WaitFor("SMOKE_CONNECTED");
            var shown = Regex.Match(game.WaitFor("SMOKE_PRESENTATION"), @"fighters=(\d+) visible=(\d+) movement=([\d.]+)");
            Assert.True(int.Parse(shown.Groups[1].Value) > 0 && int.Parse(shown.Groups[2].Value) > 0 && double.Parse(shown.Groups[3].Value) > 0, shown.Value);
            Assert.Contains("SMOKE_CHECKPOINT waves=1 race=Dwarf", game.WaitFor("SMOKE_CHECKPOINT"));
            Assert.Equal(0, game.Exit());
            foreach (var shot in new[] { "solo.png", "solo-camp-1.png" }) Assert.True(File.Exists(Path.Combine(game.DataHome, "out", shot)), shot);
        }
    }
}
