namespace SailwindCoop.Runtime
{
    /// <summary>What a key pressed during a capture does.</summary>
    public enum KeyCaptureKind
    {
        Ignore,
        Cancel,
        Clear,
        Bind,
    }

    /// <summary>The surface a key capture was started from.</summary>
    public enum KeyCaptureSource
    {
        None = 0,
        CoopWindow,
        GameMenu,
    }
}
