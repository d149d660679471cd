/*
 * Tracks which source is driving the current interaction through one shared static value. Nested
 * scopes set it and restore it on dispose. While a remote-apply or baseline source is active,
 * inner scopes cannot replace it.
 */
using System;
namespace SailwindCoop.Sync
{
    internal static class InteractionContext
    {
        private static InteractionSource _source;
        internal static InteractionSource Source { get { return _source; } }
        /// <summary>
        /// True while remote changes or a baseline are being applied. The Scope constructor reads
        /// this to keep such a source in place.
        /// </summary>
        internal static bool Suppressed { get { return _source==InteractionSource.RemoteApply || _source==InteractionSource.Baseline; } }
        internal static bool HasInput { get { return _source==InteractionSource.LocalInput || _source==InteractionSource.ActiveHold; } }
        internal static Scope Begin(InteractionSource source) { return new Scope(source); }
        internal struct Scope : IDisposable
        {
            private readonly InteractionSource _previous;
            private readonly bool _active;
            private bool _disposed;
            /// <summary>
            /// If a suppressing source is already set, the new source is ignored. The previous
            /// value is still saved, so Dispose restores the same value.
            /// </summary>
            internal Scope(InteractionSource source) { _previous=InteractionContext._source; _active=true; _disposed=false; if(!InteractionContext.Suppressed) InteractionContext._source=source; }
            /// <summary>
            /// A default-constructed Scope has _active false and restores nothing. A second Dispose
            /// on the same instance is ignored.
            /// </summary>
            public void Dispose() { if(!_active || _disposed) return; _disposed=true; InteractionContext._source=_previous; }
        }
    }
}
