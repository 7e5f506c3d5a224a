/*
 * Runs the started game scene through a solo match: it places and hires units through the battle
 * view, checks selection, watching and camera reset, then readies up and selects a live fighter by
 * projecting its body onto the screen.
 */
using UnityEngine;
using Xunit;
using static Torralia.Tests.OnlineSessionTests;

namespace Torralia.Tests
{
    /// <summary>
    /// Test classes in one xUnit collection never run in parallel, so this scene test never runs at
    /// the same time as another test of the Frame loop collection.
    /// </summary>
    [Collection("Frame loop")]
    public class BattleViewTests
    {
        [Fact]
        public void PlacementAndSelectionThroughTheViewOfTheStartedScene()
        {
            UseDataFolder(); GameStart.Start();
            var session = GameObject.Find("Game session").GetComponent<GameSession>();
            var view = GameObject.Find("Battle view").GetComponent<BattleView>();
            session.StartSolo(); PlayerLoop.Frame();
            var army = session.State.players[0].army; var away = new Vector2(-500, -500);
            view.BuyFirstFree(0);
            Assert.Equal((0, 0, 0), (army[0].kind, army[0].column, army[0].row));
            view.BeginPointer(away, 2, 1, Vector3.zero);
            Assert.True(view.Hiring);
            view.Hire(1);
            Assert.Equal((1, 2, 1), (army[1].kind, army[1].column, army[1].row));
            PlayerLoop.Frame();
            Assert.Equal(2, view.VisibleUnitCount);
            view.BeginPointer(away, 0, 0, Vector3.zero);
            Assert.Equal((army[0].id, false), (view.SelectedId, view.Hiring));
            view.ClearSelection(); view.Watch(5); view.Tilt = 60;
            Assert.Equal((-1, 0), (view.SelectedId, view.WatchedSeat));
            view.ResetCamera();
            Assert.Equal(48f, view.Tilt);
            session.Send(new GameCommand { action = "ready" });
            // Waits for the battle phase and for more than the two placed units to be visible.
            Until(() => session.State.phase == MatchPhase.Battle && view.VisibleUnitCount > 2);
            for (int i = 0; i < 30; i++) PlayerLoop.Frame();
            var fighter = session.State.fighters.Find(f => f.hp > 0);
            var body = GameObject.Find("Unit " + fighter.id).transform.position;
            // Aims one unit above the fighter's recorded position before projecting it through the
            // world camera.
            view.SelectCombatant(view.WorldCamera.WorldToScreenPoint(body + Vector3.up));
            Assert.Equal(fighter.id, view.SelectedId);
            session.Leave();
        }
    }
}
