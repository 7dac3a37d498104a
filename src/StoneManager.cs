// --- ファイルパス: Assets/Scripts/Game/StoneManager.cs ---
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;

/// <summary>
/// 試合の進行: 石の準備・投球・運動・得点・エンド・FGZ/No-Tickルール・Undo・AIの手番
/// 状態が変わるたびに OnGameStateChanged(状態, メッセージ) を通知する
/// </summary>
public class StoneManager : MonoBehaviour
{
    /// <summary>
    /// ReadyToPrepare waits for a stone to be set, ReadyToLaunch for the shot, and Throwing lasts
    /// while stones move. The two violation states wait for ExecuteFGZPenalty or an undo, and
    /// No-Tick also for AcceptNoTickViolation.
    /// </summary>
    public enum GameState { ReadyToPrepare, ReadyToLaunch, Throwing, EndState, GameFinished, FGZViolation, NoTickViolation }

    /// <summary>
    /// Raised by every SetState call, after CurrentGameState has changed.
    /// </summary>
    public event System.Action<GameState, string> OnGameStateChanged;
    public GameState CurrentGameState { get; private set; } = GameState.ReadyToPrepare;

    [Header("試合設定")]
    public int MaxStonesPerTeam = 8;
    public int MaxEnds = 8;
    /// <summary>
    /// Checked only in UpdateGuide, where it decides whether the guide is drawn.
    /// </summary>
    public bool IsEasyMode = false;
    public bool IsAIOpponent = false;
    /// <summary>
    /// With IsAIOpponent set, this team's turns are played by AITurnRoutine.
    /// </summary>
    public StoneController.Team AITeam = StoneController.Team.Red;

    [Header("投擲パラメータ")]
    public float currentLaunchForce = 3.0f;     // 初速 (m/s)
    public float currentLaunchDirectionX = 0f;  // -1(左)〜1(右)
    /// <summary>
    /// Only the sign reaches the motion model; SetRotationDirection stores ±1.
    /// </summary>
    public float currentRotationSpeed = 1f;     // >0: 右回転, <0: 左回転
    /// <summary>
    /// The sheet values below are world positions; with the spawn at the origin they read as
    /// distances from it along +Z.
    /// </summary>
    public Vector3 StoneSpawnPosition = Vector3.zero;

    [Header("シート寸法 (m) 投球位置からの距離")]
    public float FarHogLineZ = 21.95f;
    public Vector3 TeePosition = new Vector3(0f, 0f, 28.35f);
    public float HouseRadius = 1.83f;
    /// <summary>
    /// A stone wholly past the back line, or touching a side line at ±SideLineX, is removed while
    /// stones move.
    /// </summary>
    public float BackLineZ = 30.18f;
    public float SideLineX = 2.375f;

    [Header("FGZルール")]
    [Tooltip("エンドの最初の何投までFGZ・No-Tickルールを適用するか")]
    public int freeGuardZoneStones = 5;

    [Header("石アイコン・順位表示")]
    public GameObject RedStoneIconPanel;
    public GameObject YellowStoneIconPanel;
    public GameObject RankPanel;
    public TextMeshProUGUI RankText;

    [Header("AI")]
    [Tooltip("AIの準備・狙い・投球の間隔（秒）")]
    public float aiStepDelay = 1.0f;

    [Header("マネージャー連携")]
    public TrajectoryPredictor predictor;
    public CameraController cameraController;
    public AIManager aiManager;
    public EvolutionManager evolutionManager;

    public int CurrentEnd { get; private set; } = 1;
    public int RedTotalScore { get; private set; }
    public int YellowTotalScore { get; private set; }
    public int TotalStonesThrown { get; private set; } // このエンドで投げた石の数
    /// <summary>
    /// Throws alternate starting with firstTeam: with Yellow first and 3 stones thrown, Red throws
    /// next.
    /// </summary>
    public StoneController.Team CurrentTeam => TotalStonesThrown % 2 == 0 ? firstTeam : Other(firstTeam);
    public IReadOnlyList<StoneController> StonesInPlay => stones;
    public string InitialPrepareMessage => $"第{CurrentEnd}エンド：{TeamName(CurrentTeam)}の先攻です。準備ボタンを押してください";

    /// <summary>投球前のシートの様子（Undo・ペナルティ・ルール判定用）</summary>
    private class Snapshot
    {
        /// <summary>
        /// The stones other than the one being thrown, with their team and position at launch, so
        /// restoring them drops the thrown stone.
        /// </summary>
        public List<(StoneController stone, StoneController.Team team, Vector3 position)> stones;
        public int thrown, red, yellow;
        public StoneController.Team first;
    }

    /// <summary>
    /// Holds every stone object of the end. Stones are added only in SpawnStone and destroyed only
    /// through ClearStones and RemoveStones.
    /// </summary>
    private readonly List<StoneController> stones = new List<StoneController>();
    /// <summary>
    /// The stone set by ProcessSetButton; OnStonesStopped reads its team as the thrower.
    /// </summary>
    private StoneController currentStone;
    /// <summary>
    /// Red at the start of each match; an end that scores hands it to the scorer.
    /// </summary>
    private StoneController.Team firstTeam = StoneController.Team.Red;
    /// <summary>
    /// Null until the first launch, and again after an undo, end reset, rematch or load, which
    /// keeps undo from going back further.
    /// </summary>
    private Snapshot previous;
    /// <summary>
    /// Frame time not yet spent on whole simulation steps.
    /// </summary>
    private float simulationTime;

    private void Start()
    {
        // Fills only the references not already assigned.
        if (predictor == null) predictor = FindFirstObjectByType<TrajectoryPredictor>();
        if (cameraController == null) cameraController = FindFirstObjectByType<CameraController>();
        if (aiManager == null) aiManager = FindFirstObjectByType<AIManager>();
        if (evolutionManager == null) evolutionManager = FindFirstObjectByType<EvolutionManager>();
        if (RankPanel != null) RankPanel.SetActive(false);
    }

    public static string TeamName(StoneController.Team team) => team == StoneController.Team.Red ? "赤" : "黄";
    private static StoneController.Team Other(StoneController.Team team) => team == StoneController.Team.Red ? StoneController.Team.Yellow : StoneController.Team.Red;

    /// <summary>
    /// The rank text is refreshed before listeners run, so they see the current standings.
    /// </summary>
    private void SetState(GameState state, string message)
    {
        CurrentGameState = state;
        if (RankPanel != null && RankPanel.activeSelf) UpdateRankText();
        OnGameStateChanged?.Invoke(state, message);
    }

    // --- 設定 ---
    public void SetMaxStones(int count) { MaxStonesPerTeam = count; }
    public void SetMaxEnds(int count) { MaxEnds = count; }
    public bool IsAITurn() { return IsAIOpponent && CurrentTeam == AITeam; }

    public void StartPlayBGM()
    {
        if (AudioManager.Instance != null) AudioManager.Instance.PlayBGM(AudioManager.Instance.gameBGM, true);
    }

    // 設定パネルのOKボタンからリフレクションで呼ばれる
    private void InitializeStoneIconsOnStart()
    {
        RedStoneIconPanel?.SetActive(true);
        YellowStoneIconPanel?.SetActive(true);
        UpdateStoneIcons();
    }

    /// <summary>各チームの残り石の数だけアイコンを表示する</summary>
    private void UpdateStoneIcons()
    {
        // The first team throws the odd-numbered stones. After 3 throws it has thrown 2 and the
        // other team 1, so with 8 per team the icons show 6 and 7.
        int firstThrown = (TotalStonesThrown + 1) / 2, secondThrown = TotalStonesThrown / 2;
        bool redFirst = firstTeam == StoneController.Team.Red;
        ShowIcons(RedStoneIconPanel, "RedStoneIcon", MaxStonesPerTeam - (redFirst ? firstThrown : secondThrown));
        ShowIcons(YellowStoneIconPanel, "YellowStoneIcon", MaxStonesPerTeam - (redFirst ? secondThrown : firstThrown));
    }

    private void ShowIcons(GameObject panel, string iconName, int left)
    {
        if (panel == null) return;
        // Icons are created until there are MaxStonesPerTeam children; icons beyond that are kept
        // but not created.
        for (int i = panel.transform.childCount; i < MaxStonesPerTeam; i++)
            new GameObject(iconName + (i + 1)).transform.SetParent(panel.transform);
        // The first `left` children are shown and the rest hidden, so a count of zero or less
        // hides them all.
        for (int i = 0; i < panel.transform.childCount; i++)
            panel.transform.GetChild(i).gameObject.SetActive(i < left);
    }

    // --- 投擲パラメータ ---
    public void SetLaunchForce(float force) { currentLaunchForce = force; UpdateGuide(); }
    /// <summary>
    /// Each setter redraws or clears the guide at once.
    /// </summary>
    public void SetLaunchDirectionX(float directionX) { currentLaunchDirectionX = directionX; UpdateGuide(); }
    public void SetRotationDirection(bool right) { currentRotationSpeed = right ? 1f : -1f; UpdateGuide(); }

    private void UpdateGuide()
    {
        if (predictor == null) return;
        // The guide is drawn only on a human's turn in easy mode once a stone is set; in every
        // other case it is cleared.
        if (CurrentGameState == GameState.ReadyToLaunch && IsEasyMode && !IsAITurn())
            predictor.UpdateTrajectory(StoneSpawnPosition, currentLaunchForce, currentLaunchDirectionX, currentRotationSpeed, 1f);
        else predictor.ClearTrajectory();
    }

    // --- 準備・投球 ---
    public void ProcessSetButton()
    {
        // Ignored unless a stone may be set, so a second click does not set a second stone.
        if (CurrentGameState != GameState.ReadyToPrepare) return;
        // The stone joins stones at once, so it moves and collides with the others from the first
        // step.
        currentStone = SpawnStone(CurrentTeam, StoneSpawnPosition);
        // Setting a stone also returns the camera to the throwing view.
        ToggleCenterCheck(true);
        SetState(GameState.ReadyToLaunch, $"{TeamName(CurrentTeam)}の石をセットしました。ウェイト・方向・回転を決めてショット！");
    }

    public void LaunchCurrentStone()
    {
        if (CurrentGameState != GameState.ReadyToLaunch || currentStone == null) return;
        // The snapshot is taken before the count goes up, so undo restores the count from before
        // this throw.
        previous = new Snapshot
        {
            stones = stones.Where(s => s != currentStone).Select(s => (s, s.team, s.transform.position)).ToList(),
            thrown = TotalStonesThrown, red = RedTotalScore, yellow = YellowTotalScore, first = firstTeam
        };
        TotalStonesThrown++;
        UpdateStoneIcons();
        currentStone.Launch(currentLaunchForce, currentLaunchDirectionX, currentRotationSpeed);
        // Motion starts from an empty accumulator, so time left over from an earlier throw adds no
        // step.
        simulationTime = 0f;
        SetState(GameState.Throwing, $"{TeamName(currentStone.team)}の投球中…");
    }

    private StoneController SpawnStone(StoneController.Team team, Vector3 position)
    {
        var stone = new GameObject($"{TeamName(team)}の石").AddComponent<StoneController>();
        stone.team = team;
        stone.transform.position = position;
        stones.Add(stone);
        return stone;
    }

    private void ClearStones()
    {
        foreach (var stone in stones) Destroy(stone.gameObject);
        stones.Clear();
        currentStone = null;
    }

    private void RemoveStones(System.Predicate<StoneController> outOfPlay)
    {
        // The matches are copied to a list first, so the stones list can change during the loop.
        foreach (var stone in stones.Where(s => outOfPlay(s)).ToList())
        {
            stones.Remove(stone);
            Destroy(stone.gameObject);
        }
    }

    // --- 運動 ---
    private void Update()
    {
        // Motion runs only while Throwing.
        if (CurrentGameState != GameState.Throwing) return;
        simulationTime += Time.deltaTime;
        // Fixed-step loop: a 1/60 s frame runs four 1/240 s steps, and leftover time carries to
        // the next frame.
        while (simulationTime >= StoneController.SimulationStep)
        {
            simulationTime -= StoneController.SimulationStep;
            foreach (var stone in stones) stone.Move(StoneController.SimulationStep);
            // Each pair is tested once per step, after all stones have moved.
            for (int i = 0; i < stones.Count; i++)
                for (int j = i + 1; j < stones.Count; j++) stones[i].CollideWith(stones[j]);
            // バックラインを越えた石・サイドラインに触れた石はプレー外
            RemoveStones(s => s.transform.position.z - StoneController.Radius > BackLineZ || Mathf.Abs(s.transform.position.x) + StoneController.Radius > SideLineX);
        }
        // Waits until every remaining stone has stopped.
        if (stones.Any(s => s.IsMoving)) return;

        // 奥のホッグラインに届かなかった石もプレー外
        RemoveStones(s => s.transform.position.z < FarHogLineZ);
        OnStonesStopped();
    }

    private void OnStonesStopped()
    {
        var thrower = currentStone.team;
        // The thrown stone is already counted, so with freeGuardZoneStones at 5 the rule covers
        // throws 1 to 5 of the end.
        if (TotalStonesThrown <= freeGuardZoneStones)
        {
            // 投球前にフリーガードゾーンにあった相手の石
            var guards = previous.stones.Where(s => s.team != thrower && IsInFreeGuardZone(s.position)).ToList();
            // Contains compares object references, so a guard removed from play during this throw
            // makes a violation.
            if (guards.Any(g => !stones.Contains(g.stone)))
            {
                SetState(GameState.FGZViolation, $"FGZ違反：{TeamName(thrower)}がフリーガードゾーンの{TeamName(Other(thrower))}の石をプレー外に出しました");
                return;
            }
            // A centre-line guard counts as moved only if it has left the centre line, not if it
            // merely shifted along it.
            if (guards.Any(g => IsOnCentreLine(g.position) && !IsOnCentreLine(g.stone.transform.position)))
            {
                SetState(GameState.NoTickViolation, $"No-Tick違反：{TeamName(thrower)}がセンターライン上の{TeamName(Other(thrower))}のガードを動かしました");
                return;
            }
        }
        // With no violation, or past the rule's throws, play passes on with no extra message.
        NextTurn("");
    }

    /// <summary>
    /// Between the far hog line and the tee line, and not touching the house. At x = 0, z = 26.3
    /// lies 2.05 m from the tee, beyond 1.83 + 0.145 = 1.975, so it is in the zone; z = 26.4, at
    /// 1.95 m, is not.
    /// </summary>
    private bool IsInFreeGuardZone(Vector3 p) => p.z >= FarHogLineZ && p.z < TeePosition.z && DistanceToTee(p) > HouseRadius + StoneController.Radius;
    /// <summary>
    /// The stone touches the centre line when its centre lies within one radius of x = 0.
    /// </summary>
    private static bool IsOnCentreLine(Vector3 p) => Mathf.Abs(p.x) <= StoneController.Radius;
    /// <summary>
    /// Distance in the sheet plane, ignoring height.
    /// </summary>
    private float DistanceToTee(Vector3 p) => Mathf.Sqrt((p.x - TeePosition.x) * (p.x - TeePosition.x) + (p.z - TeePosition.z) * (p.z - TeePosition.z));

    private void NextTurn(string prefix)
    {
        // Both teams have thrown every stone (16 with 8 per team), so the end is scored instead of
        // starting another turn.
        if (TotalStonesThrown >= MaxStonesPerTeam * 2)
        {
            ScoreEnd();
            return;
        }
        SetState(GameState.ReadyToPrepare, $"{prefix}{TeamName(CurrentTeam)}の番です。準備ボタンを押してください");
        // Called after the state change, so the AI check sees ReadyToPrepare.
        CheckAndStartAITurn();
    }

    // --- 得点 ---
    private List<StoneController> RankedStonesInHouse() =>
        stones.Where(s => DistanceToTee(s.transform.position) <= HouseRadius + StoneController.Radius)
              .OrderBy(s => DistanceToTee(s.transform.position)).ToList();

    /// <summary>
    /// ティーに最も近い石のチームが、相手の最も近い石より内側にある自分の石の数だけ得点する
    /// </summary>
    private void ScoreEnd()
    {
        // Stones touching the house count, closest first.
        var ranked = RankedStonesInHouse();
        // Counts the leading run of the closest stone's team: a ranking of Red, Red, Yellow, Red
        // gives Red 2.
        int points = ranked.Count == 0 ? 0 : ranked.TakeWhile(s => s.team == ranked[0].team).Count();
        string result = "ブランクエンド";
        // A blank end scores nothing and leaves the first team unchanged.
        if (points > 0)
        {
            var scorer = ranked[0].team;
            if (scorer == StoneController.Team.Red) RedTotalScore += points; else YellowTotalScore += points;
            firstTeam = scorer; // 得点したチームが次のエンドの先攻
            result = $"{TeamName(scorer)} {points}点";
        }
        // The last end finishes the match; any other end waits for ResetEnd.
        if (CurrentEnd >= MaxEnds) SetState(GameState.GameFinished, $"第{CurrentEnd}エンド終了：{result}。試合終了");
        else SetState(GameState.EndState, $"第{CurrentEnd}エンド終了：{result}");
    }

    public void ResetEnd()
    {
        ClearStones();
        // Moves to the next end; firstTeam keeps the value ScoreEnd left.
        CurrentEnd++;
        TotalStonesThrown = 0;
        previous = null;
        UpdateStoneIcons();
        ToggleCenterCheck(true);
        SetState(GameState.ReadyToPrepare, InitialPrepareMessage);
        CheckAndStartAITurn();
    }

    public void PrepareRematch()
    {
        ClearStones();
        CurrentEnd = 1;
        // Settings such as MaxEnds and MaxStonesPerTeam are kept, while scores, end and first team
        // go back to their starting values.
        RedTotalScore = YellowTotalScore = TotalStonesThrown = 0;
        firstTeam = StoneController.Team.Red;
        previous = null;
        UpdateStoneIcons();
        ToggleCenterCheck(true);
        SetState(GameState.ReadyToPrepare, "");
    }

    // --- Undo・ルール ---
    public void RelocateStonesToPreviousState()
    {
        // Goes back one throw only, and not while stones move. previous is cleared below, so a
        // second undo does nothing until another throw.
        if (previous == null || CurrentGameState == GameState.Throwing) return;
        // Stones are rebuilt as new objects at their saved positions.
        RestoreStones(previous);
        TotalStonesThrown = previous.thrown;
        RedTotalScore = previous.red;
        YellowTotalScore = previous.yellow;
        firstTeam = previous.first;
        previous = null;
        UpdateStoneIcons();
        SetState(GameState.ReadyToPrepare, $"1投前に戻しました。{TeamName(CurrentTeam)}の番です");
        CheckAndStartAITurn();
    }

    private void RestoreStones(Snapshot snapshot)
    {
        // Every current stone is destroyed, including the thrown one, which the snapshot does not
        // hold.
        ClearStones();
        foreach (var s in snapshot.stones) SpawnStone(s.team, s.position);
    }

    /// <summary>ペナルティ: 投げた石を取り除き、動いた石を元に戻す。投げた石は1投として数える</summary>
    public void ExecuteFGZPenalty()
    {
        if (CurrentGameState != GameState.FGZViolation && CurrentGameState != GameState.NoTickViolation) return;
        // The throw count is not restored, so the removed stone still counts as thrown.
        RestoreStones(previous);
        NextTurn("ペナルティ：投げた石を取り除き、石を元に戻しました。");
    }

    public void AcceptNoTickViolation()
    {
        // Accepting leaves the stones where they came to rest; an FGZ violation has no such accept
        // path.
        if (CurrentGameState == GameState.NoTickViolation) NextTurn("");
    }

    // --- カメラ・順位表示 ---
    /// <summary>false: 投球視点とハウス視点を切り替える / true: 投球視点に戻す</summary>
    public void ToggleCenterCheck(bool returnToThrowView)
    {
        if (cameraController == null) return;
        // With false the view flips between the throw and house views; with true it returns to the
        // throw view.
        if (returnToThrowView || cameraController.IsHouseView) cameraController.MoveToThrowView();
        else cameraController.MoveToHouseView();
    }

    public void ToggleRankDisplay()
    {
        if (RankPanel == null) return;
        RankPanel.SetActive(!RankPanel.activeSelf);
        // The text is computed when the panel opens, and afterwards by SetState while it stays
        // open.
        if (RankPanel.activeSelf) UpdateRankText();
    }

    private void UpdateRankText()
    {
        if (RankText == null) return;
        var ranked = RankedStonesInHouse();
        // Distances print with two decimals, and the closest stone is numbered 1.
        RankText.text = ranked.Count == 0 ? "ハウス内に石はありません" :
            string.Join("\n", ranked.Select((s, i) => $"{i + 1}. {TeamName(s.team)} {DistanceToTee(s.transform.position):F2}m"));
    }

    // --- AI ---
    /// <summary>AIの手番なら、石をセットし、間をおいて狙いを決め、投げる</summary>
    public void CheckAndStartAITurn()
    {
        // Nothing happens unless a stone may be set, it is the AI team's turn and an AIManager
        // exists.
        if (CurrentGameState != GameState.ReadyToPrepare || !IsAITurn() || aiManager == null) return;
        ProcessSetButton();
        // The stone is set at once; the routine aims and throws it later.
        StartCoroutine(AITurnRoutine(currentStone));
    }

    private IEnumerator AITurnRoutine(StoneController stone)
    {
        yield return new WaitForSeconds(aiStepDelay);
        // After each wait the routine stops if the state changed or another stone was set, as
        // after an undo, load or rematch.
        if (CurrentGameState != GameState.ReadyToLaunch || currentStone != stone) yield break;
        // 人の狙い（スライダーに映っている値）は、AIの投球後に戻す
        float force = currentLaunchForce, directionX = currentLaunchDirectionX;
        // AimShot sets the weight and direction through SetLaunchForce and SetLaunchDirectionX.
        aiManager.AimShot(this);
        yield return new WaitForSeconds(aiStepDelay);
        if (CurrentGameState == GameState.ReadyToLaunch && currentStone == stone) LaunchCurrentStone();
        // The human's values come back even when the throw was skipped at the second check.
        currentLaunchForce = force;
        currentLaunchDirectionX = directionX;
    }

    // --- ロード ---
    public void LoadMatch(SaveLoadManager.SaveData data)
    {
        ClearStones();
        MaxStonesPerTeam = data.maxStonesPerTeam;
        MaxEnds = data.maxEnds;
        CurrentEnd = data.currentEnd;
        RedTotalScore = data.redTotalScore;
        YellowTotalScore = data.yellowTotalScore;
        TotalStonesThrown = data.totalStonesThrown;
        var next = (StoneController.Team)data.nextTeam;
        // Inverts the CurrentTeam rule: with 3 stones thrown and Yellow next, Red threw first.
        firstTeam = TotalStonesThrown % 2 == 0 ? next : Other(next);
        foreach (var s in data.stones) SpawnStone((StoneController.Team)s.team, s.position);
        // Undo cannot go back past a load.
        previous = null;
        UpdateStoneIcons();
        ToggleCenterCheck(true);
        SetState(GameState.ReadyToPrepare, $"セーブデータをロードしました。{TeamName(CurrentTeam)}の番です");
        CheckAndStartAITurn();
    }
}
