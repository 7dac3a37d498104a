/*
 * Checks the UI through Play's typed commands: clicks, slider sets and pad actions, with time
 * advanced by Wait. Each pad move is a hold followed by a hold at 0 0, which releases it before
 * the next move. A highlight is checked by the button image colour matching UI.SelectedColor, and
 * panels by being active in the hierarchy.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UiTests
{
    [Fact]
    public void TitleFadesInThenSettingsShowWhileInputIsLocked()
    {
        // The scene is built directly rather than through Play.Match, so the opening can be
        // observed.
        var s = new CurlingScene();
        s.Wait(0.75f);
        // At 0.75 s the title is partly faded in, with alpha near 0.5.
        Assert.InRange(s.Get<GameObject>("TitlePanel").GetComponent<CanvasGroup>().alpha, 0.45f, 0.55f);
        s.Do("hold moveAction 0 1");
        s.Wait(1f);
        // The held move has not changed the force slider from 3 while input is locked.
        Assert.Equal(3f, s.Value("LaunchForceSlider"));
        Assert.Equal("PrepareButton: not interactable", s.Run("click PrepareButton"));
        // Settings are still hidden 4.35 s in (0.75 + 1 + 2.6) and shown 0.2 s later.
        s.Wait(2.6f);
        Assert.False(s.Shown("SettingsPanel"));
        s.Wait(0.2f);
        Assert.True(s.Shown("SettingsPanel"));
        Assert.Equal(1f, s.Get<GameObject>("TitlePanel").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void VolumeBySlidersAndByPad()
    {
        var s = Play.Match();
        s.Do("click VolumeOpenButton", "set BGMVolumeSlider 0.3", "set SEVolumeSlider 0.2");
        Assert.Equal(0.3f, AudioManager.Instance.bgmSource.volume);
        Assert.Equal(0.2f, AudioManager.Instance.seVolume);
        s.Do("click VolumeCloseButton");

        // Leave the menu's highlight on Concede, so that a stray menu confirm would show.
        s.Do("press menuToggleAction", "hold navigateAction 0 -1", "hold navigateAction 0 0", "hold navigateAction 0 -1", "hold navigateAction 0 0", "press menuToggleAction");
        s.Do("press volumeToggleAction", "hold volumeControlAction 1 0");
        s.Wait(0.2f);
        // Holding right for 0.2 s raises BGM from 0.3 to about 0.4.
        Assert.InRange(AudioManager.Instance.bgmVolume, 0.38f, 0.42f);
        // Down moves to the SE row and left lowers it from 0.2 to about 0.1.
        s.Do("hold volumeControlAction 0 -1", "hold volumeControlAction -1 0");
        s.Wait(0.2f);
        Assert.InRange(AudioManager.Instance.seVolume, 0.08f, 0.1f);
        // Confirm closes the volume panel; a hidden Concede panel shows the menu did not take the
        // confirm.
        s.Do("hold volumeControlAction 0 0", "press confirmAction");
        Assert.False(s.Shown("VolumeSettingsPanel"));
        Assert.False(s.Shown("ConcedePanel"));
    }

    [Fact]
    public void MenuByButtonsAndByPad()
    {
        var s = Play.Match();
        s.Do("click MenuOpenButton");
        Assert.True(s.Shown("MenuPanel"));
        s.Do("click MenuCloseButton", "press menuToggleAction");
        Assert.True(s.Shown("MenuPanel"));
        // Three steps down reach the volume button.
        for (int i = 0; i < 3; i++) s.Do("hold navigateAction 0 -1", "hold navigateAction 0 0");
        Assert.Equal(s.UI.SelectedColor, s.Get<Button>("VolumeOpenButton").image.color);
        s.Do("press confirmAction");
        Assert.True(s.Shown("VolumeSettingsPanel"));
        Assert.True(s.Shown("MenuPanel"));
        // One step up from the volume button reaches Concede, whose panel replaces the menu.
        s.Do("press confirmAction", "hold navigateAction 0 1", "hold navigateAction 0 0", "press confirmAction");
        Assert.True(s.Shown("ConcedePanel"));
        Assert.False(s.Shown("MenuPanel"));

        // Right highlights OK; left and confirm take the other choice, which closes the panel.
        s.Do("hold navigateAction 1 0", "hold navigateAction 0 0");
        Assert.Equal(s.UI.SelectedColor, s.Get<Button>("ConcedeOKButton").image.color);
        s.Do("hold navigateAction -1 0", "hold navigateAction 0 0", "press confirmAction");
        Assert.False(s.Shown("ConcedePanel"));

        // Not while a stone is thrown (the menu's close refreshes the controls that the cancel left locked).
        s.Do("press menuToggleAction", "press menuToggleAction", "click PrepareButton", "click ShotButton", "press menuToggleAction");
        Assert.False(s.Shown("MenuPanel"));
    }

    [Fact]
    public void QuitAsksFirst()
    {
        var s = Play.Match();
        bool quit = false;
        // Set from Application.quitting, the flag records whether the quit actually ran.
        Application.quitting += () => quit = true;
        s.Do("click QuitButton");
        Assert.True(s.Shown("QuitConfirmPanel"));
        s.Do("click QuitConfirmCancelButton");
        Assert.False(s.Shown("QuitConfirmPanel"));
        Assert.False(quit);
        s.Do("click QuitButton", "click QuitConfirmOKButton");
        Assert.True(quit);
    }

    [Fact]
    public void EvolutionLocksInputAndHidesTheFgzIndicator()
    {
        var s = Play.Match();
        Assert.True(s.Shown("FGZIndicatorPanel"));
        s.Stones.evolutionManager.isEvolutionActive = true;
        s.Do("press menuToggleAction", "click PrepareButton", "press rotateLeftAction");
        Assert.False(s.Shown("MenuPanel"));
        Assert.False(s.Shown("FGZIndicatorPanel"));
        // With evolution active the speed is positive after the press, while the same press after
        // the flag clears makes it negative.
        Assert.True(s.Stones.currentRotationSpeed > 0);
        s.Stones.evolutionManager.isEvolutionActive = false;
        s.Do("press rotateLeftAction");
        Assert.True(s.Stones.currentRotationSpeed < 0);
    }
}
