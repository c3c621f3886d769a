using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quarivio.Core
{
    public partial class SignatureDatabase
    {
        // ═══════════════════════════════════════════════════════════════
        // QUARIVIO SIGNATURE DATABASE
        // Local hash-based malware signature database.
        // ═══════════════════════════════════════════════════════════════

        private const int MaxSourceEntries = 250000;
        private const int MaxValidationIssueSamples = 20;

        private SafeDict _signatures;
        private HashSet<string> _maliciousMutexes;
        private readonly Task _initTask;
        private readonly string _source;
        /// <summary>
        /// Volatile because the loading task writes this and callers on other threads read it.
        /// </summary>
        private volatile SignatureDatabaseHealth _health;
        private int _sourceEntryCount;
        private int _rejectedMalformedHashCount;
        private int _rejectedPlaceholderHashCount;
        private int _rejectedSchemaCount;
        private int _duplicateEntryCount;
        private int _conflictingDuplicateCount;
        private string _catalogSha256;

        // Blocks until initialization has completed.
        private void EnsureInit()
        {
            try
            {
                // Null when no background load was started, so there is nothing to wait for.
                _initTask?.Wait();
            }
            catch (Exception ex)
            {
                // Task.Wait wraps faults in AggregateException; the base exception is the real
                // load failure, which is recorded instead of escaping a property getter.
                FailInitialization(ex.GetBaseException());
            }
        }

        // ─── Public API ─────────────────────────────────────────────

        public int SignatureCount
        {
            get
            {
                EnsureInit();
                // Zero when loading failed or never assigned the dictionary.
                return _signatures?.Count ?? 0;
            }
        }

        public SignatureDatabaseHealth Health
        {
            get
            {
                EnsureInit();
                // Read only after waiting, so callers never see a mid-load state.
                return _health;
            }
        }
    }
}
