using System;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// Exception containment for Harmony patches: each entry point runs a patch body, catches any
    /// exception and hands it to a report callback. The report callback itself is also contained.
    ///
    /// Conventions for patch authors:
    ///  - void patches: body in <see cref="Run"/>;
    ///  - bool (skip-original) prefixes: body in <see cref="Prefix"/>, which fails OPEN (runs original);
    ///  - <c>__state</c>-returning <c>__Finalizer</c>s: catch body in <see cref="Fail"/>.
    /// </summary>
    internal static class PatchGuard
    {
        /// <summary>Run a void patch body; contain and report any exception.</summary>
        public static void Run(Action action, Action<Exception> report)
        {
            try { action(); }
            catch (Exception ex) { Report(report, ex); }
        }

        /// <summary>
        /// Run a skip-original (bool-returning) prefix body. A contained throw returns <c>true</c> so the
        /// real method still runs.
        /// </summary>
        public static bool Prefix(Func<bool> action, Action<Exception> report)
        {
            // A throwing prefix returns true, so Harmony still runs the original method instead of
            // skipping it.
            try { return action(); }
            catch (Exception ex) { Report(report, ex); return true; }
        }

        /// <summary>Catch body for a <c>__state</c>-returning <c>__Finalizer</c>.</summary>
        public static void Fail(Action<Exception> report, Exception error) => Report(report, error);

        private static void Report(Action<Exception> report, Exception error)
        {
            // A throwing report callback is swallowed, so no exception escapes into the patched
            // game code.
            try { report(error); }
            catch { }
        }
    }
}
