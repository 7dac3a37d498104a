// --- ファイルパス: Assets/Scripts/Game/StoneController.cs ---
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ストーン1個の状態と運動（摩擦・カール・衝突）
/// 軌道予測(TrajectoryPredictor)とAIも同じ運動計算(Advance)を使う
/// </summary>
public class StoneController : MonoBehaviour
{
    /// <summary>
    /// These int values are what SaveData stores.
    /// </summary>
    public enum Team { Red = 0, Yellow = 1 }

    public const float Radius = 0.145f;            // ストーン半径 (m)
    /// <summary>
    /// 240 steps per second, so a 1/60 s frame runs 4 steps.
    /// </summary>
    public const float SimulationStep = 1f / 240f; // 運動計算の刻み (s)
    /// <summary>
    /// Constant deceleration: a stone launched at 3 m/s stops after 3/0.16 = 18.75 s, having gone
    /// about 3²/(2×0.16) ≈ 28.1 m, just short of the tee at 28.35 m.
    /// </summary>
    public const float Friction = 0.16f;           // 摩擦による減速 (m/s^2)
    /// <summary>
    /// The heading turns by this angle per metre travelled, whatever the speed, so a 28 m run curls
    /// about 0.07 rad in total.
    /// </summary>
    public const float CurlPerMetre = 0.0025f;     // 進んだ距離1mあたりの曲がり (rad)
    /// <summary>
    /// Direction ±1 aims about 5.7 degrees left or right of straight down the sheet.
    /// </summary>
    public const float MaxLaunchAngle = 0.1f;      // 方向 ±1 のときの投球角 (rad)

    [Header("ストーン状態")]
    public Team team;
    public Vector3 velocity;
    /// <summary>
    /// Advance uses only the sign.
    /// </summary>
    public float rotationSpeed; // >0: 右回転（右へ曲がる）, 0: 回転なし

    /// <summary>
    /// Advance sets velocity to exactly zero when a stone stops, so this exact comparison does turn
    /// false.
    /// </summary>
    public bool IsMoving => velocity != Vector3.zero;

    public void Launch(float force, float directionX, float rotation)
    {
        velocity = LaunchVelocity(force, directionX);
        rotationSpeed = rotation;
    }

    public void Move(float dt)
    {
        Vector3 position = transform.position;
        // Stones in play use friction scale 1.
        Advance(ref position, ref velocity, rotationSpeed, 1f, dt);
        transform.position = position;
    }

    /// <summary>
    /// 同じ質量の石どうしの衝突: 接している2石が近づいているとき、中心を結ぶ方向の速度を交換する
    /// </summary>
    public void CollideWith(StoneController other)
    {
        Vector3 d = other.transform.position - transform.position;
        float distance = d.magnitude;
        // Stones that are not touching are skipped, and so are coinciding centres, whose normal
        // would divide by zero.
        if (distance >= Radius * 2f || distance == 0f) return;
        Vector3 normal = d * (1f / distance);
        float closing = Vector3.Dot(velocity - other.velocity, normal);
        // A closing speed of zero or less means the stones already move apart, so a separating
        // pair is not pushed again.
        if (closing <= 0f) return;
        velocity -= normal * closing;
        // For equal masses the normal parts swap and the sideways parts stay: a stone at 2 m/s
        // hitting a resting one head-on stops, and the other leaves at 2 m/s.
        other.velocity += normal * closing;
    }

    /// <summary>ウェイト(初速 m/s)と方向(-1〜1)から初速度を作る。前方は +Z、右は +X</summary>
    public static Vector3 LaunchVelocity(float force, float directionX)
    {
        float angle = directionX * MaxLaunchAngle;
        // The result has magnitude force; direction 1 gives about (0.0998, 0, 0.995) × force.
        return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * force;
    }

    /// <summary>
    /// 1刻み分の運動: 回転の向きへ進行方向を曲げ（カール）、摩擦で減速し、止まれば速度0
    /// </summary>
    public static void Advance(ref Vector3 position, ref Vector3 velocity, float rotationSpeed, float frictionScale, float dt)
    {
        float speed = velocity.magnitude;
        float slowDown = Friction * frictionScale * dt;
        // A stone whose speed is at most one step's slowdown stops at once, so speed never goes
        // negative.
        if (speed <= slowDown)
        {
            velocity = Vector3.zero;
            return;
        }
        // Only the sign of rotation matters, and zero rotation runs straight.
        float side = rotationSpeed > 0f ? 1f : rotationSpeed < 0f ? -1f : 0f;
        // The turn angle is CurlPerMetre times the distance moved in this step: at 3 m/s one step
        // covers 0.0125 m and turns about 0.00003 rad.
        float turn = CurlPerMetre * speed * dt * side;
        float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn);
        // Rotates the (x, z) heading so a positive turn swings +Z toward +X, then scales the speed
        // down by slowDown.
        velocity = new Vector3(velocity.x * cos + velocity.z * sin, 0f, velocity.z * cos - velocity.x * sin) * ((speed - slowDown) / speed);
        // Position moves with the velocity already updated for this step.
        position += velocity * dt;
    }

    /// <summary>
    /// 他の石がないときに止まる位置。path を渡すと 0.1 秒ごとの通過点も入れる
    /// </summary>
    public static Vector3 PredictRest(Vector3 start, float force, float directionX, float rotationSpeed, float frictionScale, List<Vector3> path = null)
    {
        Vector3 position = start;
        Vector3 velocity = LaunchVelocity(force, directionX);
        path?.Add(position);
        // A zero force gives zero velocity, so the loop never runs and the start is returned.
        for (int step = 1; velocity != Vector3.zero; step++)
        {
            Advance(ref position, ref velocity, rotationSpeed, frictionScale, SimulationStep);
            // 24 steps of 1/240 s make 0.1 s. The start and the rest point are added as well.
            if (step % 24 == 0) path?.Add(position);
        }
        path?.Add(position);
        return position;
    }
}
