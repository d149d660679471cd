namespace SailwindCoop.Sync
{
    /// <summary>
    /// A guest's view of a crank turned elsewhere: the host's strokes come in batches about every
    /// send interval, and each batch is played out at an even pace over the next interval, so the
    /// handle turns smoothly instead of jumping once per packet. A struct, so a new Pump holds a
    /// still one.
    /// </summary>
    internal struct PumpVisualMotion
    {
        /// <summary>How long a received batch takes to play out, in seconds: the senders' interval.</summary>
        private const float Span = 0.05f;

        /// <summary>Degrees received and not yet shown.</summary>
        private float _pending;
        /// <summary>Degrees a second the pending turn plays out at.</summary>
        private float _rate;

        /// <summary>Adds a received turn; the whole pending turn then plays out over the next span.</summary>
        internal void Add(float degrees)
        {
            _pending += degrees;
            _rate = _pending / Span;
        }

        /// <summary>The degrees to turn the handle this frame, taken from the pending turn.</summary>
        internal float Advance(float dt)
        {
            if (_pending == 0f) return 0f;
            float step = _rate * dt;
            // The last step takes exactly what is left, so nothing overshoots or lingers.
            if (step == 0f || System.Math.Abs(step) >= System.Math.Abs(_pending))
                step = _pending;
            _pending -= step;
            if (_pending == 0f) _rate = 0f;
            return step;
        }
    }
}
