// --- ファイルパス: Assets/Scripts/UI/GameUIManager.cs ---
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;
using System.Collections;         // IEnumeratorを使用するため必須
using UnityEngine.EventSystems;   // v13.13.22 マウス・タッチ判定を確実にするため追加

/// <summary>
/// ゲームのUI（UGUI）
/// 対戦設定パネル、情報パネル、操作パネル、操作コントローラー入力
/// v11.13.0 オープニング演出追加
/// v13.0.4 レスポンシブ対応
/// v13.5.5 UI微修正・コンパイルエラー解消
/// v13.13.7 画面ドラッグ(左右スライド/上下スワイプ)によるパラメータ操作を追加
/// </summary>
public class GameUIManager : MonoBehaviour
{
    /// <summary>
    /// These two sliders mirror the StoneManager launch force and horizontal direction. Start seeds
    /// them from StoneManager and sends every change back through its setters, so stick, drag and
    /// keyboard input only ever move the slider value and let the listener do the rest.
    /// </summary>
    [Header("投擲パラメータUI")]
    public Slider LaunchForceSlider;
    public Slider directionSlider;
    public Button LeftRotationButton;
    public Button RightRotationButton;

    /// <summary>
    /// Read as a Vector2 in Update while no panel is open: the y axis moves LaunchForceSlider and
    /// the x axis moves directionSlider.
    /// </summary>
    [Header("v11.0.2 コントローラー設定")]
    public InputActionReference moveAction;
    
    [Header("v11.1.1 回転切り替え設定")]
    public InputActionReference rotateLeftAction;
    public InputActionReference rotateRightAction;
    /// <summary>
    /// Picks which volume slider the volume stick moves, true for BGM and false for SE; opening the
    /// volume panel with the toggle action resets it to BGM.
    /// </summary>
    [SerializeField] private bool isBgmSliderFocused = true; // 音量設定内部の選択状態 (BGM/SE)
    /// <summary>
    /// Vertical deflection of the volume stick that flips the BGM/SE focus; unlike the settings
    /// latch, it re-arms as soon as the stick drops back to 0.5 or below.
    /// </summary>
    private float stickSelectionThreshold = 0.5f;
    /// <summary>
    /// Latch so that one vertical push of the volume stick flips focus once rather than every frame
    /// it is held.
    /// </summary>
    private bool canChangeSelection = true;
    public Color SelectedColor = Color.yellow;
    public Color UnselectedColor = Color.white;
    
    [Header("v11.4.0 音量調節入力設定")]
    public InputActionReference volumeToggleAction;
    public InputActionReference volumeControlAction;

    [Header("v11.5.0 初期設定操作設定")]
    public InputActionReference navigateAction; // 十字キー/左スティック
    public InputActionReference confirmAction;  // Aボタン/Enter
    /// <summary>
    /// Index into the fixed order OK, Continue, Undo, shared by the NoTick input handler and
    /// UpdateNoTickVisuals; RefreshUI sets it back to 2 each time the NoTick state is shown.
    /// </summary>
    private int currentNoTickIndex = 2; // 0:OK, 1:Continue, 2:Undo(初期値)

    /// <summary>
    /// The highlighted button in each panel is scaled by selectedScale and tinted SelectedColor,
    /// while every other button goes back to scale 1 and UnselectedColor.
    /// </summary>
    [Header("v11.6.0 選択演出設定")]
    public float selectedScale = 1.2f; // 選択中のボタンの拡大率

    /// <summary>
    /// Each flag is true while the first (OK) button of its two-button panel is highlighted;
    /// HandleTwoChoiceInput flips it by ref. Every path that opens one of these panels sets its
    /// flag to false, so the second button starts highlighted: Cancel, FGZ Undo, or Exit for the
    /// victory panel.
    /// </summary>
    [Header("v11.8.0 確認パネル操作フラグ")]
    private bool isQuitConfirmOkSelected = false;
    private bool isConcedeOkSelected = false;
    private bool isUndoOkSelected = false;
    private bool isFGZOkSelected = false;
    private bool isVictoryRematchSelected = false;
    // The confirm that opens the volume panel from the menu must not also close it in the same frame.
    private bool volumeOpenedByMenuThisFrame = false;

    // v11.8.0 微増量設定
    [Range(0.1f, 10f)] public float weightSensitivity = 1.0f;
    /// <summary>
    /// Scales the sign-preserving squared stick value before it is added to the slider each second;
    /// weightSensitivity does the same for the force slider.
    /// </summary>
    [Range(0.1f, 10f)] public float directionSensitivity = 1.0f;
    /// <summary>
    /// One latch shared by settings, menu, two-choice and NoTick navigation. A move clears it, and
    /// only a stick back under 0.1 re-arms it, so a deflection between 0.1 and 0.5 neither moves
    /// the focus nor re-arms it.
    /// </summary>
    private bool canChangeSettingsFocus = true;
    private float settingsInputThreshold = 0.5f;

    [Header("v11.6.0 メニュー・終了確認パネル設定")]
    public GameObject QuitConfirmPanel;
    public Button QuitConfirmOKButton;
    public Button QuitConfirmCancelButton;
    
    [Header("v11.6.0 メニューパネル拡張設定")]
    public GameObject MenuPanel;
    public Button MenuOpenButton;
    public Button MenuCloseButton;
    public InputActionReference menuToggleAction;
    
    /// <summary>
    /// The menu cursor is clamped to indices 0 through 4, and entry 3 is the one that leaves the
    /// menu open after it is confirmed.
    /// </summary>
    [Header("v11.6.0 メニュー内ボタンリスト")]
    public Button[] menuButtons;
    /// <summary>
    /// Set back to 0 each time OpenMenuPanel runs, so the first entry is always highlighted on
    /// open.
    /// </summary>
    [SerializeField] private int currentMenuIndex = 0;

    private ScoreboardManager _cachedScoreboardManager; // ScoreboardManagerキャッシュ
    /// <summary>
    /// Runs from 0 through 6: indices 0 to 5 address settingsSliders in order and 6 addresses
    /// SettingsOKButton.
    /// </summary>
    [SerializeField] private int currentSettingsIndex = 0;
    /// <summary>
    /// Built on the first settings input in the fixed order StoneCount, EndCount, Difficulty,
    /// OpponentType, AITeam, AILevel, matching currentSettingsIndex 0 to 5.
    /// </summary>
    private Slider[] settingsSliders;

    [Header("初期設定UI")]
    public GameObject SettingsPanel;
    public Slider StoneCountSlider;
    public Slider EndCountSlider;
    /// <summary>
    /// RefreshUI casts the value to int: 0 clears the trajectory preview and any other value draws
    /// it; the listener in Start turns on IsEasyMode for any value above 0.
    /// </summary>
    public Slider DifficultySlider; // 0: No Guide, 1: Guide
    public TextMeshProUGUI StoneCountText;
    public TextMeshProUGUI EndCountText;
    public Button SettingsOKButton;

    [Header("v8.3 AI設定用UI")]
    public Slider OpponentTypeSlider; // 0: Human, 1: AI
    /// <summary>
    /// 0 makes Red the AI team and 1 Yellow; Start always puts it at 0 and writes AITeam only when
    /// the slider later changes.
    /// </summary>
    public Slider AITeamSlider;       // 0: Red, 1: Yellow
    public Slider AILevelSlider;      // 0~9

    [Header("v9.11.0 音量設定UI")]
    public GameObject VolumeSettingsPanel;
    public Slider BGMVolumeSlider;
    public Slider SEVolumeSlider;
    public Button VolumeOpenButton;
    public Button VolumeCloseButton;

    [Header("v7.15.2 次エンドポップアップ")]
    public GameObject NextEndPanel;
    public Button NextEndOKButton;

    [Header("v7.15.9 試合終了ポップアップ")]
    public GameObject VictoryPanel;
    public TextMeshProUGUI WinnerText;
    public Button RematchButton;
    public Button ExitButton;

    [Header("v7.20.1 勝利パーティクル設定")]
    public ParticleSystem victoryParticle;

    /// <summary>
    /// RefreshUI builds the winner line from these strings; with the defaults, red 5 and yellow 3
    /// give the winner name plus suffix, then a newline, then the red name, 5, the separator, 3 and
    /// the yellow name.
    /// </summary>
    [Header("v7.19 勝利メッセージ設定")]
    public string redTeamName = "赤";
    public string yellowTeamName = "黄";
    public string victorySuffix = "の勝利！";
    public string scoreSeparator = "ー";
    /// <summary>
    /// The winner's colour and mixColor become the two ends of the victory particle start-colour
    /// gradient; a draw plays no particles.
    /// </summary>
    public Color redTeamColor = Color.red;
    public Color yellowTeamColor = Color.yellow;
    public Color mixColor = Color.white;

    [Header("v7.22 コンシード設定")]
    public Button ConcedeButton;
    public GameObject ConcedePanel;
    public Button ConcedeOKButton;
    public Button ConcedeCancelButton;

    [Header("v7.23 Undo確認設定")]
    public GameObject UndoConfirmPanel;
    public Button UndoOKButton;
    public Button UndoCancelButton;

    [Header("FGZ・No-TickルールUI")]
    public GameObject FGZPanel;
    public Button FGZOkButton;       // OK / Cancel(勝手に蹴る進行) / Continue
    public Button FGZUndoButton;     // Undo(1手前に戻るボタン・青色)
    public GameObject NoTickPanel; 
    public TextMeshProUGUI NoTickMessageText;
    public Button NoTickOkButton;      // OK (ペナルティ実行)
    public Button NoTickContinueButton; // Continue (ペナルティ放棄して次へ)
    public Button NoTickUndoButton;     // Undo (元に戻る)

    /// <summary>
    /// RefreshUI shows this while fewer stones have been thrown than
    /// StoneManager.freeGuardZoneStones and no panel is open.
    /// </summary>
    [Header("FGZ表示設定")]
    public GameObject FGZIndicatorPanel;

    [Header("操作ボタン")]
    public Button CenterCheckButton;
    public Button QuitButton;
    public Button SweepButton;
    public Button RelocateButton;
    public Button PrepareButton;
    public Button ShotButton;
    public Button ScoreButton;
    public Button RankButton;

    [Header("v10.3.0 セーブ・ロードボタン")]
    public Button SaveButton;
    public Button LoadButton;

    [Header("UIコンポーネント")]
    public TextMeshProUGUI MessageText;
    public GameObject MessagePanel;
    
    [Header("マネージャー連携")]
    public StoneManager stoneManager;
    public TrajectoryPredictor predictor;
    public SaveLoadManager saveLoadManager;

    [Header("v11.13.0 オープニング設定")]
    public GameObject TitlePanel;
    /// <summary>
    /// Fetched or added in Start so OpeningRoutine can fade the title panel in through its alpha.
    /// </summary>
    private CanvasGroup titleCanvasGroup;
    /// <summary>
    /// Used only by the concede OK handler to move the camera to the concede view.
    /// </summary>
    private CameraController mainCameraController;

    // v13.13.7 画面ドラッグ連動用
    [Header("v13.13.7 画面ドラッグ操作設定")]
    [Tooltip("マウスドラッグ時の横感度(方向)")]
    [Range(0.1f, 5.0f)] public float MouseDragSensitivityX = 0.5f; 
    /// <summary>
    /// Each pixel of pointer movement is multiplied by one of these and then by the fixed factor in
    /// ApplyDragDelta: 0.005 for direction and 0.01 for weight.
    /// </summary>
    [Tooltip("マウスドラッグ時の縦感度(ウェイト)")]
    [Range(0.1f, 5.0f)] public float MouseDragSensitivityY = 0.5f;
    [Tooltip("タッチスワイプ時の横感度(方向)")]
    [Range(0.1f, 5.0f)] public float TouchSwipeSensitivityX = 0.2f;
    [Tooltip("タッチスワイプ時の縦感度(ウェイト)")]
    [Range(0.1f, 5.0f)] public float TouchSwipeSensitivityY = 0.2f;

    /// <summary>
    /// Shared by mouse and touch, so a drag tracks one pointer at a time; the last position is
    /// updated after each applied delta so motion is never counted twice.
    /// </summary>
    private Vector2 lastPointerPosition;
    private bool isDragging = false;

    /// <summary>
    /// Finds any manager left unset in the inspector, hides every popup, starts the opening fade
    /// and wires all the button and slider listeners. Nearly all of the wiring sits inside the
    /// stoneManager check; without a StoneManager, only the quit, menu and input-action setup runs.
    /// </summary>
    private void Start()
    {
        if (stoneManager == null) stoneManager = FindFirstObjectByType<StoneManager>();
        if (predictor == null) predictor = FindFirstObjectByType<TrajectoryPredictor>();
        if (saveLoadManager == null) saveLoadManager = FindFirstObjectByType<SaveLoadManager>();
        mainCameraController = FindFirstObjectByType<CameraController>();

        _cachedScoreboardManager = FindFirstObjectByType<ScoreboardManager>();
        if (_cachedScoreboardManager != null)
        {
            _cachedScoreboardManager.SetScoreboardActive(true);
        }

        if (TitlePanel != null)
        {
            titleCanvasGroup = TitlePanel.GetComponent<CanvasGroup>();
            // The title panel starts fully transparent but active, so IsAnyPanelActive reports
            // true and stick and drag aiming stay off until the settings OK handler hides it
            // again.
            if (titleCanvasGroup == null) titleCanvasGroup = TitlePanel.AddComponent<CanvasGroup>();
            titleCanvasGroup.alpha = 0f; 
            TitlePanel.SetActive(true);
        }

        if (SettingsPanel != null) SettingsPanel.SetActive(false);
        if (NextEndPanel != null) NextEndPanel.SetActive(false);
        if (VictoryPanel != null) VictoryPanel.SetActive(false);
        if (FGZIndicatorPanel != null) FGZIndicatorPanel.SetActive(false);
        if (ConcedePanel != null) ConcedePanel.SetActive(false);
        if (UndoConfirmPanel != null) UndoConfirmPanel.SetActive(false);
        if (VolumeSettingsPanel != null) VolumeSettingsPanel.SetActive(false);
        if (QuitConfirmPanel != null) QuitConfirmPanel.SetActive(false);
        if (MenuPanel != null) MenuPanel.SetActive(false);
        if (victoryParticle != null) victoryParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (MessageText != null) MessageText.text = "";

        // The coroutine only starts here and advances on later frames, so the settings panel
        // appears about 4.5 seconds after Start, once the 1.5-second fade and the 3-second hold
        // have passed.
        StartCoroutine(OpeningRoutine());

        if (stoneManager != null)
        {
            // From here on, every state change StoneManager raises re-runs RefreshUI with its
            // message.
            stoneManager.OnGameStateChanged += OnGameStateChangedHandler;

            if (LaunchForceSlider != null)
            {
                // The value is assigned before AddListener, so this first assignment reaches no
                // listener and does not echo back into SetLaunchForce; the same order is used for
                // the other seeded sliders.
                LaunchForceSlider.value = stoneManager.currentLaunchForce;
                LaunchForceSlider.onValueChanged.AddListener(val => stoneManager.SetLaunchForce(val));
            }
            if (directionSlider != null)
            {
                directionSlider.value = stoneManager.currentLaunchDirectionX;
                directionSlider.onValueChanged.AddListener(val => stoneManager.SetLaunchDirectionX(val));
            }
            if (StoneCountSlider != null)
            {
                StoneCountSlider.value = stoneManager.MaxStonesPerTeam;
                // The float value is truncated to int for StoneManager, and the label shows it
                // with no decimals, e.g. 8 shows as "8".
                StoneCountSlider.onValueChanged.AddListener(val => {
                    stoneManager.SetMaxStones((int)val);
                    if (StoneCountText) StoneCountText.text = val.ToString("F0");
                });
            }
            if (EndCountSlider != null)
            {
                EndCountSlider.value = stoneManager.MaxEnds;
                EndCountSlider.onValueChanged.AddListener(val => {
                    stoneManager.SetMaxEnds((int)val);
                    if (EndCountText) EndCountText.text = val.ToString("F0");
                });
            }
            if (DifficultySlider != null)
            {
                // Range 0 to 2 in whole steps. While aiming, the listener re-sends the current
                // force through SetLaunchForce right after the mode changes.
                DifficultySlider.minValue = 0; DifficultySlider.maxValue = 2; DifficultySlider.wholeNumbers = true;
                DifficultySlider.onValueChanged.AddListener(val => {
                    stoneManager.IsEasyMode = (val > 0); 
                    if(stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch)
                        stoneManager.SetLaunchForce(stoneManager.currentLaunchForce);
                });
            }
            if (OpponentTypeSlider != null) {
                OpponentTypeSlider.minValue = 0; OpponentTypeSlider.maxValue = 1; OpponentTypeSlider.wholeNumbers = true;
                OpponentTypeSlider.value = stoneManager.IsAIOpponent ? 0 : 1;
                OpponentTypeSlider.onValueChanged.AddListener(v => stoneManager.IsAIOpponent = (v == 0));
            }
            if (AITeamSlider != null) {
                AITeamSlider.minValue = 0; AITeamSlider.maxValue = 1; AITeamSlider.wholeNumbers = true;
                AITeamSlider.value = 0;
                AITeamSlider.onValueChanged.AddListener(v => stoneManager.AITeam = (v == 0) ? StoneController.Team.Red : StoneController.Team.Yellow);
            }
            if (AILevelSlider != null) {
                // Range 0 to 1. The slider is seeded and wired only when an AIManager is found;
                // without one the slider still moves but changes nothing.
                AILevelSlider.minValue = 0; AILevelSlider.maxValue = 1; AILevelSlider.wholeNumbers = true;
                var aiManager = FindFirstObjectByType<AIManager>();
                if (aiManager != null) {
                    AILevelSlider.value = aiManager.AILevel;
                    AILevelSlider.onValueChanged.AddListener(v => aiManager.AILevel = (int)v);
                }
            }
            if (SettingsOKButton != null)
            {
                // Runtime listeners are cleared first so the OK action below is registered only
                // once.
                SettingsOKButton.onClick.RemoveAllListeners(); 
                SettingsOKButton.onClick.AddListener(() => {
                    SettingsPanel?.SetActive(false);
                    if (TitlePanel != null) TitlePanel.SetActive(false);

                    if (stoneManager != null) {
                        stoneManager.StartPlayBGM();
                    }

                    // Calls a non-public instance method by name through reflection; if no such
                    // method exists, GetMethod returns null and the ?. skips the call. The title
                    // panel is hidden before RefreshUI so the panel checks see it closed, and
                    // CheckAndStartAITurn lets the AI shoot first when it holds the opening turn.
                    if (stoneManager != null) stoneManager.GetType().GetMethod("InitializeStoneIconsOnStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(stoneManager, null);
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.InitialPrepareMessage);
                    stoneManager.CheckAndStartAITurn();
                });
            }
            // The volume sliders are seeded and wired only if AudioManager.Instance exists when
            // Start runs.
            if (AudioManager.Instance != null)
            {
                if (BGMVolumeSlider != null) {
                    BGMVolumeSlider.value = AudioManager.Instance.bgmVolume;
                    BGMVolumeSlider.onValueChanged.AddListener(val => AudioManager.Instance.SetBGMVolume(val));
                }
                if (SEVolumeSlider != null) {
                    SEVolumeSlider.value = AudioManager.Instance.seVolume;
                    SEVolumeSlider.onValueChanged.AddListener(val => AudioManager.Instance.SetSEVolume(val));
                }
            }
            if (VolumeOpenButton != null)
            {
                VolumeOpenButton.onClick.AddListener(() => {
                    VolumeSettingsPanel?.SetActive(true);
                    // Opening the volume panel keeps the current message, except during Throwing,
                    // when the refresh clears it.
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.CurrentGameState == StoneManager.GameState.Throwing ? "" : MessageText.text);
                });
            }
            if (VolumeCloseButton != null)
            {
                VolumeCloseButton.onClick.AddListener(() => {
                    VolumeSettingsPanel?.SetActive(false);
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.CurrentGameState == StoneManager.GameState.Throwing ? "" : MessageText.text);
                });
            }
            if (NextEndOKButton != null)
            {
                NextEndOKButton.onClick.AddListener(() => {
                    NextEndPanel?.SetActive(false);
                    // The popup is hidden before ResetEnd so a state change raised by ResetEnd is
                    // drawn with the popup already gone.
                    stoneManager.ResetEnd(); 
                });
            }
            if (RematchButton != null)
            {
                RematchButton.onClick.AddListener(() => {
                    VictoryPanel?.SetActive(false);
                    SettingsPanel?.SetActive(true);
                    StopVictoryEffects();
                    // Order: hide victory, show settings, clear particles, reset the match, then
                    // refresh with an empty message; the open settings panel keeps gameplay
                    // controls disabled until its OK is pressed.
                    stoneManager.PrepareRematch(); 
                    RefreshUI(stoneManager.CurrentGameState, ""); 
                });
            }
            if (ExitButton != null) ExitButton.onClick.AddListener(QuitGame);
            if (PrepareButton != null) PrepareButton.onClick.AddListener(() => {
                stoneManager.ProcessSetButton();
            });
            if (ShotButton != null) ShotButton.onClick.AddListener(() => {
                stoneManager.LaunchCurrentStone();
            });
            if (RelocateButton != null)
            {
                RelocateButton.onClick.AddListener(() => {
                    // Relocate only opens the confirmation with Cancel highlighted; stones move
                    // back only when UndoOKButton runs RelocateStonesToPreviousState.
                    UndoConfirmPanel?.SetActive(true);
                    isUndoOkSelected = false;
                    UpdateTwoChoiceVisuals(isUndoOkSelected, UndoOKButton, UndoCancelButton);
                });
            }
            if (UndoOKButton != null) UndoOKButton.onClick.AddListener(() => { 
                UndoConfirmPanel?.SetActive(false); 
                stoneManager.RelocateStonesToPreviousState(); 
            });
            if (UndoCancelButton != null) UndoCancelButton.onClick.AddListener(() => { UndoConfirmPanel?.SetActive(false); });
            if (ConcedeButton != null) ConcedeButton.onClick.AddListener(() => { 
                ConcedePanel?.SetActive(true); 
                isConcedeOkSelected = false;
                UpdateTwoChoiceVisuals(isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton);
            });
            if (ConcedeOKButton != null)
            {
                ConcedeOKButton.onClick.AddListener(() => {
                    ConcedePanel?.SetActive(false);
                    if (mainCameraController != null) {
                        mainCameraController.MoveToConcedeView();
                    }
                    
                    // A concede whose totals are tied counts as a draw, which stops particles
                    // instead of playing the victory BGM. GameFinished is then passed straight to
                    // the handler, so RefreshUI opens the victory panel and writes the result
                    // text.
                    bool isDraw = stoneManager.RedTotalScore == stoneManager.YellowTotalScore;
                    string resMsg = isDraw ? "引き分けにより試合終了" : "コンシードにより試合終了";
                    
                    if (isDraw) {
                        StopVictoryEffects();
                    } else {
                        // --- 【可読性と安全性の向上】ハードコードされたパスをAudioManagerの定数に置き換え ---
                        if (AudioManager.Instance != null) {
                            AudioManager.Instance.PlayBGM(AudioManager.Instance.victoryBGM, true);
                        }
                    }
                    
                    OnGameStateChangedHandler(StoneManager.GameState.GameFinished, resMsg);
                });
            }
            if (ConcedeCancelButton != null) ConcedeCancelButton.onClick.AddListener(() => { ConcedePanel?.SetActive(false); });
            if (FGZOkButton != null) FGZOkButton.onClick.AddListener(() => { 
                // The FGZ panel offers two outcomes: OK applies the penalty and Undo restores the
                // previous layout, and each closes the panel at once.
                stoneManager.ExecuteFGZPenalty(); 
                // 【v12.0.2 ロジック原理追加】OKはすぐにペナルティを立たせ、ビジュアライズするために即座にパネルを閉じる
                if (FGZPanel != null) FGZPanel.SetActive(false);
            });
            if (FGZUndoButton != null) FGZUndoButton.onClick.AddListener(() => { 
                stoneManager.RelocateStonesToPreviousState(); 
                if (FGZPanel != null) FGZPanel.SetActive(false);
            });

            // The three NoTick outcomes: OK applies the penalty, Undo restores the previous
            // layout, and Continue calls AcceptNoTickViolation; each closes the panel.
            if (NoTickOkButton != null) NoTickOkButton.onClick.AddListener(() => { 
                stoneManager.ExecuteFGZPenalty(); // ペナルティをただちに即時適用する
                if (NoTickPanel != null) NoTickPanel.SetActive(false);
            });
            if (NoTickUndoButton != null) NoTickUndoButton.onClick.AddListener(() => { 
                stoneManager.RelocateStonesToPreviousState();
                if (NoTickPanel != null) NoTickPanel.SetActive(false);
            });
            if (NoTickContinueButton != null) NoTickContinueButton.onClick.AddListener(() => { 
                stoneManager.AcceptNoTickViolation();
                if (NoTickPanel != null) NoTickPanel.SetActive(false);
            });
            if (CenterCheckButton != null) CenterCheckButton.onClick.AddListener(() => {
                // The button always passes false to ToggleCenterCheck.
                stoneManager.ToggleCenterCheck(false);
            });

            if (RankButton != null) RankButton.onClick.AddListener(() => {
                stoneManager.ToggleRankDisplay();
            });
            // false selects left rotation and true right; the highlight is set at once, and
            // RefreshUI later re-derives it from the sign of currentRotationSpeed.
            if (LeftRotationButton != null) LeftRotationButton.onClick.AddListener(() => { 
                stoneManager.SetRotationDirection(false); 
                UpdateRotationButtonVisuals(false);
            });
            if (RightRotationButton != null) RightRotationButton.onClick.AddListener(() => { 
                stoneManager.SetRotationDirection(true); 
                UpdateRotationButtonVisuals(true);
            });

            if (SaveButton != null)
            {
                SaveButton.onClick.AddListener(() => {
                    if (saveLoadManager != null) saveLoadManager.SaveGame();
                });
            }
            if (LoadButton != null)
            {
                LoadButton.onClick.AddListener(() => {
                    if (saveLoadManager != null) {
                        saveLoadManager.OpenLoadPanel();
                        RefreshUI(stoneManager.CurrentGameState, MessageText.text);
                    }
                });
            }
        }

        // The quit and menu buttons are wired outside the stoneManager check, so they work even
        // without a StoneManager. The quit confirmation opens with Cancel highlighted.
        if (QuitButton != null) {
            QuitButton.onClick.RemoveAllListeners();
            QuitButton.onClick.AddListener(() => {
                QuitConfirmPanel?.SetActive(true);
                isQuitConfirmOkSelected = false;
                UpdateTwoChoiceVisuals(isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton);
            });
        }

        if (QuitConfirmOKButton != null) QuitConfirmOKButton.onClick.AddListener(QuitGame);
        if (QuitConfirmCancelButton != null) QuitConfirmCancelButton.onClick.AddListener(() => { 
            QuitConfirmPanel?.SetActive(false); 
        });

        if (MenuOpenButton != null) MenuOpenButton.onClick.AddListener(() => { OpenMenuPanel(); });
        if (MenuCloseButton != null) MenuCloseButton.onClick.AddListener(() => { CloseMenuPanel(); });

        // Actions are enabled here; until then ReadValue returns the default value and
        // WasPressedThisFrame returns false.
        if (moveAction != null) moveAction.action.Enable();
        if (rotateLeftAction != null) rotateLeftAction.action.Enable();
        if (rotateRightAction != null) rotateRightAction.action.Enable();
        if (volumeToggleAction != null) volumeToggleAction.action.Enable();
        if (volumeControlAction != null) volumeControlAction.action.Enable();
        if (confirmAction != null) confirmAction.action.Enable();
        if (navigateAction != null) navigateAction.action.Enable();
        if (menuToggleAction != null) menuToggleAction.action.Enable();
        
        // The first refresh sets every button's interactable state for the starting game state.
        if (stoneManager != null) RefreshUI(stoneManager.CurrentGameState, "");
    }

    /// <summary>
    /// Alpha is elapsed / 1.5, clamped, so after 0.75 s it is 0.5. Alpha is set to exactly 1 after
    /// the loop in case the last frame ends short of it. Both the fade and the 3-second wait use
    /// scaled time.
    /// </summary>
    private IEnumerator OpeningRoutine()
    {
        float duration = 1.5f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            if (titleCanvasGroup != null) titleCanvasGroup.alpha = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }
        if (titleCanvasGroup != null) titleCanvasGroup.alpha = 1f;

        yield return new WaitForSeconds(3.0f);
        if (SettingsPanel != null) SettingsPanel.SetActive(true);
    }

    /// <summary>
    /// Opening the menu resets its cursor to entry 0, and the refresh disables aiming and shooting
    /// because RefreshUI counts an open menu as blocking controls.
    /// </summary>
    public void OpenMenuPanel()
    {
        if (MenuPanel == null) return;
        MenuPanel.SetActive(true);
        currentMenuIndex = 0;
        UpdateMenuVisuals();
        if (stoneManager != null)
        {
            RefreshUI(stoneManager.CurrentGameState, MessageText != null ? MessageText.text : "");
        }
    }

    /// <summary>
    /// Closing refreshes with the current message so that controls blocked by the open menu are
    /// enabled again.
    /// </summary>
    public void CloseMenuPanel()
    {
        if (MenuPanel == null) return;
        MenuPanel.SetActive(false);
        if (stoneManager != null)
        {
            RefreshUI(stoneManager.CurrentGameState, MessageText != null ? MessageText.text : "");
        }
    }

    /// <summary>
    /// Routes navigation to at most one panel per frame, in fixed priority: quit confirm, concede,
    /// undo, FGZ, victory, NoTick, next end, then the menu. The first active panel in that list
    /// consumes the input and returns, so a stacked panel underneath never reacts to the same
    /// press.
    /// </summary>
    private void HandleMenuPanelInput()
    {
        if (navigateAction == null) return;
        Vector2 nav = navigateAction.action.ReadValue<Vector2>();

        // v12.0.2 第一防衛線: 全てのペナルティ・マッチ終了パネルを直接判定
        if (QuitConfirmPanel != null && QuitConfirmPanel.activeSelf) {
            HandleTwoChoiceInput(ref isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton, nav);
            return;
        }
        if (ConcedePanel != null && ConcedePanel.activeSelf) {
            HandleTwoChoiceInput(ref isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton, nav);
            return;
        }
        if (UndoConfirmPanel != null && UndoConfirmPanel.activeSelf) {
            HandleTwoChoiceInput(ref isUndoOkSelected, UndoOKButton, UndoCancelButton, nav);
            return;
        }
        if (FGZPanel != null && FGZPanel.activeSelf) {
            HandleTwoChoiceInput(ref isFGZOkSelected, FGZOkButton, FGZUndoButton, nav);
            return;
        }
        if (VictoryPanel != null && VictoryPanel.activeSelf) {
            HandleTwoChoiceInput(ref isVictoryRematchSelected, RematchButton, ExitButton, nav);
            return;
        }
        if (NoTickPanel != null && NoTickPanel.activeSelf) {
            if (Mathf.Abs(nav.x) > settingsInputThreshold) {
                if (canChangeSettingsFocus) {
                    // Right adds 1 and left adds 2, which is -1 modulo 3: from Undo (2) right
                    // wraps to OK (0), and from OK (0) left wraps to Undo (2).
                    currentNoTickIndex = (currentNoTickIndex + (nav.x > 0 ? 1 : 2)) % 3;
                    canChangeSettingsFocus = false;
                    UpdateNoTickVisuals();
                }
            } else if (Mathf.Abs(nav.x) < 0.1f) {
                canChangeSettingsFocus = true;
            }
            // Confirm presses whichever of the three buttons is highlighted; a null button is
            // skipped.
            if (confirmAction != null && confirmAction.action.WasPressedThisFrame()) {
                Button[] buttons = { NoTickOkButton, NoTickContinueButton, NoTickUndoButton };
                if (buttons[currentNoTickIndex] != null) buttons[currentNoTickIndex].onClick.Invoke();
            }
            return;
        }
        // While the menu is open, the next-end popup ignores confirm so a menu selection cannot
        // also advance the end.
        if (NextEndPanel != null && NextEndPanel.activeSelf && (MenuPanel == null || !MenuPanel.activeSelf)) {
            if (confirmAction != null && confirmAction.action.WasPressedThisFrame() && NextEndOKButton != null)
                NextEndOKButton.onClick.Invoke();
            return;
        }

        // Only an open menu takes the rest, so another panel's confirm never runs a menu entry.
        if (MenuPanel == null || !MenuPanel.activeSelf) return;

        // 3. メインメニュー内容の操作
        if (Mathf.Abs(nav.y) > settingsInputThreshold) {
            if (canChangeSettingsFocus) {
                int prev = currentMenuIndex;
                // Down (negative y) moves to the next entry and up to the previous one, clamped to
                // 0 through 4. At an end, prev equals the new index, so the latch stays armed and
                // no refresh happens.
                currentMenuIndex = Mathf.Clamp(currentMenuIndex + (nav.y < 0 ? 1 : -1), 0, 4);
                if (prev != currentMenuIndex) {
                    canChangeSettingsFocus = false;
                    UpdateMenuVisuals();
                }
            }
        } else if (Mathf.Abs(nav.y) < 0.1f) { canChangeSettingsFocus = true; }

        if (confirmAction != null && confirmAction.action.WasPressedThisFrame() && menuButtons != null && currentMenuIndex < menuButtons.Length && menuButtons[currentMenuIndex] != null) {
            menuButtons[currentMenuIndex].onClick.Invoke();
            // Any entry other than 3 closes the menu after its click; entry 3 leaves it open and
            // sets the flag that stops HandleVolumeControlInput, later in this Update, from
            // treating the same confirm press as a close.
            if (currentMenuIndex != 3) CloseMenuPanel();
            else volumeOpenedByMenuThisFrame = true;
        }
    }

    /// <summary>
    /// Left and right both toggle between the two buttons, and confirm presses whichever is
    /// highlighted. A toggle and a confirm in the same frame fire the newly highlighted button.
    /// </summary>
    private void HandleTwoChoiceInput(ref bool okSelectedFlag, Button okBtn, Button cancelBtn, Vector2 navInput)
    {
        if (Mathf.Abs(navInput.x) > settingsInputThreshold) {
            if (canChangeSettingsFocus) {
                okSelectedFlag = !okSelectedFlag;
                canChangeSettingsFocus = false;
                UpdateTwoChoiceVisuals(okSelectedFlag, okBtn, cancelBtn);
            }
        } else if (Mathf.Abs(navInput.x) < 0.1f) { canChangeSettingsFocus = true; }

        if (confirmAction != null && confirmAction.action.WasPressedThisFrame()) {
            if (okSelectedFlag) okBtn.onClick.Invoke();
            else cancelBtn.onClick.Invoke();
        }
    }

    /// <summary>
    /// Nothing is restyled unless both buttons exist; the highlighted one is tinted and scaled, and
    /// the other is reset.
    /// </summary>
    private void UpdateTwoChoiceVisuals(bool okSelected, Button okBtn, Button cancelBtn)
    {
        if (okBtn == null || cancelBtn == null) return;
        okBtn.image.color = okSelected ? SelectedColor : UnselectedColor;
        okBtn.transform.localScale = okSelected ? Vector3.one * selectedScale : Vector3.one;
        cancelBtn.image.color = !okSelected ? SelectedColor : UnselectedColor;
        cancelBtn.transform.localScale = !okSelected ? Vector3.one * selectedScale : Vector3.one;
    }

    /// <summary>
    /// The button at currentNoTickIndex is highlighted and the rest are reset; missing buttons are
    /// skipped without shifting the indices.
    /// </summary>
    private void UpdateNoTickVisuals()
    {
        Button[] buttons = { NoTickOkButton, NoTickContinueButton, NoTickUndoButton };
        for (int i = 0; i < buttons.Length; i++) {
            if (buttons[i] == null) continue;
            bool isSel = (i == currentNoTickIndex);
            buttons[i].image.color = isSel ? SelectedColor : UnselectedColor;
            buttons[i].transform.localScale = isSel ? Vector3.one * selectedScale : Vector3.one;
        }
    }

    /// <summary>
    /// Same highlight rule as the NoTick buttons, keyed by currentMenuIndex; null entries keep
    /// their place in the array.
    /// </summary>
    private void UpdateMenuVisuals()
    {
        if (menuButtons == null) return;
        for (int i = 0; i < menuButtons.Length; i++) {
            if (menuButtons[i] == null) continue;
            bool isSel = (i == currentMenuIndex);
            menuButtons[i].image.color = isSel ? SelectedColor : UnselectedColor;
            menuButtons[i].transform.localScale = isSel ? Vector3.one * selectedScale : Vector3.one;
        }
    }

    /// <summary>
    /// Per-frame order: clear the menu-volume flag, stop entirely during the evolution effect,
    /// handle settings or menu/panel navigation, then volume, then drag and stick aiming. Menu
    /// input must run before volume input so the flag set there is seen in the same frame.
    /// </summary>
    private void Update()
    {
        volumeOpenedByMenuThisFrame = false;
        // --- 【v12.0.1 操作封殺】エボリューション演出中はすべての操作を拒否する ---
        if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive)
        {
            return;
        }

        // While settings are open, only settings navigation runs; the menu toggle and panel
        // navigation are skipped.
        if (SettingsPanel != null && SettingsPanel.activeSelf) {
            HandleSettingsPanelInput();
        } 
        else
        {
            if (menuToggleAction != null && menuToggleAction.action.WasPressedThisFrame())
            {
                if (MenuPanel != null && MenuPanel.activeSelf)
                {
                    CloseMenuPanel();
                }
                else
                {
                    // The menu can always be closed, but it cannot be opened while a stone is
                    // being thrown.
                    if (!(stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.Throwing))
                    {
                        OpenMenuPanel();
                    }
                }
            }
            
            // Panel navigation runs whenever the menu or any panel counted by IsAnyPanelActive is
            // open, including the title and volume panels.
            if ((MenuPanel != null && MenuPanel.activeSelf) || IsAnyPanelActive())
            {
                HandleMenuPanelInput();
            }
        }

        // Volume input runs in every state except the evolution effect, including while the
        // settings panel is open.
        HandleVolumeControlInput();

        // 画面ドラッグ対応
        if (!IsAnyPanelActive() && stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch && !stoneManager.IsAITurn())
        {
            HandleScreenDragInput();
        }
        else
        {
            // A drag is cancelled whenever aiming is not allowed, so after a panel closes, a press
            // that began earlier does not resume from a stale lastPointerPosition.
            isDragging = false;
        }

        // Stick aiming is off while any panel is open and also honours each slider's interactable
        // flag, which RefreshUI clears during AI turns.
        if (!IsAnyPanelActive() && moveAction != null && moveAction.action.enabled) {
            Vector2 stickVal = moveAction.action.ReadValue<Vector2>();
            
            if (Mathf.Abs(stickVal.y) > 0.001f && LaunchForceSlider != null && LaunchForceSlider.interactable) {
                // ウェイト操作　スティック縦移動量
                float weightChange = stickVal.y * Mathf.Abs(stickVal.y) * weightSensitivity * Time.deltaTime;
                // The squared response keeps the sign: full tilt with sensitivity 1 adds 1 per
                // second, while half tilt adds 0.25 per second, giving finer control near the
                // centre.
                LaunchForceSlider.value = Mathf.Clamp(LaunchForceSlider.value + weightChange, LaunchForceSlider.minValue, LaunchForceSlider.maxValue);
            }

            if (Mathf.Abs(stickVal.x) > 0.001f && directionSlider != null && directionSlider.interactable) { 
                // 方向調整　スティック横移動量
                float dirChange = stickVal.x * Mathf.Abs(stickVal.x) * directionSensitivity * Time.deltaTime;
                directionSlider.value = Mathf.Clamp(directionSlider.value + dirChange, directionSlider.minValue, directionSlider.maxValue);
            }

            // The rotation actions work only in ReadyToLaunch and set the direction and highlight
            // the same way the on-screen buttons do.
            if (stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch)
            {
                if (rotateLeftAction != null && rotateLeftAction.action.WasPressedThisFrame())
                {
                    stoneManager.SetRotationDirection(false);
                    UpdateRotationButtonVisuals(false);
                }
                if (rotateRightAction != null && rotateRightAction.action.WasPressedThisFrame())
                {
                    stoneManager.SetRotationDirection(true);
                    UpdateRotationButtonVisuals(true);
                }
            }
        }
    }

    // --- v13.13.7 マウス＆タッチ ドラッグ操作ハンドラ ---
    private void HandleScreenDragInput()
    {
        // マウスドラッグ (UIスライダー操作 EventSystem 判定付き)
        if (Mouse.current != null) {
            // A press that starts over a UI element does not start a drag, so dragging a slider or
            // pressing a button is not also applied as screen aiming.
            if (Mouse.current.leftButton.wasPressedThisFrame) {
                // v13.13.22 確実なUI判定
                if (!EventSystem.current.IsPointerOverGameObject()) {
                    isDragging = true;
                    lastPointerPosition = Mouse.current.position.ReadValue();
                }
            } else if (Mouse.current.leftButton.wasReleasedThisFrame) {
                // Releasing ends the drag; a frame that is neither press nor release applies the
                // movement since the last frame.
                isDragging = false;
            } else if (Mouse.current.leftButton.isPressed && isDragging) {
                Vector2 currentPos = Mouse.current.position.ReadValue();
                Vector2 delta = currentPos - lastPointerPosition;

                // The delta is in screen pixels since the previous frame, e.g. 40 px to the right.
                ApplyDragDelta(delta, MouseDragSensitivityX, MouseDragSensitivityY);

                lastPointerPosition = currentPos;
            }
        }

        // タッチスワイプ対応
        if (Touchscreen.current != null) {
            if (Touchscreen.current.touches.Count > 0) {
                // Only the first touch is tracked, so a second finger does not change aiming.
                var touch = Touchscreen.current.touches[0];

                if (touch.press.wasPressedThisFrame) {
                    // v13.13.22 確実なタッチUI判定
                    if (!EventSystem.current.IsPointerOverGameObject()) {
                        isDragging = true;
                        lastPointerPosition = touch.position.ReadValue();
                    }
                } else if (touch.press.wasReleasedThisFrame) {
                    isDragging = false;
                } else if (touch.press.isPressed && isDragging) {
                    Vector2 currentPos = touch.position.ReadValue();
                    Vector2 delta = currentPos - lastPointerPosition;

                    // タッチの挙動に合わせて係数補正
                    ApplyDragDelta(delta, TouchSwipeSensitivityX, TouchSwipeSensitivityY);

                    lastPointerPosition = currentPos;
                }
            }
        }
    }

    /// <summary>
    /// Horizontal movement nudges direction and vertical movement nudges force, each clamped to its
    /// slider's range. With mouse sensitivity 0.5, 100 px right adds 100 × 0.5 × 0.005 = 0.25 to
    /// direction, and 100 px up adds 100 × 0.5 × 0.01 = 0.5 to force.
    /// </summary>
    private void ApplyDragDelta(Vector2 delta, float sensX, float sensY)
    {
        if (Mathf.Abs(delta.x) > 0.01f) {
            // 横ドラッグで方向調整
            if (directionSlider != null && directionSlider.interactable) {
                // Movements of 0.01 px or less are ignored on each axis, and a non-interactable
                // slider is left untouched.
                float dirChange = delta.x * sensX * 0.005f; 
                directionSlider.value = Mathf.Clamp(directionSlider.value + dirChange, directionSlider.minValue, directionSlider.maxValue);
            }
        }
        if (Mathf.Abs(delta.y) > 0.01f) {
            // 縦ドラッグでウェイト調整
            if (LaunchForceSlider != null && LaunchForceSlider.interactable) {
                float weightChange = delta.y * sensY * 0.01f;
                LaunchForceSlider.value = Mathf.Clamp(LaunchForceSlider.value + weightChange, LaunchForceSlider.minValue, LaunchForceSlider.maxValue);
            }
        }
    }
    
    /// <summary>
    /// Up and down move the focus across the six sliders and the OK entry. Left and right step the
    /// focused slider once per push, and confirm acts only on the OK entry. Highlights are redrawn
    /// every frame.
    /// </summary>
    private void HandleSettingsPanelInput()
    {
        if (SettingsPanel == null || !SettingsPanel.activeSelf || navigateAction == null) return;

        if (settingsSliders == null) {
            settingsSliders = new Slider[] { StoneCountSlider, EndCountSlider, DifficultySlider, OpponentTypeSlider, AITeamSlider, AILevelSlider };
        }
        Vector2 nav = navigateAction.action.ReadValue<Vector2>();

        // v11.8.0 上下動くのは階層移動（選択項目切替）
        if (Mathf.Abs(nav.y) > settingsInputThreshold)
        {
            if (canChangeSettingsFocus)
            {
                // Down moves toward OK (6) and up toward StoneCount (0), clamped at both ends.
                currentSettingsIndex = Mathf.Clamp(currentSettingsIndex + (nav.y < 0 ? 1 : -1), 0, 6);
                canChangeSettingsFocus = false;
            }
        }
        else if (Mathf.Abs(nav.y) < 0.1f && Mathf.Abs(nav.x) < 0.1f)
        {
            // The latch re-arms only when both axes are back near the centre, so a diagonal hold
            // cannot repeat steps on either axis.
            canChangeSettingsFocus = true;
        }

        // v11.8.0 左右動くのは設定項目内数値調節（連続加算可能）
        if (currentSettingsIndex < 6 && Mathf.Abs(nav.x) > settingsInputThreshold && canChangeSettingsFocus)
        {
            // The step is 1 for whole-number sliders and 0.1 otherwise, clamped to range: a stone
            // count of 8 goes to 9, and a slider at 0.5 goes to 0.6. Holding adds nothing more
            // until the stick returns to the centre.
            var s = settingsSliders[currentSettingsIndex];
            if (s != null) {
                s.value = Mathf.Clamp(s.value + (nav.x > 0 ? (s.wholeNumbers ? 1 : 0.1f) : -(s.wholeNumbers ? 1 : 0.1f)), s.minValue, s.maxValue);
                canChangeSettingsFocus = false;
            }
        }

        // v11.8.0 確定と決定ロックの厳重再接続
        if (confirmAction != null && confirmAction.action.WasPressedThisFrame() && currentSettingsIndex == 6)
        {
            // Confirm on a slider row does nothing; only the OK row runs the same handler as
            // clicking the button.
            SettingsOKButton.onClick.Invoke();
        }

        UpdateSettingsVisuals();
    }

    /// <summary>
    /// Each slider's target graphic and the OK button's image are tinted by currentSettingsIndex,
    /// with index 6 lighting the OK button.
    /// </summary>
    private void UpdateSettingsVisuals()
    {
        if (settingsSliders == null) return;
        for (int i = 0; i < settingsSliders.Length; i++)
        {
            if (settingsSliders[i]?.targetGraphic != null)
                settingsSliders[i].targetGraphic.color = (currentSettingsIndex == i) ? SelectedColor : UnselectedColor;
        }
        if (SettingsOKButton != null)
            SettingsOKButton.image.color = (currentSettingsIndex == 6) ? SelectedColor : UnselectedColor;
    }

    /// <summary>
    /// The toggle action opens or closes the volume panel from any state. While the panel is open,
    /// confirm closes it, a vertical push switches BGM/SE focus and horizontal tilt changes the
    /// focused volume.
    /// </summary>
    private void HandleVolumeControlInput()
    {
        if (volumeToggleAction != null && volumeToggleAction.action.WasPressedThisFrame())
        {
            VolumeSettingsPanel.SetActive(!VolumeSettingsPanel.activeSelf);
            if (VolumeSettingsPanel.activeSelf) isBgmSliderFocused = true;
            RefreshUI(stoneManager.CurrentGameState, MessageText.text);
        }

        if (VolumeSettingsPanel == null || !VolumeSettingsPanel.activeSelf) return;

        // When the menu opened the panel this frame, its confirm press is not also treated as a
        // close.
        if (confirmAction != null && confirmAction.action.WasPressedThisFrame() && !volumeOpenedByMenuThisFrame)
        {
            VolumeSettingsPanel.SetActive(false);
            RefreshUI(stoneManager.CurrentGameState, MessageText.text);
            return;
        }

        // Any vertical push over the threshold flips focus, whatever its direction.
        Vector2 vol = volumeControlAction.action.ReadValue<Vector2>();
        if (Mathf.Abs(vol.y) > stickSelectionThreshold)
        {
            if (canChangeSelection) {
                isBgmSliderFocused = !isBgmSliderFocused;
                canChangeSelection = false;
            }
        }
        else { canChangeSelection = true; }

        if (Mathf.Abs(vol.x) > 0.1f)
        {
            Slider s = isBgmSliderFocused ? BGMVolumeSlider : SEVolumeSlider;
            // Tilt over 0.1 changes volume at up to 0.5 per second, clamped to 0 through 1; full
            // right tilt held for 2 seconds raises a volume from 0 to 1.
            if (s != null) s.value = Mathf.Clamp01(s.value + (vol.x * Time.deltaTime * 0.5f));
        }

        // The highlight is redrawn each frame the panel is open, showing which slider the stick
        // controls.
        UpdateVolumeSliderVisuals();
    }

    private void UpdateVolumeSliderVisuals()
    {
        if (BGMVolumeSlider && SEVolumeSlider) {
            BGMVolumeSlider.targetGraphic.color = isBgmSliderFocused ? SelectedColor : UnselectedColor;
            SEVolumeSlider.targetGraphic.color = !isBgmSliderFocused ? SelectedColor : UnselectedColor;
        }
    }

    /// <summary>
    /// Application.Quit closes a built player; in the editor it has no effect.
    /// </summary>
    private void QuitGame() { Application.Quit(); }

    private void StopVictoryEffects() {
        if (victoryParticle != null) victoryParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    /// <summary>
    /// Exactly one of the two buttons is tinted SelectedColor; true means right rotation.
    /// </summary>
    private void UpdateRotationButtonVisuals(bool isRightRotation) {
        if (LeftRotationButton) LeftRotationButton.image.color = !isRightRotation ? SelectedColor : UnselectedColor;
        if (RightRotationButton) RightRotationButton.image.color = isRightRotation ? SelectedColor : UnselectedColor;
    }

    /// <summary>
    /// Counts every blocking panel, including the menu, next-end popup, title and the load panel
    /// from SaveLoadManager. Update uses it to gate stick and drag aiming, and RefreshUI uses it to
    /// hide the FGZ indicator.
    /// </summary>
    public bool IsAnyPanelActive() {
        return (SettingsPanel && SettingsPanel.activeSelf) || 
               (NextEndPanel && NextEndPanel.activeSelf) || 
               (VictoryPanel && VictoryPanel.activeSelf) ||
               (ConcedePanel && ConcedePanel.activeSelf) ||
               (UndoConfirmPanel && UndoConfirmPanel.activeSelf) ||
               (VolumeSettingsPanel && VolumeSettingsPanel.activeSelf) ||
               (saveLoadManager?.LoadGamePanel && saveLoadManager.LoadGamePanel.activeSelf) ||
               (QuitConfirmPanel && QuitConfirmPanel.activeSelf) ||
               (MenuPanel && MenuPanel.activeSelf) ||
               (FGZPanel && FGZPanel.activeSelf) ||
               (NoTickPanel && NoTickPanel.activeSelf) ||
               (TitlePanel && TitlePanel.activeSelf);
    }

    /// <summary>
    /// Subscribed to StoneManager.OnGameStateChanged in Start, and also called directly by the
    /// concede OK handler.
    /// </summary>
    private void OnGameStateChangedHandler(StoneManager.GameState newState, string message) {
        RefreshUI(newState, message);
    }

    /// <summary>
    /// Rebuilds every panel, button state and the trajectory preview from the given state. It runs
    /// on each state change and whenever a panel opens or closes, so any panel-dependent rule added
    /// here is re-applied on each of those calls.
    /// </summary>
    public void RefreshUI(StoneManager.GameState newState, string message)
    {
        if (MessageText) {
            MessageText.text = message;
            // The message panel is shown only when the message is non-empty.
            MessagePanel?.SetActive(!string.IsNullOrEmpty(message));
        }

        if (FGZPanel) {
            // The FGZ panel follows the state; each refresh while it is open highlights Undo
            // again, even if the player had moved the highlight to OK.
            FGZPanel.SetActive(newState == StoneManager.GameState.FGZViolation);
            if (FGZPanel.activeSelf) {
                isFGZOkSelected = false;
                UpdateTwoChoiceVisuals(isFGZOkSelected, FGZOkButton, FGZUndoButton);
            }
        }
        if (NoTickPanel) {
            // 【v12.0.2 バグ修正】正規レイアウトに戻る途中の過渡期でパネルのOnが漂うバグ（違反後1手の紅速射不可）を解消
            NoTickPanel.SetActive(newState == StoneManager.GameState.NoTickViolation);

            if (NoTickPanel.activeSelf) {
                // Each refresh in the NoTick state puts the highlight back on Undo at index 2.
                currentNoTickIndex = 2; // 規定の2番目（Undo）を初期値にする
                UpdateNoTickVisuals();
            }
        }

        if (FGZIndicatorPanel) {
            // Computed after the FGZ and NoTick panels are updated, so their new visibility counts
            // as an open panel.
            bool showIndicator = !IsAnyPanelActive() && stoneManager != null && stoneManager.TotalStonesThrown < stoneManager.freeGuardZoneStones;
            // v12.0.1 修復: 演出中は1手目の黄石プレビュー表示を強制的に排除
            if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive)
            {
                showIndicator = false;
            }
            FGZIndicatorPanel.SetActive(showIndicator);
        }

        if (NextEndPanel != null)
        {
            NextEndPanel.SetActive(newState == StoneManager.GameState.EndState);
        }

        if (newState == StoneManager.GameState.GameFinished) {
            // The panel is only filled when it is not already showing, so repeated GameFinished
            // refreshes do not restart the BGM or particles.
            if (VictoryPanel != null && !VictoryPanel.activeSelf) {
                VictoryPanel.SetActive(true);
                isVictoryRematchSelected = false;
                UpdateTwoChoiceVisuals(isVictoryRematchSelected, RematchButton, ExitButton);
                
                if (WinnerText != null) {
                    bool isDraw = stoneManager.RedTotalScore == stoneManager.YellowTotalScore;
                    // A tie shows the draw text with both totals. Otherwise the higher total names
                    // the winner, e.g. red 5 and yellow 3 give the red name, the suffix, then a
                    // line with both scores.
                    WinnerText.text = isDraw ? $"引き分け\n{stoneManager.RedTotalScore}{scoreSeparator}{stoneManager.YellowTotalScore}" : 
                        $"{(stoneManager.RedTotalScore > stoneManager.YellowTotalScore ? redTeamName : yellowTeamName)} {victorySuffix}\n{redTeamName} {stoneManager.RedTotalScore}{scoreSeparator}{stoneManager.YellowTotalScore} {yellowTeamName}";
                    if (!isDraw && AudioManager.Instance) AudioManager.Instance.PlayBGM(AudioManager.Instance.victoryBGM, true);
                    if (!isDraw && victoryParticle) {
                        var main = victoryParticle.main;
                        // The start colour is a two-colour gradient between the winner's team
                        // colour and mixColor.
                        main.startColor = new ParticleSystem.MinMaxGradient(stoneManager.RedTotalScore > stoneManager.YellowTotalScore ? redTeamColor : yellowTeamColor, mixColor);
                        victoryParticle.Play();
                    }
                }
            }
        } else {
            // Any other state hides the victory panel, including the state set by PrepareRematch.
            VictoryPanel?.SetActive(false);
        }

        // isAI marks a turn taken by the AI; ReadyToPrepare and EndState are the between-shot
        // states in which Prepare, Concede and Relocate apply.
        bool isAI = stoneManager != null && stoneManager.IsAITurn();
        bool normalActiveState = (newState == StoneManager.GameState.ReadyToPrepare || newState == StoneManager.GameState.EndState);
        bool launchReady = (newState == StoneManager.GameState.ReadyToLaunch);
        bool throwing = (newState == StoneManager.GameState.Throwing);
        bool isMenuOpen = (MenuPanel && MenuPanel.activeSelf);
        
        // Unlike IsAnyPanelActive, this list leaves out the menu and the next-end popup, so those
        // two do not lock the menu-level buttons.
        bool anyPanelOpen = (VictoryPanel && VictoryPanel.activeSelf) || 
                            (ConcedePanel && ConcedePanel.activeSelf) ||
                            (UndoConfirmPanel && UndoConfirmPanel.activeSelf) ||
                            (VolumeSettingsPanel && VolumeSettingsPanel.activeSelf) ||
                            (saveLoadManager?.LoadGamePanel && saveLoadManager.LoadGamePanel.activeSelf) ||
                            (QuitConfirmPanel && QuitConfirmPanel.activeSelf) ||
                            (FGZPanel && FGZPanel.activeSelf) ||
                            (NoTickPanel && NoTickPanel.activeSelf) ||
                            (TitlePanel && TitlePanel.activeSelf) ||
                            (SettingsPanel && SettingsPanel.activeSelf);
        // During an AI turn the menu-level buttons are locked unless the menu is open, so Quit and
        // the other entries stay usable from the menu.
        bool othersOpen = anyPanelOpen || (isAI && !isMenuOpen);

        // The menu button works in every state except a throw or an open popup; the volume button
        // is always usable.
        if (MenuOpenButton) MenuOpenButton.interactable = !anyPanelOpen && !throwing;
        if (VolumeOpenButton) VolumeOpenButton.interactable = true;

        // Concede and Relocate are allowed only between shots or while aiming, and never while
        // another panel is open.
        if (ConcedeButton) ConcedeButton.interactable = othersOpen == false && (normalActiveState || launchReady);
        if (RelocateButton)  RelocateButton.interactable = othersOpen == false && (normalActiveState || launchReady);
        if (QuitButton)      QuitButton.interactable = othersOpen == false && !throwing;
        if (CenterCheckButton) CenterCheckButton.interactable = othersOpen == false && !throwing;
        if (RankButton)      RankButton.interactable = othersOpen == false && !throwing;
        
        // An open menu also blocks aiming and shooting, which otherwise need ReadyToLaunch and a
        // human turn.
        bool controlsBlocked = anyPanelOpen || isMenuOpen;
        if (PrepareButton)   PrepareButton.interactable   = !controlsBlocked && normalActiveState;
        if (ShotButton)      ShotButton.interactable      = !controlsBlocked && launchReady && !isAI;
        if (LaunchForceSlider) LaunchForceSlider.interactable = !controlsBlocked && launchReady && !isAI;
        if (directionSlider) directionSlider.interactable = !controlsBlocked && launchReady && !isAI;
        if (LeftRotationButton) LeftRotationButton.interactable = !controlsBlocked && launchReady && !isAI;
        if (RightRotationButton) RightRotationButton.interactable = !controlsBlocked && launchReady && !isAI;
        
        // A positive rotation speed counts as right rotation and anything else as left, so the
        // highlight follows StoneManager rather than the last button pressed.
        if (stoneManager) UpdateRotationButtonVisuals(stoneManager.currentRotationSpeed > 0);
        
        if (predictor) {
            // A missing DifficultySlider counts as 0, which clears the preview. Otherwise the
            // preview is drawn only while a human can aim, and it is kept on screen during a
            // throw.
            if ((int)(DifficultySlider?.value ?? 0) == 0) predictor.ClearTrajectory();
            else {
                if (launchReady && !controlsBlocked && !isAI) predictor.UpdateTrajectory(stoneManager.StoneSpawnPosition, stoneManager.currentLaunchForce, stoneManager.currentLaunchDirectionX, stoneManager.currentRotationSpeed, 1f);
                else if (!throwing) predictor.ClearTrajectory();
            }
        }
    }
}
