// Stand-in for the game's GameCamera: a third-person camera behind the local player's eye, zoomed with the mouse wheel.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;
    public float m_nearClipPlaneMin = 0.2f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (!Player.m_localPlayer)
            return;
        float scroll = ZInput.GetMouseScrollWheel();
        m_distance = Mathf.Clamp(m_distance - scroll * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        // The camera is set straight onto this spot each frame and dt goes unused. The game's
        // camera damps its move toward the spot instead.
        transform.SetPositionAndRotation(pos, rot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Transform eye = player ? player.m_eye : null;
        if (!eye)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        rot = eye.rotation;
        Vector3 back = rot * Vector3.back;
        float distance = m_distance;
        if (Physics.Raycast(eye.position, back, out RaycastHit hit, m_distance, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(m_nearClipPlaneMin, hit.distance - m_nearClipPlaneMin);
        pos = eye.position + back * distance;
    }
}
