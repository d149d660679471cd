using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The items a thrown hook's rope pulls (ThrowingHooksCompat). A guest's rope pulls the host's
    /// item: the host's physics moves it, and its poses bring it to everyone.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>
        /// The item can hang on a hook's rope, with its shared identity: an item both sides know
        /// (the host's, not one this guest made), loose (in nobody's hand, not nailed, not
        /// stowed). A new rope (not <paramref name="continuing"/>) on a guest also needs the item
        /// out of the host's motion (someone's throw or carry): a rope that goes on finds it moving,
        /// as the host moves it for that rope.
        /// </summary>
        internal bool TryFindThrowingHookTarget(ShipItem item, out int id, out int prefab, bool continuing)
        {
            if (!TrySharedIdentity(item, out id, out prefab) || !IsRemoteSimulationItem(item)
                || !IsLoose(item) || RemoteHolderOf(id) != 0) return false;
            if (continuing || IsHostSession) return true;
            return !_playback.TryGetValue(id, out Playback play) || !play.Motion.HasData;
        }

        /// <summary>
        /// Host: a rope pulls the item. Its body is left to the physics, as a drop leaves it, so the
        /// pull moves it; its poses then go to the guests as it moves.
        /// </summary>
        internal void MarkHostMoving(ShipItem item)
        {
            if (item == null || item.held != null || !IsHostSession) return;
            Rigidbody body = BodyOf(item);
            if (body != null && body.isKinematic) body.isKinematic = false;
        }
    }
}
