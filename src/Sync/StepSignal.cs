namespace SailwindCoop.Sync
{
    // Packs the per-frame step state into spare bits of the pickup-hands byte
    // that already rides in every snapshot — so remote players' footsteps cost
    // zero extra bandwidth.
    public static class StepSignal
    {
        public const byte GroundMask = 0x38; // bits 3-5: StepGround
        public const byte InWater = 0x40;    // bit 6: treading water

        private const int GroundShift = 3;

        public static byte Pack(StepGround ground, bool inWater)
        {
            // Only bits 3 to 6 are set. Ground values above 7 lose their high bits to the mask,
            // and the caller merges the other bits.
            return (byte)((((byte)ground << GroundShift) & GroundMask) | (inWater ? InWater : 0));
        }

        public static StepGround Ground(byte hands)
        {
            int code = (hands & GroundMask) >> GroundShift;
            // Codes 6 and 7 fit in three bits but decode as None.
            return code <= 5 ? (StepGround)(byte)code : StepGround.None;
        }

        public static bool Swims(byte hands) { return (hands & InWater) != 0; }
    }
}
