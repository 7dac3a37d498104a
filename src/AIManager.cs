// --- ファイルパス: Assets/Scripts/AI/AIManager.cs ---
using UnityEngine;

/// <summary>
/// AI対戦相手のねらい: ガイドと同じ運動計算でティーに止まるウェイトと方向を求め、
/// レベルに応じた誤差を加える（レベルが高いほど誤差が小さい）
/// </summary>
public class AIManager : MonoBehaviour
{
    /// <summary>
    /// Level L multiplies both error limits by 1/(L+1): level 0 uses them in full, and level 9 uses
    /// one tenth.
    /// </summary>
    [Header("AI設定")]
    [Range(0, 9)] public int AILevel = 1;

    [Header("レベル0のねらいの誤差（レベルLでは 1/(L+1) 倍）")]
    [Tooltip("ウェイトの誤差の上限 (m/s)")]
    public float forceError = 0.06f;
    [Tooltip("方向の誤差の上限")]
    public float directionError = 0.3f;

    public void AimShot(StoneManager stoneManager)
    {
        Vector3 start = stoneManager.StoneSpawnPosition;
        Vector3 target = stoneManager.TeePosition;
        float rotation = stoneManager.currentRotationSpeed;
        float targetDistance = Vector3.Distance(start, target);
        // Starts from the current weight when it is positive, otherwise from 1 m/s, then refines
        // it over eight simulated throws.
        float force = stoneManager.currentLaunchForce > 0f ? stoneManager.currentLaunchForce : 1f;
        float direction = 0f;
        for (int i = 0; i < 8; i++)
        {
            Vector3 rest = StoneController.PredictRest(start, force, direction, rotation, 1f);
            // 止まるまでの距離は初速の2乗に比例する。横のずれは方向で打ち消す
            force *= Mathf.Sqrt(targetDistance / Mathf.Max(Vector3.Distance(start, rest), 0.01f));
            // The sideways miss is divided by the sideways offset a direction of 1 gives over the
            // distance. With the tee 28.35 m away that offset is about 2.835 m, so stopping 0.3 m
            // right lowers direction by about 0.106.
            direction -= (rest.x - target.x) / (targetDistance * StoneController.MaxLaunchAngle);
        }
        float scale = 1f / (AILevel + 1);
        // The noise is uniform, so at level 1 the weight moves by at most ±0.03 m/s.
        stoneManager.SetLaunchForce(force + Random.Range(-forceError, forceError) * scale);
        // The direction is clamped to the slider range -1 to 1; the weight above is not clamped.
        stoneManager.SetLaunchDirectionX(Mathf.Clamp(direction + Random.Range(-directionError, directionError) * scale, -1f, 1f));
    }
}
