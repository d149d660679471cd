// Stand-in for the game's notices (NotificationUi, in Assembly-CSharp): a line of text shown to the
// player for a few seconds, on a TextMesh of the notice object.
using UnityEngine;

public class NotificationUi : MonoBehaviour
{
    /// <summary>How long a notice stays, in seconds.</summary>
    private const float ShowSeconds = 4f;

    public static NotificationUi instance;

    private TextMesh _text;
    private float _hideAt;

    private void Awake()
    {
        instance = this;
        _text = new GameObject("notice", typeof(TextMesh)).GetComponent<TextMesh>();
        _text.transform.SetParent(transform, false);
        _text.text = "";
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowNotification(string text)
    {
        _text.text = text;
        _hideAt = Time.time + ShowSeconds;
    }

    private void Update()
    {
        if (_text.text.Length > 0 && Time.time >= _hideAt) _text.text = "";
    }
}
