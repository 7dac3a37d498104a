/*
 * Plays whole matches through the scripted Play and CurlingScene helpers, which set sliders, click
 * buttons and run frames. The tests check the AI's own turn, the aim of the level-one AI, and
 * saving and loading a game, reading StoneManager state and the UI panels. Each test builds its
 * own match and reads results only after its commands and waits have run.
 */
using UnityEngine;
using Xunit;
using State = StoneManager.GameState;
using Team = StoneController.Team;

public class AiAndSaveTests
{
    [Fact]
    public void AiPlaysItsTurnWhileTheControlsStayLocked()
    {
        // With these settings the AI throws the first stone, the red one, so the match opens at
        // the launch stage with the player's controls locked.
        var s = Play.Match("set OpponentTypeSlider 0", "set AITeamSlider 0");
        Assert.Equal(State.ReadyToLaunch, s.Stones.CurrentGameState);
        Assert.False(s.Usable("ShotButton") || s.Usable("PrepareButton") || s.Usable("LaunchForceSlider"));
        s.Wait(2.5f);
        s.Rest();
        Assert.Equal((State.ReadyToPrepare, 1, Team.Yellow), (s.Stones.CurrentGameState, s.Stones.TotalStonesThrown, s.Stones.CurrentTeam));
        Assert.True(s.Usable("PrepareButton"));
        // The allowed distance is the house radius plus one stone radius, so a stone that only
        // touches the edge of the house passes.
        Assert.InRange(Vector3.Distance(s.Stone(0), s.Stones.TeePosition), 0f, s.Stones.HouseRadius + StoneController.Radius);
        Assert.Equal(3f, s.Stones.currentLaunchForce); // the human's aim is kept
    }

    [Fact]
    public void LevelOneAiDrawsAlwaysRestInTheHouse()
    {
        var s = Play.Match();
        var ai = Object.FindFirstObjectByType<AIManager>();
        // The shot is aimed afresh on each pass and its predicted resting point is checked with a
        // friction scale of 1, so one lucky aim cannot pass the test.
        for (int i = 0; i < 20; i++)
        {
            ai.AimShot(s.Stones);
            var rest = StoneController.PredictRest(s.Stones.StoneSpawnPosition, s.Stones.currentLaunchForce, s.Stones.currentLaunchDirectionX, s.Stones.currentRotationSpeed, 1f);
            Assert.InRange(Vector3.Distance(rest, s.Stones.TeePosition), 0f, s.Stones.HouseRadius + StoneController.Radius);
        }
    }

    [Fact]
    public void SaveThenLoadRestoresTheMatch()
    {
        // With one stone a side, end one goes to red 1–0, then red's stone in end two is saved
        // before yellow's throw closes that end.
        var s = Play.Match("set StoneCountSlider 1", "set EndCountSlider 3");
        s.Throw(3f);
        s.Throw(2f);
        s.Do("click NextEndOKButton");
        s.Throw(2.8f, -0.3f);
        var saved = s.Stone(0);
        s.Do("click SaveButton");
        Assert.Equal("ゲームをセーブしました", s.Text("MessageText"));
        s.Throw(3f);
        Assert.Equal(State.EndState, s.Stones.CurrentGameState);
        s.Do("click LoadButton");
        Assert.True(s.Shown("LoadGamePanel"));
        s.Do("click LoadGameOKButton");
        Assert.False(s.Shown("LoadGamePanel"));
        var sm = s.Stones;
        Assert.Equal((State.ReadyToPrepare, 2, 1, 0, 1, Team.Yellow), (sm.CurrentGameState, sm.CurrentEnd, sm.RedTotalScore, sm.YellowTotalScore, sm.TotalStonesThrown, sm.CurrentTeam));
        // Vector3 equality is exact here, so loading must put the stone back on the very position
        // it had when saved.
        Assert.Equal(saved, Assert.Single(sm.StonesInPlay).transform.position);
        Assert.True(s.Usable("PrepareButton"));
    }

    [Fact]
    public void LoadWithNoSaveSaysSo()
    {
        var s = Play.Match();
        s.Do("click LoadButton");
        Assert.Equal("セーブデータがありません", s.Text("LoadGameInfoText"));
        Assert.False(s.Usable("LoadGameOKButton"));
        s.Do("click LoadGameCancelButton");
        Assert.False(s.Shown("LoadGamePanel"));
        Assert.True(s.Usable("PrepareButton"));
    }
}
