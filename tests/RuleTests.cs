/*
 * Checks the match rules by setting up positions and asserting the manager's state, next team,
 * stone count and scores. Loaded starts a match and overwrites its stones and counters with a save
 * record. The other tests throw real stones with fixed force and direction and rely on them
 * landing the same way each run.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using State = StoneManager.GameState;
using Team = StoneController.Team;

public class RuleTests
{
    /// <summary>A match loaded with these stones and the given stones thrown, the next team to throw.</summary>
    private static CurlingScene Loaded(int thrown, Team next, params (Team team, float x, float z)[] stones)
    {
        var s = Play.Match();
        // With eight stones a team an end has sixteen throws, so thrown = 15 leaves only the end's
        // last stone; stones sit on the ice at y 0.
        s.Stones.LoadMatch(new SaveLoadManager.SaveData
        {
            maxStonesPerTeam = 8, maxEnds = 2, currentEnd = 1, totalStonesThrown = thrown, nextTeam = (int)next,
            stones = stones.Select(t => new SaveLoadManager.StoneData { team = (int)t.team, position = new Vector3(t.x, 0, t.z) }).ToList()
        });
        return s;
    }

    [Fact]
    public void ScoringCountsTheNearestTeamsStonesInsideTheOthersNearest()
    {
        const float tee = 28.35f;
        // Offsets are distances from the tee. In case two, Red's 0.1 stone is the only one nearer
        // than Yellow's 0.5, so Red scores 1. In case four, Red's 1.96 stone just beats Yellow's
        // 1.99. In case one, stones 3.35 and 2.2 away score nothing.
        var cases = new (int red, int yellow, (Team, float, float)[] stones)[]
        {
            (0, 0, new[] { (Team.Red, 0f, 25f), (Team.Yellow, 2.2f, tee) }),
            (1, 0, new[] { (Team.Red, 0.1f, tee), (Team.Yellow, 0.5f, tee), (Team.Red, 1f, tee) }),
            (0, 2, new[] { (Team.Yellow, 0f, tee + 0.3f), (Team.Yellow, 0.6f, tee), (Team.Red, 0f, tee - 1.2f) }),
            (2, 0, new[] { (Team.Red, 0.3f, tee), (Team.Red, -1.96f, tee), (Team.Yellow, -1.99f, tee) }),
        };
        foreach (var c in cases)
        {
            var s = Loaded(15, Team.Yellow, c.stones);
            s.Throw(1f); // the end's last stone stops short and leaves play
            Assert.Equal((c.red, c.yellow), (s.Stones.RedTotalScore, s.Stones.YellowTotalScore));
        }
    }

    [Fact]
    public void GuardKnockedOutOfTheFreeGuardZone()
    {
        var s = Play.Match();
        // Red's guard; its position is kept to check that it is put back.
        s.Throw(2.8f, -0.3f);
        var guard = s.Stone(0);
        s.Throw(3.3f, -0.3f);
        Assert.Equal(State.FGZViolation, s.Stones.CurrentGameState);
        Assert.True(s.Shown("FGZPanel"));
        // Undo takes back Yellow's throw: one stone thrown, Yellow to throw again.
        s.Do("click FGZUndoButton");
        Assert.Equal((State.ReadyToPrepare, 1, Team.Yellow), (s.Stones.CurrentGameState, s.Stones.TotalStonesThrown, s.Stones.CurrentTeam));
        s.Throw(3.3f, -0.3f);
        // Accepting restores the guard and removes the thrown stone, yet still counts the throw
        // and passes the turn.
        s.Do("click FGZOkButton");
        Assert.False(s.Shown("FGZPanel"));
        Assert.Equal((State.ReadyToPrepare, 2, Team.Red), (s.Stones.CurrentGameState, s.Stones.TotalStonesThrown, s.Stones.CurrentTeam));
        Assert.Equal(guard, s.Stone(0));
        Assert.Single(s.Stones.StonesInPlay);
    }

    [Fact]
    public void CentreGuardTickedOffTheCentreLine()
    {
        var s = Play.Match();
        s.Throw(2.8f, -0.3f);
        var guard = s.Stone(0);
        s.Throw(3f, -0.2f);
        Assert.Equal(State.NoTickViolation, s.Stones.CurrentGameState);
        Assert.True(s.Shown("NoTickPanel"));
        var ticked = s.Stone(0);
        s.Do("hold navigateAction -1 0", "hold navigateAction 0 0", "press confirmAction"); // Undo -> Continue
        Assert.Equal((State.ReadyToPrepare, Team.Red, ticked), (s.Stones.CurrentGameState, s.Stones.CurrentTeam, s.Stone(0)));

        // Relocate and its undo take back Yellow's throw so that it can be repeated and ruled on.
        s.Do("click RelocateButton", "click UndoOKButton");
        s.Throw(3f, -0.2f);
        s.Do("click NoTickOkButton");
        Assert.Equal((State.ReadyToPrepare, 2, guard), (s.Stones.CurrentGameState, s.Stones.TotalStonesThrown, s.Stone(0)));
        Assert.Single(s.Stones.StonesInPlay);
    }

    [Fact]
    public void NoRuleForOwnStonesStonesOutsideTheZoneOrTheSixthStone()
    {
        // A predicted rest point is used as a target spot outside the zone.
        var inHouse = StoneController.PredictRest(Vector3.zero, 3f, -0.3f, 1f, 1f);
        // The cases are Red's own stone with Red to throw, a Yellow takeout of a stone at that
        // spot, and a takeout as the sixth stone, since five are already thrown.
        var cases = new (int thrown, Team next, float x, float z)[] { (2, Team.Red, 0.02f, 24.49f), (1, Team.Yellow, inHouse.x, inHouse.z), (5, Team.Yellow, 0.02f, 24.49f) };
        foreach (var c in cases)
        {
            var s = Loaded(c.thrown, c.next, (Team.Red, c.x, c.z));
            s.Throw(4.5f, -0.3f);
            Assert.Equal(State.ReadyToPrepare, s.Stones.CurrentGameState);
            Assert.Equal(c.next, Assert.Single(s.Stones.StonesInPlay).team); // the target left play
        }
    }
}
