// --- ファイルパス: Assets/Scripts/Game/EvolutionManager.cs ---
using UnityEngine;

/// <summary>
/// エボリューション演出の状態。演出中は GameUIManager が入力を止め、FGZ表示を隠す。
/// </summary>
public class EvolutionManager : MonoBehaviour
{
    [Header("演出状態")]
    public bool isEvolutionActive = false;
}
