/*
 * Loads the Opus and RNNoise native libraries on demand and wraps their encoder, decoder and
 * denoiser calls in methods that report failure through return values rather than exceptions.
 * EnsureLoaded, under a lock, searches up to three folders, loads each library by full path,
 * checks for one required export, and publishes the result through the OpusReady and RnnoiseReady
 * flags and an error string. Each wrapper checks its flag and its buffer arguments first; when a
 * library is absent or an argument is bad, callers get false, -1, 0, IntPtr.Zero or the default
 * frame size back. Handles from the Create methods must be returned to the matching Reset and
 * Destroy methods. The Opus frame size of 960 is the unit that the jitter buffer's DecodeNormal,
 * DecodeFec and DecodePlc steps map to.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace SailwindCoop.Voice
{
    /// <summary>
    /// Lazy native Opus + RNNoise loader. Never throws on missing DLLs; callers use PCM fallback.
    /// </summary>
    internal static class VoiceNative
    {
        /// <summary>
        /// Opus runs at 48 kHz mono. The 960-sample frame is 20 ms, and the 480-sample RNNoise
        /// frame is 10 ms, so each Opus frame is two denoise frames.
        /// </summary>
        public const int SampleRate = 48000;
        public const int Channels = 1;
        public const int FrameSamples = 960;
        public const int RnnoiseFrameSamples = 480;
        /// <summary>
        /// Same limit as the jitter buffer's per-slot storage, so any packet encoded within it fits
        /// a slot unclipped.
        /// </summary>
        public const int MaxPacketBytes = 240;
        /// <summary>
        /// RNNoise works on samples in 16-bit range, so ±1.0 floats are scaled to ±32768 on the way
        /// in and back on the way out.
        /// </summary>
        public const float RnnoiseScale = 32768.0f;
        public const float RnnoiseInvScale = 1.0f / 32768.0f;

        // Opus application / CTL ints.
        private const int OpusApplicationVoip = 2048;
        private const int OpusSetBitrateRequest = 4002;
        private const int OpusSetComplexityRequest = 4010;
        private const int OpusSetInbandFecRequest = 4012;
        private const int OpusSetPacketLossPercRequest = 4014;
        private const int OpusSetSignalRequest = 4024;
        private const int OpusResetState = 4028;
        private const int OpusSignalVoice = 3001;

        /// <summary>
        /// At 32000 bps, a 20 ms frame averages 640 bits, or 80 bytes, well under the 240-byte
        /// packet cap.
        /// </summary>
        private const int OpusBitrateBps = 32000;
        private const int OpusComplexity = 8;
        /// <summary>
        /// Opus only embeds in-band FEC data when an expected loss above zero is set, so this goes
        /// with enabling FEC in CreateEncoder.
        /// </summary>
        private const int OpusExpectedLossPerc = 10;

        private static readonly object LoadLock = new object();
        /// <summary>
        /// Each attempted flag stops repeated load attempts after a failure; a retry happens only
        /// when a different explicit folder is supplied.
        /// </summary>
        private static bool _opusAttempted;
        private static bool _rnnoiseAttempted;
        /// <summary>
        /// Last non-empty normalized folder passed in; it is compared in EnsureLoaded to detect a
        /// change.
        /// </summary>
        private static string _lastExplicitDir = "";
        /// <summary>
        /// Module handles from a successful load are kept for the process lifetime; the only
        /// FreeLibrary call is for a library missing its export.
        /// </summary>
        private static IntPtr _opusHandle;
        private static IntPtr _rnnoiseHandle;
        private static int _forceFallbackGate;
        /// <summary>
        /// Stored as ints so they can be written with Volatile.Write under LoadLock and read
        /// lock-free from any thread.
        /// </summary>
        private static int _opusReady;
        private static int _rnnoiseReady;

        /// <summary>
        /// Loading by full path first lets the bare-name DllImport bindings below resolve to that
        /// already-loaded module on Windows.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>Debug thread: force PCM attempt/bypass even when native DLL exists.</summary>
        internal static bool ForceFallbackGate
        {
            get { return Volatile.Read(ref _forceFallbackGate) != 0; }
            set { Volatile.Write(ref _forceFallbackGate, value ? 1 : 0); }
        }

        public static bool OpusReady
        {
            get { return Volatile.Read(ref _opusReady) != 0; }
        }

        public static bool RnnoiseReady
        {
            get { return Volatile.Read(ref _rnnoiseReady) != 0; }
        }

        public static string OpusError { get; private set; } = "";

        public static string RnnoiseError { get; private set; } = "";

        /// <summary>
        /// Trims, makes the path absolute and strips trailing separators, so "C:\x\" and "C:\x"
        /// compare equal in EnsureLoaded. A path that GetFullPath rejects is kept trimmed as given.
        /// </summary>
        private static string NormalizeDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                return "";
            }
            var trimmed = dir.Trim();
            try
            {
                return Path.GetFullPath(trimmed).TrimEnd('\\', '/');
            }
            catch
            {
                return trimmed.TrimEnd('\\', '/');
            }
        }

        /// <summary>
        /// Safe to call repeatedly: once a library is ready it is never reloaded, and with no
        /// folder argument only the first call attempts a load.
        /// </summary>
        public static void EnsureLoaded(string explicitNativeDir = null)
        {
            var dir = NormalizeDir(explicitNativeDir);
            lock (LoadLock)
            {
                // An empty folder never counts as a change, so the parameterless calls from the
                // Create methods do not retry a failed load.
                var dirChanged = dir.Length > 0
                    && !string.Equals(dir, _lastExplicitDir, StringComparison.Ordinal);

                if (!OpusReady && (!_opusAttempted || dirChanged))
                {
                    _opusAttempted = true;
                    string err;
                    _opusHandle = TryLoadNative("sailwind_opus.dll", "opus_encode_float", dir, out err);
                    var ready = _opusHandle != IntPtr.Zero;
                    OpusError = ready ? "" : err;
                    Volatile.Write(ref _opusReady, ready ? 1 : 0);
                }

                if (!RnnoiseReady && (!_rnnoiseAttempted || dirChanged))
                {
                    _rnnoiseAttempted = true;
                    string err;
                    _rnnoiseHandle = TryLoadNative("sailwind_rnnoise.dll", "rnnoise_process_frame", dir, out err);
                    var ready = _rnnoiseHandle != IntPtr.Zero;
                    RnnoiseError = ready ? "" : err;
                    Volatile.Write(ref _rnnoiseReady, ready ? 1 : 0);
                }

                // Only a non-empty folder is remembered, so later parameterless calls keep the
                // last explicit one as the comparison point.
                if (dir.Length > 0)
                {
                    _lastExplicitDir = dir;
                }
            }
        }

        /// <summary>
        /// Returns the module handle or IntPtr.Zero with a readable reason; the export check guards
        /// against loading some other file that happens to have the same name.
        /// </summary>
        private static IntPtr TryLoadNative(
            string fileName,
            string requiredExport,
            string explicitDir,
            out string error)
        {
            error = "";
            // The default search folder is a "native" subfolder next to this assembly.
            var asmDir = Path.GetDirectoryName(typeof(VoiceNative).Assembly.Location) ?? "";
            var defaultNativeDir = string.IsNullOrEmpty(asmDir) ? "" : Path.Combine(asmDir, "native");

            var full = FindCandidate(fileName, explicitDir, defaultNativeDir, asmDir);
            if (full == null)
            {
                error = "native\\" + fileName + " was not found";
                return IntPtr.Zero;
            }

            try
            {
                var handle = LoadLibraryW(full);
                if (handle == IntPtr.Zero)
                {
                    var win32 = Marshal.GetLastWin32Error();
                    error = "Failed to load " + fileName + " (Win32 error " + win32 + ")";
                    return IntPtr.Zero;
                }

                if (GetProcAddress(handle, requiredExport) == IntPtr.Zero)
                {
                    // The module is freed when the export is missing, so a rejected library is not
                    // left loaded.
                    FreeLibrary(handle);
                    error = fileName + " is missing export " + requiredExport;
                    return IntPtr.Zero;
                }

                return handle;
            }
            catch (Exception ex)
            {
                error = fileName + ": " + ex.GetType().Name + ": " + ex.Message;
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Search order: the explicit folder, then the "native" folder beside the assembly, then
        /// the assembly folder itself. The first file that exists wins, as an absolute path when
        /// GetFullPath accepts it.
        /// </summary>
        private static string FindCandidate(string fileName, string explicitDir, string defaultNativeDir, string asmDir)
        {
            if (!string.IsNullOrEmpty(explicitDir))
            {
                var candidate = Path.Combine(explicitDir, fileName);
                if (File.Exists(candidate))
                {
                    try { return Path.GetFullPath(candidate); } catch { return candidate; }
                }
            }

            if (!string.IsNullOrEmpty(defaultNativeDir))
            {
                var candidate = Path.Combine(defaultNativeDir, fileName);
                if (File.Exists(candidate))
                {
                    try { return Path.GetFullPath(candidate); } catch { return candidate; }
                }
            }

            if (!string.IsNullOrEmpty(asmDir))
            {
                var legacy = Path.Combine(asmDir, fileName);
                if (File.Exists(legacy))
                {
                    try { return Path.GetFullPath(legacy); } catch { return legacy; }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false with OpusError, or the native error code, when the library or encoder is
        /// unavailable; a successful handle must later go to DestroyEncoder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateEncoder(out IntPtr encoder, out string error)
        {
            encoder = IntPtr.Zero;
            EnsureLoaded();
            if (!OpusReady)
            {
                error = OpusError;
                return false;
            }

            try
            {
                int appErr;
                var raw = NativeOpus.opus_encoder_create(SampleRate, Channels, OpusApplicationVoip, out appErr);
                if (raw == IntPtr.Zero || appErr != 0)
                {
                    // A handle returned alongside a nonzero error code is destroyed rather than
                    // leaked.
                    if (raw != IntPtr.Zero)
                    {
                        NativeOpus.opus_encoder_destroy(raw);
                    }
                    error = "opus_encoder_create failed (" + appErr + ")";
                    return false;
                }

                // Configures voice tuning, 32 kbps, complexity 8, in-band FEC and 10% expected
                // loss, in that order; the ctl return codes are not checked.
                NativeOpus.opus_encoder_ctl_int(raw, OpusSetSignalRequest, OpusSignalVoice);
                NativeOpus.opus_encoder_ctl_int(raw, OpusSetBitrateRequest, OpusBitrateBps);
                NativeOpus.opus_encoder_ctl_int(raw, OpusSetComplexityRequest, OpusComplexity);
                NativeOpus.opus_encoder_ctl_int(raw, OpusSetInbandFecRequest, 1);
                NativeOpus.opus_encoder_ctl_int(raw, OpusSetPacketLossPercRequest, OpusExpectedLossPerc);

                encoder = raw;
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = "Opus encoder init failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>960 float frame -> varlen opus_tier packet. Negative on error.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int EncodeFloat(IntPtr encoder, float[] pcm960, byte[] dst, int maxBytes)
        {
            if (!OpusReady || encoder == IntPtr.Zero)
            {
                return -1;
            }
            // maxBytes must fit inside dst, so the native encoder cannot write past the managed
            // array.
            if (pcm960 == null || pcm960.Length < FrameSamples || dst == null || maxBytes <= 0 || maxBytes > dst.Length)
            {
                return -1;
            }
            for (var i = 0; i < FrameSamples; i++)
            {
                var v = pcm960[i];
                if (float.IsNaN(v) || float.IsInfinity(v))
                {
                    pcm960[i] = 0.0f;
                }
            }

            return NativeOpus.opus_encode_float(encoder, pcm960, FrameSamples, dst, maxBytes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetEncoder(IntPtr encoder)
        {
            if (!OpusReady || encoder == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeOpus.opus_encoder_ctl_void(encoder, OpusResetState);
            }
            catch
            {
                // ignore
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyEncoder(IntPtr encoder)
        {
            if (!OpusReady || encoder == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeOpus.opus_encoder_destroy(encoder);
            }
            catch
            {
                // ignore
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateDecoder(out IntPtr decoder, out string error)
        {
            decoder = IntPtr.Zero;
            EnsureLoaded();
            if (!OpusReady)
            {
                error = OpusError;
                return false;
            }

            try
            {
                int appErr;
                var raw = NativeOpus.opus_decoder_create(SampleRate, Channels, out appErr);
                if (raw == IntPtr.Zero || appErr != 0)
                {
                    if (raw != IntPtr.Zero)
                    {
                        NativeOpus.opus_decoder_destroy(raw);
                    }
                    error = "opus_decoder_create failed (" + appErr + ")";
                    return false;
                }

                decoder = raw;
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = "Opus decoder init failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>Decode packet or FEC into 960 float PCM. Returns samples (960) or a negative value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DecodeFloat(IntPtr decoder, byte[] data, int len, float[] pcm960, bool fec)
        {
            if (!OpusReady || decoder == IntPtr.Zero)
            {
                return -1;
            }
            // A zero length with null data is accepted and reaches Opus as a lost packet;
            // otherwise len must lie within data.
            if (pcm960 == null || pcm960.Length < FrameSamples || len < 0 || (len > 0 && (data == null || len > data.Length)))
            {
                return -1;
            }

            return NativeOpus.opus_decode_float(decoder, data, len, pcm960, FrameSamples, fec ? 1 : 0);
        }

        /// <summary>Opus PLC: zero-length decode with frame_size 960.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DecodePlc(IntPtr decoder, float[] pcm960)
        {
            if (!OpusReady || decoder == IntPtr.Zero)
            {
                return -1;
            }
            if (pcm960 == null || pcm960.Length < FrameSamples)
            {
                return -1;
            }
            return NativeOpus.opus_decode_float_raw(decoder, IntPtr.Zero, 0, pcm960, FrameSamples, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetDecoder(IntPtr decoder)
        {
            if (!OpusReady || decoder == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeOpus.opus_decoder_ctl_void(decoder, OpusResetState);
            }
            catch
            {
                // ignore
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyDecoder(IntPtr decoder)
        {
            if (!OpusReady || decoder == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeOpus.opus_decoder_destroy(decoder);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Passing a null model makes RNNoise use its built-in model; on failure the result is
        /// IntPtr.Zero, the same as when the library is not loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IntPtr CreateDenoise()
        {
            EnsureLoaded();
            if (!RnnoiseReady)
            {
                return IntPtr.Zero;
            }
            try
            {
                return NativeRnnoise.rnnoise_create(IntPtr.Zero);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reinitializes an existing state in place; ProcessDenoiseFrame480 also calls it after bad
        /// output.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetDenoise(IntPtr state)
        {
            if (!RnnoiseReady || state == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeRnnoise.rnnoise_init(state, IntPtr.Zero);
            }
            catch
            {
                // ignore
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyDenoise(IntPtr state)
        {
            if (!RnnoiseReady || state == IntPtr.Zero)
            {
                return;
            }
            try
            {
                NativeRnnoise.rnnoise_destroy(state);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Falls back to 480 whenever the library is not loaded or the call throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RnnoiseFrameSize()
        {
            EnsureLoaded();
            if (!RnnoiseReady)
            {
                return RnnoiseFrameSamples;
            }
            try
            {
                return NativeRnnoise.rnnoise_get_frame_size();
            }
            catch
            {
                return RnnoiseFrameSamples;
            }
        }

        /// <summary>
        /// Process one 480-sample frame in-place (float +/-1). scratch480 is reused scale buffer.
        /// Returns VAD probability [0,1], or 0 on skip/error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ProcessDenoiseFrame480(IntPtr state, float[] inout480, float[] scratch480)
        {
            if (!RnnoiseReady || state == IntPtr.Zero)
            {
                return 0.0f;
            }
            if (inout480 == null || inout480.Length < RnnoiseFrameSamples
                || scratch480 == null || scratch480.Length < RnnoiseFrameSamples)
            {
                return 0.0f;
            }

            for (var i = 0; i < RnnoiseFrameSamples; i++)
            {
                var v = inout480[i];
                // The negated comparisons also catch NaN, which becomes 0; +Infinity clamps to 1
                // and -Infinity to -1.
                if (!(v >= -1.0f) || !(v <= 1.0f))
                {
                    v = float.IsNaN(v) ? 0.0f : (v > 1.0f ? 1.0f : -1.0f);
                }
                scratch480[i] = v * RnnoiseScale;
            }

            // The native signature takes output first and input second, so the scaled copy is read
            // from scratch480 and the result is written over inout480.
            var vad = NativeRnnoise.rnnoise_process_frame(state, inout480, scratch480);

            var badOut = float.IsNaN(vad) || float.IsInfinity(vad);
            for (var i = 0; i < RnnoiseFrameSamples; i++)
            {
                // Converts back to the ±1 range and clamps; a single NaN or infinite sample stops
                // the loop and marks the whole frame bad.
                var f = inout480[i] * RnnoiseInvScale;
                if (float.IsNaN(f) || float.IsInfinity(f))
                {
                    badOut = true;
                    break;
                }
                if (f > 1.0f)
                {
                    f = 1.0f;
                }
                else if (f < -1.0f)
                {
                    f = -1.0f;
                }
                inout480[i] = f;
            }

            // After bad output the denoiser state is reinitialized and the frame is zeroed in
            // full, including any samples already converted.
            if (badOut)
            {
                ResetDenoise(state);
                Array.Clear(inout480, 0, RnnoiseFrameSamples);
                return 0.0f;
            }

            // VAD probability clamped to [0,1]; for example a raw 1.2 returns 1.
            return vad < 0.0f ? 0.0f : (vad > 1.0f ? 1.0f : vad);
        }

        /// <summary>
        /// Bound by bare library name; these calls only succeed once EnsureLoaded has put the
        /// module in the process.
        /// </summary>
        private static class NativeOpus
        {
            [DllImport("sailwind_opus", EntryPoint = "opus_encoder_create", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr opus_encoder_create(int fs, int channels, int application, out int error);

            /// <summary>
            /// Two signatures share the variadic opus_encoder_ctl entry point: one for requests
            /// that take an int, one for requests with no argument, such as reset.
            /// </summary>
            [DllImport("sailwind_opus", EntryPoint = "opus_encoder_ctl", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_encoder_ctl_int(IntPtr st, int request, int value);

            [DllImport("sailwind_opus", EntryPoint = "opus_encoder_ctl", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_encoder_ctl_void(IntPtr st, int request);

            [DllImport("sailwind_opus", EntryPoint = "opus_encode_float", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_encode_float(
                IntPtr st,
                float[] pcm,
                int frameSize,
                byte[] data,
                int maxDataBytes);

            [DllImport("sailwind_opus", EntryPoint = "opus_encoder_destroy", CallingConvention = CallingConvention.Cdecl)]
            public static extern void opus_encoder_destroy(IntPtr st);

            [DllImport("sailwind_opus", EntryPoint = "opus_decoder_create", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr opus_decoder_create(int fs, int channels, out int error);

            [DllImport("sailwind_opus", EntryPoint = "opus_decode_float", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_decode_float(
                IntPtr st,
                byte[] data,
                int len,
                float[] pcm,
                int frameSize,
                int decodeFec);

            /// <summary>
            /// Same entry point as opus_decode_float but with an IntPtr packet argument, so
            /// DecodePlc can pass an explicit null pointer.
            /// </summary>
            [DllImport("sailwind_opus", EntryPoint = "opus_decode_float", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_decode_float_raw(
                IntPtr st,
                IntPtr data,
                int len,
                float[] pcm,
                int frameSize,
                int decodeFec);

            [DllImport("sailwind_opus", EntryPoint = "opus_decoder_ctl", CallingConvention = CallingConvention.Cdecl)]
            public static extern int opus_decoder_ctl_void(IntPtr st, int request);

            [DllImport("sailwind_opus", EntryPoint = "opus_decoder_destroy", CallingConvention = CallingConvention.Cdecl)]
            public static extern void opus_decoder_destroy(IntPtr st);
        }

        private static class NativeRnnoise
        {
            [DllImport("sailwind_rnnoise", EntryPoint = "rnnoise_get_frame_size", CallingConvention = CallingConvention.Cdecl)]
            public static extern int rnnoise_get_frame_size();

            [DllImport("sailwind_rnnoise", EntryPoint = "rnnoise_init", CallingConvention = CallingConvention.Cdecl)]
            public static extern int rnnoise_init(IntPtr st, IntPtr model);

            [DllImport("sailwind_rnnoise", EntryPoint = "rnnoise_create", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr rnnoise_create(IntPtr model);

            [DllImport("sailwind_rnnoise", EntryPoint = "rnnoise_destroy", CallingConvention = CallingConvention.Cdecl)]
            public static extern void rnnoise_destroy(IntPtr st);

            /// <summary>
            /// Output comes before input in the native order; ProcessDenoiseFrame480 passes the two
            /// arrays accordingly.
            /// </summary>
            [DllImport("sailwind_rnnoise", EntryPoint = "rnnoise_process_frame", CallingConvention = CallingConvention.Cdecl)]
            public static extern float rnnoise_process_frame(
                IntPtr st,
                float[] output,
                float[] input);
        }
    }
}
