namespace SailwindCoop.Runtime
{
    /// <summary>How a join reaches its host.</summary>
    public enum JoinTransport
    {
        Lan,
        Steam,
    }

    /// <summary>A short hint on why a join failed; an empty Text means none.</summary>
    public sealed class ConnectionHint
    {
        public string Text { get; set; } = "";
        public bool SuggestSteam { get; set; }
    }
}
