// --- ファイルパス: Assets/Scripts/UI/ScoreboardManager.cs ---
using UnityEngine;
using TMPro;

/// <summary>
/// スコアボード（エンド数と両チームの合計点）
/// </summary>
public class ScoreboardManager : MonoBehaviour
{
    [Header("スコアボードUI")]
    public GameObject ScoreboardPanel;
    /// <summary>
    /// Rewritten every frame by Update.
    /// </summary>
    public TextMeshProUGUI ScoreboardText;

    [Header("マネージャー連携")]
    public StoneManager stoneManager;

    private void Start()
    {
        // Looked up only when not already assigned.
        if (stoneManager == null) stoneManager = FindFirstObjectByType<StoneManager>();
    }

    // 設定パネルでのエンド数変更も含め、毎フレーム StoneManager の値を映す
    private void Update()
    {
        // Skips the frame when either reference is missing, rather than throwing.
        if (stoneManager == null || ScoreboardText == null) return;
        ScoreboardText.text = $"第{stoneManager.CurrentEnd}/{stoneManager.MaxEnds}エンド  赤 {stoneManager.RedTotalScore} ー {stoneManager.YellowTotalScore} 黄";
    }

    public void SetScoreboardActive(bool active)
    {
        // Toggles only the panel; the text keeps updating while it is hidden.
        if (ScoreboardPanel != null) ScoreboardPanel.SetActive(active);
    }
}
