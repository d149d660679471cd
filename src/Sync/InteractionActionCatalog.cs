namespace SailwindCoop.Sync
{
    /// <summary>The player's interactions with the game's objects, as the hooks that take them name them.</summary>
    internal static class InteractionActionCatalog
    {
        /// <summary>
        /// An input hook by name: the game's type, its method, and the type names of the method's
        /// parameters (none when <see cref="Parameters"/> is null), so it can be looked up in a game
        /// assembly that may lack it.
        /// </summary>
        internal sealed class Input
        {
            internal readonly string TypeName;
            internal readonly string Method;
            internal readonly string[] Parameters;

            internal Input(string typeName, string method, string[] parameters = null)
            {
                TypeName = typeName;
                Method = method;
                Parameters = parameters;
            }
        }
    }
}
