using System;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The one object that runs co-op: it creates, ticks and clears every co-op part.
    /// </summary>
    public sealed class CoopBehaviour : MonoBehaviour
    {
        public static CoopBehaviour Instance { get; private set; }

        public CoopNet Net { get; private set; }

        private void Awake()
        {
            Instance = this;
            Net = new CoopNet(Plugin.Cfg, Plugin.Logger);
        }

        private void Start()
        {
            // A game started from a friend's Steam invite joins that friend.
            ulong host = SteamJoinLink.Parse(Environment.GetCommandLineArgs());
            if (host != 0) Net.JoinSteam(host);
        }

        private void Update()
        {
            // Before gameplay reads input, so a key that ends a capture is not also played.
            CoopKeybinds.Tick();
            Net.Poll(Time.unscaledTime);
        }

        private void OnApplicationQuit()
        {
            Net.Stop("The game was closed");
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
