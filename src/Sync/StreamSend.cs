namespace SailwindCoop.Sync
{
    /// <summary>How a streamed value goes out this time (ChangeStream).</summary>
    internal enum StreamSend
    {
        /// <summary>Nothing to send.</summary>
        None,
        /// <summary>Sent so that it arrives: the first value and the one a change settles on.</summary>
        Reliable,
        /// <summary>Sent as it changes; a lost one is made good by the next.</summary>
        Unreliable,
    }
}
