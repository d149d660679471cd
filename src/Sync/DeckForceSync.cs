using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Pushes on hulls. The host moves every hull, so a guest's pushes are not made where they
    /// happen: a guest's oar strokes of each fixed step go to the host as one batch per oar, and the
    /// host plays them back on its hull over as long (DeckForcePlayback). On the host the game's own
    /// strokes push its hulls as they are.
    /// </summary>
    internal sealed class DeckForceSync
    {
        internal static DeckForceSync Instance { get; private set; }

        private static CoopLog.Repeat _faults;

        private readonly CoopNet _net;
        private readonly DeckForcePlayback _playback = new DeckForcePlayback();
        /// <summary>Host: the members whose pushes were played, to drop when they leave.</summary>
        private readonly HashSet<uint> _actors = new HashSet<uint>();
        /// <summary>Guest: each rowing oar's strokes since the last fixed step, by its instance id.</summary>
        private readonly Dictionary<int, Outgoing> _outgoing = new Dictionary<int, Outgoing>();
        private readonly List<int> _idle = new List<int>();

        private sealed class Outgoing
        {
            internal Rigidbody Body;
            internal ushort Boat;
            internal DeckForceBatch Batch;
        }

        internal DeckForceSync(CoopNet net)
        {
            _net = net;
            // A member that left pushes no more.
            _net.OnRosterChanged += () =>
            {
                foreach (uint actor in new List<uint>(_actors))
                    if (Array.FindIndex(_net.RosterRaw ?? Array.Empty<SessionMemberInfo>(), m => m.NetId == actor) < 0)
                    {
                        _actors.Remove(actor);
                        _playback.RemoveActor(actor);
                    }
            };
            Instance = this;
        }

        /// <summary>This game hosts the shared world and moves its hulls.</summary>
        private bool HostSession => _net.HostingWorld;

        /// <summary>This game plays a ready copy of the host's world, whose hulls the host moves.</summary>
        private bool GuestSession => _net.GuestInWorld;

        /// <summary>Installs the hook that takes a guest's oar strokes.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(ShipItemOar), nameof(ShipItemOar.OnAltHeld), Type.EmptyTypes,
                target => harmony.Patch(target, transpiler: new HarmonyMethod(typeof(DeckForceSync), nameof(OarTranspiler))));
            PatchHealth.Report("Deck forces", hooks);
        }

        /// <summary>The oar's push on its boat goes through <see cref="OarPush"/>, with the oar.</summary>
        private static IEnumerable<CodeInstruction> OarTranspiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo push = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
                new[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
            MethodInfo hook = AccessTools.Method(typeof(DeckForceSync), nameof(OarPush));
            var result = new List<CodeInstruction>();
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (!instruction.Calls(push))
                {
                    result.Add(instruction);
                    continue;
                }
                result.Add(new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction));
                result.Add(new CodeInstruction(OpCodes.Call, hook));
                replaced++;
            }
            if (replaced == 0) throw new InvalidOperationException("the oar no longer pushes its boat through Rigidbody.AddForceAtPosition");
            return result;
        }

        /// <summary>The oar's push: a guest's goes to the host; any other is the game's own.</summary>
        private static void OarPush(Rigidbody body, Vector3 force, Vector3 position, ForceMode mode, ShipItemOar oar)
        {
            bool taken = false;
            PatchGuard.Run(() => taken = Instance != null && Instance.TakeOarPush(oar, body, force, position, mode), Report);
            if (!taken) body.AddForceAtPosition(force, position, mode);
        }

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[DeckForce] An oar stroke was not carried", error, ref _faults);

        /// <summary>Guest: keeps an oar's push for the host; false when it is not this guest's to send.</summary>
        private bool TakeOarPush(ShipItemOar oar, Rigidbody body, Vector3 force, Vector3 position, ForceMode mode)
        {
            float dt = Time.deltaTime;
            // A stroke the plug-in replays is not the player's own, and only a force-mode push
            // is a force over the frame's time.
            if (!GuestSession || body == null || mode != ForceMode.Force || !(dt > 0f) || InteractionContext.Suppressed)
                return false;
            SaveablePrefab saveable = oar != null ? oar.GetComponent<SaveablePrefab>() : null;
            int id = saveable != null ? saveable.instanceId : 0;
            if (id == 0) return false;
            if (!_outgoing.TryGetValue(id, out Outgoing stroke) || stroke.Body != body)
            {
                // The oar moved to another boat: what it did on the last one goes first.
                if (stroke != null) Send(id, stroke);
                ushort boat = BoatLocator.IndexOf(body.transform);
                if (boat == BoatLocator.None) return false;
                _outgoing[id] = stroke = new Outgoing { Body = body, Boat = boat };
            }
            // The game scales a push made each frame by the frame's time; the batch takes it as a
            // force over that time.
            DeckForcePlayback.Accumulate(ref stroke.Batch, body.transform, body, force / dt, position, dt);
            return true;
        }

        /// <summary>Host: a guest's push, played back on the hull it names.</summary>
        internal void Receive(DeckForceRequest msg, NetPeer peer)
        {
            if (!HostSession) return;
            uint actor = _net.PlayerNetIdForPeer(peer);
            if (actor == 0) return;
            Transform hull = BoatLocator.FindByIndex(msg.BoatIndex);
            Rigidbody body = hull != null ? hull.GetComponent<Rigidbody>() : null;
            if (body == null)
            {
                // A boat this world no longer has: what was queued for it goes too.
                _playback.RemoveBoat(msg.BoatIndex);
                return;
            }
            ShipItemOar oar = msg is OarStrokeMsg stroke ? ItemSync.Instance?.FindByInstanceId(stroke.InstanceId) as ShipItemOar : null;
            _actors.Add(actor);
            _playback.Enqueue(actor, hull, body, msg, oar);
        }

        /// <summary>Each fixed step: the host plays the pushes on, a guest sends this step's strokes.</summary>
        internal void FixedTick(float dt)
        {
            if (HostSession) _playback.Apply(dt);
            else if (_actors.Count > 0)
            {
                _playback.Clear();
                _actors.Clear();
            }
            if (!GuestSession)
            {
                _outgoing.Clear();
                return;
            }
            foreach (KeyValuePair<int, Outgoing> pair in _outgoing)
                if (pair.Value.Batch.Seconds > 0f) Send(pair.Key, pair.Value);
                else _idle.Add(pair.Key);
            // An oar that rowed nothing this step starts afresh, its boat looked up again.
            foreach (int id in _idle) _outgoing.Remove(id);
            _idle.Clear();
        }

        private void Send(int oarId, Outgoing stroke)
        {
            var msg = new OarStrokeMsg { BoatIndex = stroke.Boat, InstanceId = oarId };
            stroke.Batch.Write(msg);
            stroke.Batch = new DeckForceBatch();
            // In order and none lost, as the host plays the strokes one after another.
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }
    }
}
