/*
 * Pins the hint text ConnectionHints gives for a failed join, depending on the kind of LAN address
 * or the Steam failure reported.
 */
using SailwindCoop.Runtime;
using Xunit;

namespace SailwindCoop.Tests
{
    public class ConnectionHintsTests
    {
        /// <summary>
        /// Fixes the port at 7777 and the trailing arguments so each case varies only the address
        /// and the failure text.
        /// </summary>
        private static ConnectionHint Lan(string address, string failure = "Connection failed") =>
            ConnectionHints.Explain(JoinTransport.Lan, address, 7777, failure, null, true);

        [Fact]
        public void LanHintsFollowTheKindOfAddress()
        {
            ConnectionHint local = Lan("127.0.0.1");
            Assert.Contains("on this PC", local.Text);
            Assert.False(local.SuggestSteam);
            Assert.Contains("same local network", Lan("192.168.1.20").Text);
            Assert.Contains("same local network", Lan("172.20.0.5").Text);
            Assert.Contains("VPN", Lan("172.18.0.5").Text);
            Assert.Contains("VPN", Lan("100.70.1.1").Text);
            ConnectionHint remote = Lan("example.org");
            Assert.Contains("forwarded", remote.Text);
            Assert.True(remote.SuggestSteam);
            Assert.Contains("on this PC", Lan("[::1]").Text);
        }

        [Fact]
        public void SelfExplanatoryFailuresGetNoHintAndSteamFailuresAreSorted()
        {
            // Failures that already say what went wrong, such as a full session or a version
            // mismatch, get an empty hint.
            Assert.Equal("", Lan("10.0.0.2", "Session is full").Text);
            Assert.Equal("", Lan("10.0.0.2", "Wrong protocol version").Text);
            Assert.Contains("Friends only", ConnectionHints.Explain(JoinTransport.Steam, "", 0, "Not a friend of the host", null, true).Text);
            Assert.Contains("Steam client is running", ConnectionHints.Explain(JoinTransport.Steam, "", 0, "Steam not running", null, false).Text);
            // Here the failure is null and the second text carries the timeout, which still gets a
            // hint.
            Assert.Contains("Could not reach", ConnectionHints.Explain(JoinTransport.Steam, "", 0, null, "Connection timed out", true).Text);
            // An unrecognised Steam failure yields an empty hint rather than a guess.
            Assert.Equal("", ConnectionHints.Explain(JoinTransport.Steam, "", 0, "odd", null, true).Text);
        }
    }
}
