namespace SailwindCoop.Sync
{
    /// <summary>How a streamed value goes out this time (ChangeStream.Next).</summary>
    internal enum StreamSend
    {
        /// <summary>Nothing to send.</summary>
        None,
        /// <summary>Sent reliably: the first value, or the one that settles a run of changes.</summary>
        Reliable,
        /// <summary>Sent unreliably: a change that a later one will supersede.</summary>
        Unreliable,
    }
}
