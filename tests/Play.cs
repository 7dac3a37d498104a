using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is one static scene: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the example's scene the way the typed commands do.</summary>
public static class Play
{
    /// <summary>A new scene after the opening, with the given settings commands, saves in a fresh folder.</summary>
    public static CurlingScene Match(params string[] settings)
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "curling-test-" + Guid.NewGuid()));
        var scene = new CurlingScene();
        scene.Wait(5);
        scene.Do(settings);
        scene.Do("click SettingsOKButton");
        return scene;
    }

    /// <summary>Runs commands; each must be taken.</summary>
    public static void Do(this CurlingScene scene, params string[] commands)
    {
        foreach (var c in commands) Assert.Equal("", scene.Run(c));
    }

    public static void Throw(this CurlingScene scene, float force, float direction = 0f)
    {
        scene.Do("click PrepareButton", $"set LaunchForceSlider {force}", $"set directionSlider {direction}", "click ShotButton");
        scene.Rest();
    }

    public static void Rest(this CurlingScene scene)
    {
        for (int i = 0; i < 60 * 60 && scene.Stones.CurrentGameState == StoneManager.GameState.Throwing; i++) scene.Frame();
        Assert.NotEqual(StoneManager.GameState.Throwing, scene.Stones.CurrentGameState);
    }

    public static bool Shown(this CurlingScene scene, string name) => scene.Get<GameObject>(name).activeInHierarchy;
    public static bool Usable(this CurlingScene scene, string name) => scene.Get<Selectable>(name).interactable;
    public static float Value(this CurlingScene scene, string name) => scene.Get<Slider>(name).value;
    public static string Text(this CurlingScene scene, string name) => scene.Get<TMPro.TextMeshProUGUI>(name).text;
    public static Vector3 Stone(this CurlingScene scene, int index) => scene.Stones.StonesInPlay[index].transform.position;
}
