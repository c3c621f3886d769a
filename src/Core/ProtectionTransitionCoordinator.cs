/*
 * Runs protection-engine transitions one root at a time across the process, using a single-permit
 * semaphore, while a call made from inside a running transition on the same async flow runs
 * inline. A root call takes the gate, creates a lease and stores a depth-1 ownership in an
 * AsyncLocal. A nested call sees that active lease, stores depth + 1 and restores the previous
 * value afterwards. When the root ends, its lease is invalidated before the gate is released.
 * EngineReconcileResult copies per-engine outcomes and builds a one-line summary once, at
 * construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    /// <summary>
    /// Process-wide coordination for protection-engine transitions.
    /// Only one root transition runs at a time; a transition started from inside
    /// another one on the same asynchronous flow runs inline and does not wait.
    /// </summary>
    internal static class ProtectionTransitionCoordinator
    {
        /// <summary>
        /// Single permit: only a root transition holds it, and only the root's finally block
        /// releases it.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Values set here flow into tasks started inside the transition, but a change made inside
        /// an async method does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<FlowOwnership> Ownership = new AsyncLocal<FlowOwnership>();

        /// <summary>
        /// True only inside a root transition whose lease has not yet been invalidated.
        /// </summary>
        internal static bool IsOwnedByCurrentFlow
        {
            get { return IsActive(Ownership.Value); }
        }

        internal static void Run(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            // Delegates to Run<T>, so the void and value forms share the same nesting logic.
            Run<object>(() =>
            {
                action();
                return null;
            });
        }

        internal static T Run<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            FlowOwnership previous = Ownership.Value;
            // Nested path: reuse the root's lease without touching the gate. For example, depth 1
            // becomes 2 for this call and goes back to 1 in finally.
            if (IsActive(previous))
            {
                Ownership.Value = new FlowOwnership(previous.Lease, previous.Depth + 1);
                try
                {
                    return action();
                }
                finally
                {
                    Ownership.Value = previous;
                }
            }

            // Root path: blocks the thread until the gate is free. The lease is created only after
            // the gate is acquired, so it is active only while the gate is held.
            Gate.Wait();
            RootLease rootLease = new RootLease();
            Ownership.Value = new FlowOwnership(rootLease, 1);
            try
            {
                return action();
            }
            finally
            {
                // Invalidating before Gate.Release means any task that inherited this ownership
                // stops counting as an owner before another root can start, so it waits on the
                // gate instead of running inline.
                rootLease.Invalidate();
                // Sets null rather than restore an ownership whose lease has already ended, so no
                // stale object stays in the flow.
                Ownership.Value = IsActive(previous) ? previous : null;
                Gate.Release();
            }
        }

        internal static async Task RunAsync(Func<Task> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            // Delegates to RunAsync<T>, so awaiting callers get the same nesting rules as Run.
            await RunAsync<object>(async () =>
            {
                await action().ConfigureAwait(false);
                return null;
            }).ConfigureAwait(false);
        }

        internal static async Task<T> RunAsync<T>(Func<Task<T>> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            FlowOwnership previous = Ownership.Value;
            if (IsActive(previous))
            {
                Ownership.Value = new FlowOwnership(previous.Lease, previous.Depth + 1);
                try
                {
                    return await action().ConfigureAwait(false);
                }
                finally
                {
                    Ownership.Value = previous;
                }
            }

            // Waits for the gate without blocking a thread. ConfigureAwait(false) lets
            // continuations resume on any thread.
            await Gate.WaitAsync().ConfigureAwait(false);
            RootLease rootLease = new RootLease();
            Ownership.Value = new FlowOwnership(rootLease, 1);
            try
            {
                return await action().ConfigureAwait(false);
            }
            finally
            {
                // Same release order as in Run: invalidate, reset ownership, then free the gate.
                rootLease.Invalidate();
                Ownership.Value = IsActive(previous) ? previous : null;
                Gate.Release();
            }
        }

        private static bool IsActive(FlowOwnership ownership)
        {
            // Null, depth 0, a missing lease or an invalidated lease each count as not owning.
            return ownership != null && ownership.Depth > 0 && ownership.Lease != null && ownership.Lease.IsActive;
        }

        private sealed class RootLease
        {
            /// <summary>
            /// 1 means active and 0 means invalidated. Volatile and Interlocked access make an
            /// invalidation done on one thread visible to flows on other threads.
            /// </summary>
            private int _active = 1;

            internal bool IsActive
            {
                get { return Volatile.Read(ref _active) == 1; }
            }

            internal void Invalidate()
            {
                Interlocked.Exchange(ref _active, 0);
            }
        }

        /// <summary>
        /// Immutable: each change stores a new instance, so a flow that captured an older one keeps
        /// its own depth.
        /// </summary>
        private sealed class FlowOwnership
        {
            internal FlowOwnership(RootLease lease, int depth)
            {
                Lease = lease;
                Depth = depth;
            }

            internal RootLease Lease { get; }
            internal int Depth { get; }
        }
    }

    /// <summary>
    /// Summary containing per-engine diagnostics and grouped startup impact.
    /// </summary>
    public sealed class EngineReconcileResult
    {
        internal EngineReconcileResult(
            System.Collections.Generic.IList<EngineApplyResult> results,
            System.Collections.Generic.IList<EngineApplyResult> failures,
            System.Collections.Generic.IList<EngineApplyResult> startupBlockingFailures)
        {
            // Each list is copied, and null becomes empty, so later changes to the caller's lists
            // do not alter this result.
            Results = new System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult>(
                new System.Collections.Generic.List<EngineApplyResult>(results ?? new EngineApplyResult[0]));
            Failures = new System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult>(
                new System.Collections.Generic.List<EngineApplyResult>(failures ?? new EngineApplyResult[0]));
            StartupBlockingFailures = new System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult>(
                new System.Collections.Generic.List<EngineApplyResult>(startupBlockingFailures ?? new EngineApplyResult[0]));
            // Computed once, after the collections are set, because BuildSummary reads them.
            Summary = BuildSummary();
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult> Results { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult> Failures { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<EngineApplyResult> StartupBlockingFailures { get; }
        public int TransitionCount { get { return Results.Count; } }
        /// <summary>
        /// Plain count subtraction: 5 results and 2 failures give 3.
        /// </summary>
        public int SucceededCount { get { return Results.Count - Failures.Count; } }
        public bool Succeeded { get { return Failures.Count == 0; } }
        public bool StartupSucceeded { get { return StartupBlockingFailures.Count == 0; } }
        public string Summary { get; }

        public override string ToString() { return Summary; }

        /// <summary>
        /// Example output: "3/5 engine transitions reached their requested state; 2 failed; 1
        /// startup-blocking. Failures: a(on): msg | b(off): msg".
        /// </summary>
        private string BuildSummary()
        {
            if (Results.Count == 0)
            {
                return "No engine transitions were required.";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(SucceededCount).Append('/').Append(TransitionCount)
                .Append(" engine transitions reached their requested state");
            if (Failures.Count == 0)
            {
                return builder.Append('.').ToString();
            }

            builder.Append("; ").Append(Failures.Count).Append(" failed; ")
                .Append(StartupBlockingFailures.Count).Append(" startup-blocking. Failures: ");
            for (int i = 0; i < Failures.Count; i++)
            {
                if (i != 0) builder.Append(" | ");
                EngineApplyResult failure = Failures[i];
                builder.Append(string.IsNullOrWhiteSpace(failure.EngineId) ? "(unknown)" : failure.EngineId)
                    .Append('(').Append(failure.RequestedOn ? "on" : "off").Append("): ")
                    .Append(NormalizeForLog(failure.Message));
            }
            return builder.ToString();
        }

        private static string NormalizeForLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "transition failed without a diagnostic";
            // Turns CR, LF and tab into spaces so each failure stays on one summary line, then
            // trims. Text over 240 characters is cut to 240 and "..." is added.
            string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            return normalized.Length <= 240 ? normalized : normalized.Substring(0, 240) + "...";
        }
    }
}
