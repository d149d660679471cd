/*
 * Two independent counters issue request and revision numbers; each call increments first, so
 * after uint.MaxValue the counter wraps past zero and returns 1.
 */
namespace SailwindCoop.Sync
{
    // Wrapping session identifiers.  Zero is never allocated.
    internal static class SessionCounters
    {
        private static uint _request;
        private static uint _revision;

        internal static uint NextRequest()
        {
            if ((++_request) == 0) ++_request;
            return _request;
        }

        internal static uint NextRevision()
        {
            if ((++_revision) == 0) ++_revision;
            return _revision;
        }
    }
}
