/*
 * Plays matches through the scripted scene helpers and checks each stage of play: the settings
 * screen by slider and by pad, preparing and aiming a stone, throws that knock or leave play, the
 * guide line, scoring and the next end, victory, rematch and exit, conceding, undo, the free guard
 * zone indicator, the camera's house view and the ranking panel. Each test starts a fresh match
 * and asserts on StoneManager, UI texts, panel visibility and camera position.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Team = StoneController.Team;

public class MatchTests
{
    [Fact]
    public void SettingsThenOkStartsTheMatch()
    {
        // The opponent type slider is left as it is, so the AI team is set to yellow while
        // IsAIOpponent stays false.
        var s = Play.Match("set StoneCountSlider 3", "set EndCountSlider 2", "set DifficultySlider 1", "set AITeamSlider 1", "set AILevelSlider 0");
        var sm = s.Stones;
        Assert.Equal((3, 2, true, false, Team.Yellow), (sm.MaxStonesPerTeam, sm.MaxEnds, sm.IsEasyMode, sm.IsAIOpponent, sm.AITeam));
        Assert.Equal(0, Object.FindFirstObjectByType<AIManager>().AILevel);
        Assert.False(s.Shown("SettingsPanel") || s.Shown("TitlePanel"));
        Assert.True(AudioManager.Instance.bgmSource.isPlaying);
        Assert.Same(AudioManager.Instance.gameBGM, AudioManager.Instance.bgmSource.clip);
        var icons = s.Get<GameObject>("RedStoneIconPanel").transform;
        // Only active icons are counted: three after choosing three stones a side, and one fewer
        // once red has thrown.
        Assert.Equal(3, Enumerable.Range(0, icons.childCount).Count(i => icons.GetChild(i).gameObject.activeSelf));
        Assert.Equal("第1エンド：赤の先攻です。準備ボタンを押してください", s.Text("MessageText"));
        s.Throw(1f);
        Assert.Equal(2, Enumerable.Range(0, icons.childCount).Count(i => icons.GetChild(i).gameObject.activeSelf));
    }

    [Fact]
    public void SettingsByPad()
    {
        var s = new CurlingScene();
        s.Wait(5);
        // Each push is followed by a neutral hold, so it counts as a single step: left, down, left
        // changes the first slider, moves to the second and changes it.
        s.Do("hold navigateAction -1 0", "hold navigateAction 0 0", "hold navigateAction 0 -1", "hold navigateAction 0 0", "hold navigateAction -1 0", "hold navigateAction 0 0");
        Assert.Equal((7, 7), (s.Stones.MaxStonesPerTeam, s.Stones.MaxEnds));
        // Five more steps down bring the focus to the OK button, which then shows the selected
        // colour.
        for (int i = 0; i < 5; i++) s.Do("hold navigateAction 0 -1", "hold navigateAction 0 0");
        Assert.Equal(s.UI.SelectedColor, s.UI.SettingsOKButton.image.color);
        s.Do("press confirmAction");
        Assert.False(s.Shown("SettingsPanel"));
    }

    [Fact]
    public void PrepareSetsTheStoneAndUnlocksTheThrow()
    {
        var s = Play.Match();
        Assert.False(s.Usable("ShotButton"));
        s.Do("click PrepareButton");
        Assert.Equal(StoneManager.GameState.ReadyToLaunch, s.Stones.CurrentGameState);
        Assert.Equal(s.Stones.StoneSpawnPosition, s.Stone(0));
        Assert.True(s.Usable("ShotButton") && s.Usable("LaunchForceSlider") && s.Usable("directionSlider") && s.Usable("LeftRotationButton"));
    }

    [Fact]
    public void AimBySliderStickDragAndRotation()
    {
        var s = Play.Match();
        var sm = s.Stones;
        s.Do("click PrepareButton", "set LaunchForceSlider 3.2");
        Assert.Equal(3.2f, sm.currentLaunchForce);
        s.Do("hold moveAction 0 1");
        s.Wait(0.5f);
        s.Do("hold moveAction 0 0");
        // The force rose by 0.45 to 0.55 over half a second of holding up, so the stick raises it
        // by roughly 1 per second.
        Assert.InRange(sm.currentLaunchForce, 3.65f, 3.75f);
        s.Do("drag 100 0");
        // A drag of 100 pixels gives a direction of 0.25, that is 0.0025 per pixel.
        Assert.Equal(0.25f, sm.currentLaunchDirectionX, 3);
        s.Do("click LeftRotationButton");
        Assert.True(sm.currentRotationSpeed < 0);
        s.Do("press rotateRightAction");
        Assert.True(sm.currentRotationSpeed > 0);
    }

    [Fact]
    public void ThrowsRestKnockAndLeavePlay()
    {
        var s = Play.Match();
        s.Throw(3f);
        Assert.Equal((StoneManager.GameState.ReadyToPrepare, Team.Yellow), (s.Stones.CurrentGameState, s.Stones.CurrentTeam));
        var red = s.Stone(0);
        // A force of 3 on a straight line leaves red resting between 27.5 and 29 along z.
        Assert.InRange(red.z, 27.5f, 29f);
        s.Throw(3f); // the same path: it runs into the red stone
        // The hit pushes red more than 0.2 further on, while yellow stops short of where red had
        // been.
        Assert.True(s.Stone(0).z > red.z + 0.2f);
        Assert.True(s.Stone(1).z < red.z);
        s.Throw(5f); // past the back line
        s.Throw(2f); // short of the far hog line
        // Of four stones thrown, the long one and the short one are out of play, so two stones
        // remain.
        Assert.Equal(2, s.Stones.StonesInPlay.Count);
        Assert.Equal(4, s.Stones.TotalStonesThrown);
    }

    [Fact]
    public void GuideEndsWhereTheStoneStops()
    {
        var s = Play.Match();
        var line = s.Get<LineRenderer>("lineRenderer");
        s.Do("click PrepareButton");
        // Straight after preparing, the guide has no points yet.
        Assert.Equal(0, line.positionCount);
        // The difficulty is changed directly during the match so that the guide draws when the aim
        // changes next.
        s.UI.DifficultySlider.value = 1;
        s.Do("set directionSlider -0.4", "click LeftRotationButton");
        var end = line.GetPosition(line.positionCount - 1);
        s.Do("click ShotButton");
        s.Rest();
        // The comparison is exact, so the last point of the guide must equal the stone's resting
        // position.
        Assert.Equal(end, s.Stone(0));
    }

    [Fact]
    public void EndIsScoredThenTheNextEndStarts()
    {
        var s = Play.Match("set StoneCountSlider 1", "set EndCountSlider 2");
        s.Throw(3f);
        s.Throw(2f);
        Assert.Equal(StoneManager.GameState.EndState, s.Stones.CurrentGameState);
        Assert.True(s.Shown("NextEndPanel"));
        // Red's stone at force 3 rests in the house and yellow's at force 2 stops short, so red
        // takes the end 1–0.
        Assert.Equal((1, 0), (s.Stones.RedTotalScore, s.Stones.YellowTotalScore));
        // One frame is run before the scoreboard text is read.
        s.Frame();
        Assert.Contains("赤 1 ー 0 黄", s.Text("ScoreboardText"));
        s.Do("click NextEndOKButton");
        Assert.Equal((2, 0, StoneManager.GameState.ReadyToPrepare), (s.Stones.CurrentEnd, s.Stones.StonesInPlay.Count, s.Stones.CurrentGameState));
        Assert.Equal("第2エンド：赤の先攻です。準備ボタンを押してください", s.Text("MessageText"));
    }

    [Fact]
    public void MatchEndVictoryRematchAndExit()
    {
        var s = Play.Match("set StoneCountSlider 1", "set EndCountSlider 1");
        // This time red's stone is the short one and yellow's counts, so yellow wins the one-end
        // match 1–0.
        s.Throw(2f);
        s.Throw(3f);
        Assert.True(s.Shown("VictoryPanel"));
        Assert.Equal("黄 の勝利！\n赤 0ー1 黄", s.Text("WinnerText"));
        var particle = s.Get<ParticleSystem>("victoryParticle");
        Assert.True(particle.isPlaying);
        Assert.Equal(s.UI.yellowTeamColor, particle.main.startColor.colorMin);
        Assert.Same(AudioManager.Instance.victoryBGM, AudioManager.Instance.bgmSource.clip);
        bool quit = false;
        Application.quitting += () => quit = true;
        // Exit calls Application.Quit, which raises quitting, and Rematch then returns to the
        // settings screen with the scores reset.
        s.Do("click ExitButton", "click RematchButton");
        Assert.True(quit);
        Assert.True(s.Shown("SettingsPanel"));
        Assert.False(s.Shown("VictoryPanel") || particle.isPlaying);
        Assert.Equal((0, 0, 1, 0), (s.Stones.RedTotalScore, s.Stones.YellowTotalScore, s.Stones.CurrentEnd, s.Stones.StonesInPlay.Count));
    }

    [Fact]
    public void ConcedeEndsTheMatch()
    {
        var s = Play.Match("set StoneCountSlider 1", "set EndCountSlider 2");
        s.Throw(3f);
        s.Throw(2f);
        // Conceding is tried in end two, after the first end has been scored and closed.
        s.Do("click NextEndOKButton", "click ConcedeButton");
        Assert.True(s.Shown("ConcedePanel"));
        s.Do("click ConcedeOKButton");
        Assert.Equal("コンシードにより試合終了", s.Text("MessageText"));
        Assert.True(s.Shown("VictoryPanel"));
        Assert.Equal(Object.FindFirstObjectByType<CameraController>().concedeViewPosition, Object.FindFirstObjectByType<CameraController>().transform.position);
    }

    [Fact]
    public void UndoPutsTheStonesBack()
    {
        var s = Play.Match("set StoneCountSlider 1");
        s.Throw(3f);
        var red = s.Stone(0);
        // Yellow's stone runs the same path into red, and the end closes with red scoring 1.
        s.Throw(3f);
        Assert.Equal(StoneManager.GameState.EndState, s.Stones.CurrentGameState);
        Assert.Equal(1, s.Stones.RedTotalScore);
        s.Do("click RelocateButton");
        Assert.True(s.Shown("UndoConfirmPanel"));
        s.Do("click UndoOKButton");
        // Undo returns to the moment before yellow's throw: one stone thrown, yellow to play and
        // red's point taken back.
        Assert.Equal((StoneManager.GameState.ReadyToPrepare, 1, Team.Yellow, 0), (s.Stones.CurrentGameState, s.Stones.TotalStonesThrown, s.Stones.CurrentTeam, s.Stones.RedTotalScore));
        Assert.Equal(red, s.Stone(0));
        Assert.Single(s.Stones.StonesInPlay);
    }

    [Fact]
    public void FgzIndicatorForTheFirstFiveStonesWithNoPanelOpen()
    {
        var s = Play.Match();
        Assert.True(s.Shown("FGZIndicatorPanel"));
        s.Do("click MenuOpenButton");
        Assert.False(s.Shown("FGZIndicatorPanel"));
        s.Do("click MenuCloseButton");
        // After four stones the indicator still shows, because the next stone is the fifth; once
        // that one is thrown it goes.
        for (int i = 0; i < 4; i++) s.Throw(1f);
        Assert.True(s.Shown("FGZIndicatorPanel"));
        s.Throw(1f);
        Assert.False(s.Shown("FGZIndicatorPanel"));
    }

    [Fact]
    public void CentreCheckTogglesTheHouseView()
    {
        var s = Play.Match();
        var cam = Object.FindFirstObjectByType<CameraController>();
        s.Do("click CenterCheckButton");
        Assert.Equal(cam.houseViewPosition, cam.transform.position);
        s.Do("click CenterCheckButton");
        Assert.Equal(cam.throwViewPosition, cam.transform.position);
        // House view is switched on and then the stone is prepared, which brings the camera back
        // to the throw view.
        s.Do("click CenterCheckButton", "click PrepareButton");
        Assert.Equal(cam.throwViewPosition, cam.transform.position);
    }

    [Fact]
    public void RankListsTheHouseNearestFirst()
    {
        var s = Play.Match();
        s.Throw(2.97f);
        s.Throw(3.02f, -0.3f);
        s.Do("click RankButton");
        // The distances follow the order of StonesInPlay, red first, so d[1] is yellow's stone,
        // which the curl brought nearer the tee.
        var d = s.Stones.StonesInPlay.Select(st => Vector3.Distance(st.transform.position, s.Stones.TeePosition)).ToArray();
        Assert.True(d[1] < d[0]);
        // The nearer yellow stone is listed first, with distances given to two decimals.
        Assert.Equal($"1. 黄 {d[1]:F2}m\n2. 赤 {d[0]:F2}m", s.Text("RankText"));
        s.Do("click RankButton");
        Assert.False(s.Shown("RankPanel"));
    }
}
