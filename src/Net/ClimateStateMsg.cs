/*
 * Carries a climate snapshot: a tick, a day number, up to 255 weather cells and up to 255
 * pressure-system vectors. Each list is written with a one-byte count. Deserialize checks each
 * count against the bytes left before allocating, then rejects NaN or infinite floats in every
 * cell and vector. Integer fields such as SpawnDay are read without range checks.
 */
using System;
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    public sealed class ClimateStateMsg : INetMessage
    {
        public long Tick;
        public int Day;
        public ClimateCellState[] Cells = Array.Empty<ClimateCellState>();
        public Vector3[] PressureSystems = Array.Empty<Vector3>();
        public MsgType Type { get { return MsgType.ClimateState; } }

        public void Serialize(NetDataWriter w)
        {
            // Both counts are sent as single bytes, so more than 255 entries in either array
            // cannot be encoded and throws before anything is written.
            if (Cells.Length > byte.MaxValue || PressureSystems.Length > byte.MaxValue)
                throw new InvalidDataException("Too many Climate pressure systems");
            w.Put(Tick); w.Put(Day); w.Put((byte)Cells.Length);
            foreach (ClimateCellState c in Cells) {
                w.Put(c.Origin.x); w.Put(c.Origin.y); w.Put(c.Velocity.x); w.Put(c.Velocity.y); w.Put(c.Radius);
                w.Put(c.Intensity); w.Put(c.MoistureDelta); w.Put(c.SpawnDay); w.Put(c.LifespanDays);
            }
            w.Put((byte)PressureSystems.Length);
            foreach (Vector3 p in PressureSystems) WireExt.PutVector3(w, p);
        }
        public void Deserialize(NetDataReader r)
        {
            Tick = r.GetLong(); Day = r.GetInt(); int cells = r.GetByte();
            // Each cell is 36 bytes: seven 4-byte floats plus two 4-byte ints. The +1 covers the
            // pressure-system count byte that must follow. For example, 3 cells need at least 109
            // bytes left.
            if (cells * 36 + 1 > r.AvailableBytes) throw new InvalidDataException("Truncated Climate cells");
            Cells = new ClimateCellState[cells];
            for (int i = 0; i < cells; i++) {
                var c = new ClimateCellState { Origin = new Vector2(r.GetFloat(), r.GetFloat()), Velocity = new Vector2(r.GetFloat(), r.GetFloat()), Radius = r.GetFloat(), Intensity = r.GetFloat(), MoistureDelta = r.GetFloat(), SpawnDay = r.GetInt(), LifespanDays = r.GetInt() };
                if (!IsFinite(c.Origin.x) || !IsFinite(c.Origin.y) || !IsFinite(c.Velocity.x) || !IsFinite(c.Velocity.y) || !IsFinite(c.Radius) || !IsFinite(c.Intensity) || !IsFinite(c.MoistureDelta))
                    throw new InvalidDataException("Invalid Climate cell value");
                Cells[i] = c;
            }
            int systems = r.GetByte();
            // This check assumes 12 bytes per pressure-system vector. For example, 4 systems need
            // 48 bytes remaining.
            if (systems * 12 > r.AvailableBytes) throw new InvalidDataException("Truncated Climate pressure systems");
            PressureSystems = new Vector3[systems];
            for (int i = 0; i < systems; i++) {
                Vector3 p = WireExt.GetVector3(r);
                if (!IsFinite(p.x) || !IsFinite(p.y) || !IsFinite(p.z)) throw new InvalidDataException("Invalid Climate pressure system value");
                PressureSystems[i] = p;
            }
        }
        /// <summary>
        /// Finite means neither NaN nor positive or negative infinity.
        /// </summary>
        static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
