// The host's part: builds the scene that Unity's scene file would hold, runs frames and the typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The constructor wires every object and runs one frame; after that the host calls Run for each
/// typed line. Every frame that Run, Wait and Frame run is one EngineLoop.Step of FrameTime, so
/// commands and waiting share one clock.
/// </summary>
public class CurlingScene
{
    /// <summary>
    /// Fixed frame length in seconds. Wait turns seconds into a count of these frames, so wait 0.5
    /// runs 30 frames.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>Each panel and the controls that lie on it; everything else lies on the game view.</summary>
    private static readonly Dictionary<string, string> PanelChildren = new Dictionary<string, string>
    {
        ["SettingsPanel"] = "StoneCountSlider EndCountSlider DifficultySlider StoneCountText EndCountText OpponentTypeSlider AITeamSlider AILevelSlider SettingsOKButton",
        ["VolumeSettingsPanel"] = "BGMVolumeSlider SEVolumeSlider VolumeCloseButton",
        ["NextEndPanel"] = "NextEndOKButton",
        ["VictoryPanel"] = "WinnerText RematchButton ExitButton victoryParticle",
        ["ConcedePanel"] = "ConcedeOKButton ConcedeCancelButton",
        ["UndoConfirmPanel"] = "UndoOKButton UndoCancelButton",
        ["FGZPanel"] = "FGZOkButton FGZUndoButton",
        ["NoTickPanel"] = "NoTickMessageText NoTickOkButton NoTickContinueButton NoTickUndoButton",
        ["QuitConfirmPanel"] = "QuitConfirmOKButton QuitConfirmCancelButton",
        ["MenuPanel"] = "MenuCloseButton",
        ["MessagePanel"] = "MessageText",
        ["LoadGamePanel"] = "LoadGameInfoText LoadGameOKButton LoadGameCancelButton",
        ["RankPanel"] = "RankText",
        ["ScoreboardPanel"] = "ScoreboardText",
    };

    /// <summary>Slider ranges as the inspector sets them (min, max, whole numbers).</summary>
    private static readonly Dictionary<string, (float min, float max, bool whole)> SliderRanges = new Dictionary<string, (float, float, bool)>
    {
        // Only these four sliders get a range here; any other slider keeps the range the Slider
        // component starts with.
        ["LaunchForceSlider"] = (1f, 5f, false),
        ["directionSlider"] = (-1f, 1f, false),
        ["StoneCountSlider"] = (1f, 8f, true),
        ["EndCountSlider"] = (1f, 10f, true),
    };

    /// <summary>
    /// Field types for which the constructor makes a fresh GameObject carrying that component; a
    /// field of any other component type is left null.
    /// </summary>
    private static readonly Type[] MadeComponents = { typeof(Button), typeof(Slider), typeof(TextMeshProUGUI), typeof(ParticleSystem), typeof(AudioSource), typeof(LineRenderer) };

    /// <summary>
    /// Every object the constructor made, keyed by the field name it was made for. The commands,
    /// Show and the panel parenting look names up here, and an unknown name throws
    /// KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<string, Object> Named = new Dictionary<string, Object>();
    public readonly GameUIManager UI;
    public readonly StoneManager Stones;

    public CurlingScene()
    {
        EngineLoop.Reset();
        // Only the scripts in this array get their empty public fields filled. UI and Stones are
        // assigned inside the initializer so the host can reach them.
        var scripts = new MonoBehaviour[]
        {
            UI = Add<GameUIManager>(), Stones = Add<StoneManager>(), Add<TrajectoryPredictor>(), Add<SaveLoadManager>(),
            Add<CameraController>(), Add<ScoreboardManager>(), Add<AudioManager>(), Add<AIManager>(), Add<EvolutionManager>(),
        };
        // The EventSystem is added, but its fields are not filled.
        Add<EventSystem>();

        // Every empty field for a scene object gets a new object named after the field.
        foreach (var script in scripts)
            foreach (var field in script.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Fields that already hold a value are kept. A value-type field such as an int or
                // a Vector3 boxes to a non-null object, so it is never replaced.
                if (field.GetValue(script) != null) continue;
                Type t = field.FieldType;
                // A name seen on an earlier script reuses the same object, so two scripts with a
                // field of the same name share one scene object.
                if (!Named.TryGetValue(field.Name, out var made))
                {
                    // Fields of other types, such as StoneManager.predictor, are skipped here; the
                    // shown scripts fill those references in their own Start through
                    // FindFirstObjectByType.
                    if (t == typeof(GameObject)) made = new GameObject(field.Name);
                    else if (MadeComponents.Contains(t)) made = new GameObject(field.Name).AddComponent(t);
                    else if (t == typeof(InputActionReference) || t == typeof(AudioClip)) made = (Object)Activator.CreateInstance(t);
                    else continue;
                    // Objects made with Activator would otherwise carry no name, and Show and
                    // Refusal print these names.
                    made.name = field.Name;
                    Named[field.Name] = made;
                }
                field.SetValue(script, made);
            }

        // Each listed control is parented under its panel, so hiding the panel makes the control
        // inactive in hierarchy, which Refusal and Show test. Every name listed here must be in
        // Named, or the constructor throws.
        foreach (var panel in PanelChildren)
            foreach (var child in panel.Value.Split(' '))
                Transform(child).SetParent(Transform(panel.Key));
        foreach (var range in SliderRanges)
        {
            // The cast throws InvalidCastException if the name was made for a field of another
            // type.
            var slider = (Slider)Named[range.Key];
            slider.minValue = range.Value.min;
            slider.maxValue = range.Value.max;
            slider.wholeNumbers = range.Value.whole;
        }
        // Each of these names must already be in Named from some script's Button field, or the
        // lookup throws.
        UI.menuButtons = new[] { "SaveButton", "LoadButton", "ConcedeButton", "VolumeOpenButton", "QuitButton" }.Select(n => (Button)Named[n]).ToArray();
        // Runs one frame after all wiring is done and before the first command.
        Frame();
    }

    /// <summary>
    /// Each script sits on its own GameObject named after its type.
    /// </summary>
    private static T Add<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// Named holds either GameObjects or components, and both lead to a Transform.
    /// </summary>
    private Transform Transform(string name) => Named[name] is GameObject g ? g.transform : ((Component)Named[name]).transform;

    public void Frame() => EngineLoop.Step(FrameTime);

    public void Wait(float seconds)
    {
        // Rounds to the nearest frame count: 1 second gives 60 frames, 0.005 seconds gives 0, and
        // a negative time runs nothing.
        for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
    }

    /// <summary>Runs one typed command; a command that changes something is followed by one frame.</summary>
    public string Run(string line)
    {
        // Repeated spaces are ignored, so a blank or all-space line returns an empty string
        // without running a frame.
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        try
        {
            switch (w[0])
            {
                case "click":
                    var button = Get<Button>(w[1]);
                    // A hidden or non-interactable button is refused with a message, and no frame
                    // runs.
                    string why = Refusal(button);
                    if (why != null) return why;
                    button.onClick.Invoke();
                    break;
                case "set":
                    var slider = Get<Slider>(w[1]);
                    string refusal = Refusal(slider);
                    if (refusal != null) return refusal;
                    // The Slider setter clamps to the slider's range and rounds when wholeNumbers
                    // is set, so set StoneCountSlider 9.6 leaves 8. Its value-changed listeners
                    // run when the value changes.
                    slider.value = Number(w[2]);
                    break;
                case "press":
                    // press and hold do no Refusal check.
                    Get<InputActionReference>(w[1]).action.Press();
                    break;
                case "hold":
                    Get<InputActionReference>(w[1]).action.Hold(new Vector2(Number(w[2]), Number(w[3])));
                    break;
                case "drag":
                    // Presses at a fixed point, runs a frame, moves by the given offset and runs a
                    // frame, then releases. The frame after the switch sees the button up, so a
                    // drag takes three frames.
                    var mouse = Mouse.current;
                    var from = new Vector2(400, 300);
                    mouse.position.SetValue(from);
                    mouse.leftButton.SetPressed(true);
                    Frame();
                    mouse.position.SetValue(from + new Vector2(Number(w[1]), Number(w[2])));
                    Frame();
                    mouse.leftButton.SetPressed(false);
                    break;
                case "wait":
                    // wait and show return here, so they add no frame beyond their own.
                    Wait(Number(w[1]));
                    return "";
                case "show":
                    return Show();
                default:
                    // An unknown command changes nothing and runs no frame.
                    return $"unknown command: {w[0]}";
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException || e is InvalidCastException)
        {
            // A missing argument, a bad number, an unknown name or a name of the wrong type
            // becomes a message; other exceptions pass to the caller.
            return $"cannot run '{line}': {e.Message}";
        }
        // Every command that reaches this point gets one frame, so its effects are visible to the
        // next show.
        Frame();
        return "";
    }

    /// <summary>
    /// InvariantCulture means 0.5 parses under any system locale, while 0,5 throws FormatException.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// The cast throws InvalidCastException when the name belongs to an object of another type.
    /// </summary>
    public T Get<T>(string name) where T : Object => (T)Named[name];

    /// <summary>Why a control can't be used now, or null when it can.</summary>
    private static string Refusal(Selectable control)
    {
        // activeInHierarchy is false when the control or any parent panel is inactive, so this
        // message also covers a control hidden on its own.
        if (!control.gameObject.activeInHierarchy) return $"{control.name}: its panel is not shown";
        if (!control.interactable) return $"{control.name}: not interactable";
        return null;
    }

    /// <summary>The screen as text.</summary>
    public string Show()
    {
        var lines = new List<string>();
        var sm = Stones;
        lines.Add($"state: {sm.CurrentGameState}  end {sm.CurrentEnd}/{sm.MaxEnds}  thrown {sm.TotalStonesThrown}  turn {StoneManager.TeamName(sm.CurrentTeam)}  score 赤 {sm.RedTotalScore} - {sm.YellowTotalScore} 黄");
        // An entry counts as shown when its GameObject is active in hierarchy. The panels line
        // lists every such GameObject entry, not just those in PanelChildren.
        var shown = Named.Values.Where(o => (o is GameObject g && g.activeInHierarchy) || (o is Component c && c.gameObject.activeInHierarchy)).ToList();
        lines.Add("panels: " + string.Join(" ", shown.OfType<GameObject>().Select(g => g.name)));
        // Empty texts are skipped, and line breaks become slashes so each text stays on one output
        // line.
        lines.AddRange(shown.OfType<TextMeshProUGUI>().Where(t => t.text.Length > 0).Select(t => $"{t.name}: {t.text.Replace("\n", " / ")}"));
        lines.Add("sliders: " + string.Join(" ", shown.OfType<Slider>().Select(s => $"{s.name}={s.value.ToString("0.00", CultureInfo.InvariantCulture)}")));
        // Only interactable buttons are listed.
        lines.Add("buttons: " + string.Join(" ", shown.OfType<Button>().Where(b => b.interactable).Select(b => b.name)));
        lines.Add("stones: " + (sm.StonesInPlay.Count == 0 ? "none" : string.Join("  ", sm.StonesInPlay.Select(s =>
            $"{StoneManager.TeamName(s.team)} x={F(s.transform.position.x)} z={F(s.transform.position.z)} tee {F(Vector3.Distance(s.transform.position, sm.TeePosition))}m"))));
        var line = Get<LineRenderer>("lineRenderer");
        // The guide is reported by the last point of the line renderer.
        lines.Add("guide: " + (line.positionCount == 0 ? "none" : $"ends at x={F(line.GetPosition(line.positionCount - 1).x)} z={F(line.GetPosition(line.positionCount - 1).z)}"));
        var audio = AudioManager.Instance;
        // The clip name is printed only while the BGM source plays. This needs
        // AudioManager.Instance, which its Awake sets.
        lines.Add($"bgm: {(audio.bgmSource.isPlaying ? audio.bgmSource.clip.name : "none")}  BGM volume {F(audio.bgmVolume)}  SE volume {F(audio.seVolume)}");
        var particle = Get<ParticleSystem>("victoryParticle");
        if (particle.isPlaying) lines.Add("particles: playing");
        // Found by type rather than through Named, since CameraController is one of the added
        // scripts.
        lines.Add($"camera: {Object.FindFirstObjectByType<CameraController>().transform.position}");
        return string.Join("\n", lines);
    }

    private static string F(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);
}
