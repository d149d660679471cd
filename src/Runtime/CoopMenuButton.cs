using System;

namespace SailwindCoop.Runtime
{
    /// <summary>A pointer button on a co-op page of the game's menu; a click runs <see cref="Pressed"/>.</summary>
    internal class CoopMenuButton : GoPointerButton
    {
        public Action Pressed;

        public override void OnActivate()
        {
            if (!unclickable) Pressed?.Invoke();
        }
    }

    /// <summary>
    /// A key row's button on the co-op settings page. When the row is hidden or switched off,
    /// <see cref="Disabled"/> runs, so a key capture started from it does not outlive the row.
    /// </summary>
    internal sealed class CoopKeybindButton : CoopMenuButton
    {
        public Action Disabled;

        private void OnDisable()
        {
            Disabled?.Invoke();
        }
    }
}
