/*
 * Plain yes/no gates. CanMatch needs both baseline flags set and the item neither shared nor
 * awaiting an author. Ready needs play, no loading, a count that isn't negative, and the settle
 * time reached.
 */
namespace SailwindCoop.Sync
{
    internal static class ItemBaseline
    {
        internal static bool CanMatch(bool baselinePacket, bool baselineObject,
            bool shared, bool awaitingAuthor)
        {
            return baselinePacket && baselineObject && !shared && !awaitingAuthor;
        }

        internal static bool Ready(bool playing, bool loading, int count,
            float elapsed, float settle)
        {
            return playing && !loading && count >= 0 && elapsed >= settle;
        }
    }
}
