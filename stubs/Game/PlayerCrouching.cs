// Stand-in for the game's crouching (PlayerCrouching, in Assembly-CSharp): the behaviour on the
// player that lowers the head while the crouch key is held. Its head height is the player camera's
// height above the body's middle: initialHeight standing, CrouchDrop lower crouching; each frame
// currentHeadHeight moves a share of the way to it and the camera is put there.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCrouching : MonoBehaviour
{
    /// <summary>How much lower the head is when crouching, in metres.</summary>
    private const float CrouchDrop = 0.6f;

    /// <summary>The crouch key is held.</summary>
    private bool crouching;

    /// <summary>The standing head height, the camera's height as the world loads.</summary>
    private float initialHeight;

    /// <summary>The head height now.</summary>
    private float currentHeadHeight;

    private Transform _head;

    private void Awake()
    {
        Camera camera = GetComponentInChildren<Camera>();
        _head = camera != null ? camera.transform : null;
        initialHeight = _head != null ? _head.localPosition.y : 0f;
        currentHeadHeight = initialHeight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        crouching = GameInput.GetKey(InputName.Crouch);
        float target = crouching ? initialHeight - CrouchDrop : initialHeight;
        currentHeadHeight = Mathf.Lerp(currentHeadHeight, target, Time.deltaTime * 10f);
    }

    /// <summary>Puts the camera at the head height; it runs after Update, so a skipped Update still places it.</summary>
    private void LateUpdate()
    {
        if (_head == null) return;
        Vector3 head = _head.localPosition;
        head.y = currentHeadHeight;
        _head.localPosition = head;
    }

    public float GetCurrentHeadHeight() => currentHeadHeight;
}
