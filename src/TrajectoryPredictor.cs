// --- ファイルパス: Assets/Scripts/Game/TrajectoryPredictor.cs ---
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ガイド表示: 投げた石が単独で進む軌道を止まる位置まで線で示す
/// </summary>
public class TrajectoryPredictor : MonoBehaviour
{
    [Header("軌道ライン")]
    public LineRenderer lineRenderer;

    public void UpdateTrajectory(Vector3 start, float force, float directionX, float rotationSpeed, float frictionScale)
    {
        if (lineRenderer == null) return;
        var path = new List<Vector3>();
        // PredictRest fills path with the predicted run of a lone stone, ending where it stops;
        // the line is resized to that point count before the points are copied in.
        StoneController.PredictRest(start, force, directionX, rotationSpeed, frictionScale, path);
        lineRenderer.positionCount = path.Count;
        lineRenderer.SetPositions(path.ToArray());
    }

    public void ClearTrajectory()
    {
        // Setting zero points hides the guide but leaves the renderer enabled.
        if (lineRenderer != null) lineRenderer.positionCount = 0;
    }
}
