// --- ファイルパス: Assets/Scripts/System/SaveLoadManager.cs ---
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 試合のセーブ（JSON）とロードパネル
/// </summary>
public class SaveLoadManager : MonoBehaviour
{
    /// <summary>
    /// Team is stored as the enum's int value, 0 for Red and 1 for Yellow.
    /// </summary>
    [System.Serializable]
    public class StoneData
    {
        public int team;
        public Vector3 position;
    }

    [System.Serializable]
    public class SaveData
    {
        /// <summary>
        /// Flat public fields let JsonUtility write and read them. nextTeam holds the team to throw
        /// next, and LoadMatch works out the end's first team from it.
        /// </summary>
        public int maxStonesPerTeam, maxEnds, currentEnd, redTotalScore, yellowTotalScore, totalStonesThrown, nextTeam;
        public List<StoneData> stones = new List<StoneData>();
    }

    [Header("v10.3.0 ロードパネル")]
    public GameObject LoadGamePanel;
    public TextMeshProUGUI LoadGameInfoText;
    public Button LoadGameOKButton;
    public Button LoadGameCancelButton;

    [Header("マネージャー連携")]
    public StoneManager stoneManager;
    public GameUIManager gameUIManager;

    /// <summary>
    /// One fixed file, so each save overwrites the last.
    /// </summary>
    private string SavePath => Path.Combine(Application.persistentDataPath, "curling_save.json");

    private void Start()
    {
        if (stoneManager == null) stoneManager = FindFirstObjectByType<StoneManager>();
        if (gameUIManager == null) gameUIManager = FindFirstObjectByType<GameUIManager>();
        // The panel starts hidden.
        if (LoadGamePanel != null) LoadGamePanel.SetActive(false);
        if (LoadGameOKButton != null) LoadGameOKButton.onClick.AddListener(LoadGame);
        // Cancel passes the message shown at that moment back to RefreshUI, so closing the panel
        // leaves the message as it was.
        if (LoadGameCancelButton != null) LoadGameCancelButton.onClick.AddListener(() => ClosePanel(gameUIManager.MessageText.text));
    }

    public void SaveGame()
    {
        // Only resting stones away from the spawn point are saved, so a stone that is set but not
        // yet thrown, or one still moving, is left out. The thrown count is saved as it stands.
        var data = new SaveData
        {
            maxStonesPerTeam = stoneManager.MaxStonesPerTeam,
            maxEnds = stoneManager.MaxEnds,
            currentEnd = stoneManager.CurrentEnd,
            redTotalScore = stoneManager.RedTotalScore,
            yellowTotalScore = stoneManager.YellowTotalScore,
            totalStonesThrown = stoneManager.TotalStonesThrown,
            nextTeam = (int)stoneManager.CurrentTeam,
            stones = stoneManager.StonesInPlay.Where(s => !s.IsMoving && s.transform.position != stoneManager.StoneSpawnPosition)
                .Select(s => new StoneData { team = (int)s.team, position = s.transform.position }).ToList()
        };
        File.WriteAllText(SavePath, JsonUtility.ToJson(data));
        // The confirmation goes through RefreshUI with the game state unchanged.
        gameUIManager.RefreshUI(stoneManager.CurrentGameState, "ゲームをセーブしました");
    }

    public void OpenLoadPanel()
    {
        // The file is read each time the panel opens. Without a file the panel says there is no
        // save and the OK button is disabled.
        var data = ReadSave();
        LoadGamePanel.SetActive(true);
        LoadGameInfoText.text = data == null ? "セーブデータがありません" :
            $"第{data.currentEnd}エンド {data.totalStonesThrown}投目まで  赤 {data.redTotalScore} ー {data.yellowTotalScore} 黄";
        LoadGameOKButton.interactable = data != null;
    }

    /// <summary>
    /// Returns null when no save file exists.
    /// </summary>
    private SaveData ReadSave() => File.Exists(SavePath) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath)) : null;

    private void LoadGame()
    {
        // Reads the file again rather than keeping what the panel showed.
        var data = ReadSave();
        if (data == null) return;
        LoadGamePanel.SetActive(false);
        stoneManager.LoadMatch(data); // 状態の通知で UI も更新される
    }

    private void ClosePanel(string message)
    {
        LoadGamePanel.SetActive(false);
        gameUIManager.RefreshUI(stoneManager.CurrentGameState, message);
    }
}
