/*
 * Pure rule checks with no game running. They cover parsing a typed join target, deciding whether
 * a dropped connection is retried and pacing those retries, and keeping recent and pinned hosts in
 * a bookmarks file. Each test drives one class through a fixed sequence of calls and checks every
 * step.
 */
using System.IO;
using SailwindCoop.Runtime;
using Xunit;

namespace SailwindCoop.Tests
{
    public class JoinRulesTests
    {
        [Fact]
        public void TypedJoinTargetsReadAddressPortAndSteamIds()
        {
            JoinTarget lan = JoinPreferences.Parse(" 192.168.1.5:9000 ", 7777, "Bo");
            // Surrounding spaces are trimmed and an explicit port overrides the 7777 default,
            // which a bare host name keeps.
            Assert.Equal((JoinTransport.Lan, "192.168.1.5", 9000), (lan.Transport, lan.Address, lan.Port));
            Assert.Equal(7777, JoinPreferences.Parse("boat.local", 7777, "Bo").Port);
            JoinTarget v6 = JoinPreferences.Parse("[::1]:8000", 7777, "Bo");
            // A bracketed IPv6 address loses its brackets in Address but keeps them in the label.
            Assert.Equal(("::1", 8000, "[::1]:8000"), (v6.Address, v6.Port, v6.Label));
            Assert.Equal(JoinTransport.Steam, JoinPreferences.Parse("76561198000000001", 7777, "Bo").Transport);
            // A port beyond the 16-bit range, a non-numeric port or blank text yields null rather
            // than a target.
            Assert.Null(JoinPreferences.Parse("host:99999", 7777, "Bo"));
            Assert.Null(JoinPreferences.Parse("host:abc", 7777, "Bo"));
            Assert.Null(JoinPreferences.Parse("  ", 7777, "Bo"));
        }

        [Fact]
        public void OnlyAnUnexplainedDropIsRetriedAndRetriesRunOut()
        {
            Assert.True(AutoReconnectController.ShouldAutoReconnect(true, true, false, false, "", "Timeout"));
            // Each false case changes the true case above in one way: the third flag set, a reason
            // text given, the fourth flag set with a rejection, or the first flag cleared.
            Assert.False(AutoReconnectController.ShouldAutoReconnect(true, true, true, false, "", "Timeout"));
            Assert.False(AutoReconnectController.ShouldAutoReconnect(true, true, false, false, "Session stopped", "RemoteConnectionClose"));
            Assert.False(AutoReconnectController.ShouldAutoReconnect(true, true, false, true, "", "ConnectionRejected"));
            Assert.False(AutoReconnectController.ShouldAutoReconnect(false, true, false, false, "", "Timeout"));

            var reconnect = new AutoReconnectController();
            var target = new JoinTarget(JoinTransport.Lan, "10.0.0.2", 7777, "Bo", "Anne");
            reconnect.Arm(target, 2, 0.2f, 100);
            // Armed at 100, nothing fires at 100.5 and the first attempt comes at 101; Tick hands
            // back the very target given to Arm.
            Assert.False(reconnect.Tick(100.5, out _));
            Assert.True(reconnect.Tick(101, out JoinTarget first));
            Assert.Same(target, first);
            // While that attempt is pending Tick stays false. Its failure at 200 leaves a retry
            // one second off, which TriggerNow brings forward to 200.
            Assert.False(reconnect.Tick(200, out _));
            Assert.True(reconnect.OnAttemptFailed(200));
            Assert.Equal(1, reconnect.SecondsRemaining(200));
            reconnect.TriggerNow(200);
            Assert.True(reconnect.Tick(200, out _));
            // With 2 given to Arm, the second failure returns false and the controller goes
            // inactive.
            Assert.False(reconnect.OnAttemptFailed(200));
            Assert.False(reconnect.Active);
        }

        [Fact]
        public void BookmarksKeepRecentHostsInTheirFileAndASixthPinUnpinsTheOldest()
        {
            string path = Path.Combine(GameHostProcess.NewGameFolder(), "hosts.txt");
            var bookmarks = new HostBookmarks();
            for (int i = 0; i < 7; i++)
                bookmarks.RecordSuccess(new JoinTarget(JoinTransport.Lan, "10.0.0." + i, 7777, "Bo", ""), "Host " + i, 1000 + i, path);
            var loaded = new HostBookmarks();
            loaded.Load(path);
            SavedHostEntry[] recent = loaded.Snapshot();
            Assert.Equal(HostBookmarks.MaxRecent, recent.Length);
            Assert.Equal("Host 6 (10.0.0.6:7777)", recent[0].DisplayLabel);

            // Five pins go on hosts 2 to 6, then a newly recorded host is pinned as the sixth. The
            // pinned count stays at MaxPinned, and host 2, pinned first, loses its pin.
            for (int i = 2; i < 7; i++) loaded.TogglePin(JoinTransport.Lan, "10.0.0." + i, 7777);
            loaded.RecordSuccess(new JoinTarget(JoinTransport.Lan, "10.0.0.9", 7777, "Bo", "Late"), null, 2000);
            loaded.TogglePin(JoinTransport.Lan, "10.0.0.9", 7777);
            SavedHostEntry[] pinned = System.Array.FindAll(loaded.Snapshot(), e => e.Pinned);
            Assert.Equal(HostBookmarks.MaxPinned, pinned.Length);
            Assert.DoesNotContain(pinned, e => e.Address == "10.0.0.2");
            Assert.Contains(pinned, e => e.Address == "10.0.0.9");
        }
    }
}
