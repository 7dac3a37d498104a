// --- ファイルパス: Assets/Scripts/Camera/CameraController.cs ---
using UnityEngine;

/// <summary>
/// カメラ視点の切り替え（投球視点・ハウス視点・コンシード視点）
/// </summary>
public class CameraController : MonoBehaviour
{
    [Header("カメラ視点 (m)")]
    public Vector3 throwViewPosition = new Vector3(0f, 2f, -4f);
    /// <summary>
    /// Its z matches StoneManager's default TeePosition, so this view looks down over the tee from
    /// 10 m up.
    /// </summary>
    public Vector3 houseViewPosition = new Vector3(0f, 10f, 28.35f);
    public Vector3 concedeViewPosition = new Vector3(0f, 20f, 14f);

    /// <summary>
    /// True only while the camera sits on the house preset; ToggleCenterCheck uses this to flip
    /// between the two views.
    /// </summary>
    public bool IsHouseView => transform.position == houseViewPosition;

    private void Start()
    {
        // Each run starts from the throwing view.
        MoveToThrowView();
    }

    public void MoveToThrowView() { transform.position = throwViewPosition; }
    public void MoveToHouseView() { transform.position = houseViewPosition; }
    public void MoveToConcedeView() { transform.position = concedeViewPosition; }
}
