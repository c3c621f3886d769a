using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    /// <summary>
    /// Optional startup accelerator. Walks the loaded Quarivio.Core type table and asks the
    /// JIT to compile crypto/fleet/license/credential methods in a background task. Failures
    /// are silently swallowed — prewarm is a perf optimization, never a correctness gate.
    /// </summary>
    public static class JitPrewarmer
    {
        /// <summary>
        /// Types whose method bodies are worth prewarming.
        /// </summary>
        private static readonly string[] HotTypeMarkers = new[]
        {
            "Quarivio.Core.Crypto.",
            "Quarivio.Core.Fleet.",
            "Quarivio.Core.LicenseClient",
            "Quarivio.Core.LicenseConfig",
            "Quarivio.Core.AdminAuthenticator",
            "Quarivio.Core.UserCredentialStore",
            "Quarivio.Core.RememberMeStore"
        };

        private static int _started;
        private static Task _task;
        public static Task Task => _task;

        public static int MethodsPrepared { get; private set; }
        public static int MethodsFailed { get; private set; }
        public static long ElapsedMs { get; private set; }

        /// <summary>
        /// Kick off prewarm on a thread-pool task. Safe to call multiple times — subsequent
        /// calls are no-ops. Returns immediately; call <see cref="Task"/>.<see cref="Task.Wait()"/>
        /// to synchronize (never call .Wait on the UI thread).
        /// </summary>
        public static void StartInBackground()
        {
            // Exchange makes only the first caller start the task; later and concurrent calls
            // return at once, leaving Task as set by the first.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            try
            {
                // A failure to schedule is swallowed, leaving Task null; callers waiting on Task
                // must handle null.
                _task = Task.Run(PrewarmInternal);
            }
            catch { }
        }

        private static void PrewarmInternal()
        {
            var sw = Stopwatch.StartNew();
            Type[] types;
            try
            {
                types = typeof(JitPrewarmer).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // On partial load failure the loadable types are still prewarmed; entries for
                // types that failed to load are null and skipped below.
                types = ex.Types ?? Array.Empty<Type>();
            }
            catch
            {
                return;
            }

            int prepared = 0;
            int failed = 0;

            foreach (var t in types)
            {
                if (t == null) continue;
                string fullName = null;
                // FullName can be null for some types and is read defensively so one odd type
                // cannot stop the walk.
                try { fullName = t.FullName; } catch { }
                if (string.IsNullOrEmpty(fullName)) continue;
                if (!IsHotType(fullName)) continue;

                PrewarmType(t, ref prepared, ref failed);
            }

            sw.Stop();
            // The stats are published only after the whole walk, so they read zero until Task
            // completes.
            ElapsedMs = sw.ElapsedMilliseconds;
            MethodsPrepared = prepared;
            MethodsFailed = failed;
        }

        private static bool IsHotType(string fullName)
        {
            for (int i = 0; i < HotTypeMarkers.Length; i++)
            {
                // Ordinal prefix match: markers ending in "." cover a namespace, the others a type
                // name and any type whose name extends it.
                if (fullName.StartsWith(HotTypeMarkers[i], StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static void PrewarmType(Type t, ref int prepared, ref int failed)
        {
            try
            {
                var flags = BindingFlags.Public | BindingFlags.NonPublic
                          | BindingFlags.Static | BindingFlags.Instance
                          | BindingFlags.DeclaredOnly;

                // DeclaredOnly keeps inherited methods out, so each body is prepared once, by the
                // type that declares it.
                foreach (var m in t.GetMethods(flags))
                {
                    try
                    {
                        if (m.IsAbstract) continue;
                        if (m.ContainsGenericParameters) continue; // can't prepare open generics
                        // InternalCall methods have no IL body to compile, so they are skipped
                        // rather than counted as failures.
                        if ((m.GetMethodImplementationFlags() & MethodImplAttributes.InternalCall) != 0) continue;
                        RuntimeHelpers.PrepareMethod(m.MethodHandle);
                        prepared++;
                    }
                    catch
                    {
                        // A failure on one method is counted and the loop carries on with the rest
                        // of the type.
                        failed++;
                    }
                }
            }
            catch
            {
                // Reflection can throw on certain types; skip.
            }
        }
    }
}
