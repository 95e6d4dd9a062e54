// Stand-in for the game's player camera: plain, lets the plug-in run; not the game.
// Sits on the main camera and follows the local player from behind, looking at its head.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    // Metres behind the player; 0 or less is first person.
    public float m_distance = 4f;
    // The sky's own camera, kept at the main camera's field of view.
    public Camera m_skyCamera;
    // The field of view the camera is set to each frame.
    public float m_fov = 65f;

    private const float HeadHeight = 1.7f;
    private const float Height = 0.6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Transform p = player.transform;
        Vector3 head = p.position + Vector3.up * HeadHeight;
        if (m_distance <= 0f)
        {
            transform.SetPositionAndRotation(head, p.rotation);
        }
        else
        {
            Vector3 at = head - p.forward * m_distance + Vector3.up * Height;
            transform.SetPositionAndRotation(at, Quaternion.LookRotation(head - at, Vector3.up));
        }
        Camera main = GetComponent<Camera>();
        if (main != null) main.fieldOfView = m_fov;
        if (m_skyCamera != null && main != null) m_skyCamera.fieldOfView = main.fieldOfView;
    }
}
