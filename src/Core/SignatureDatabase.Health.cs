/*
 * Exposes the signature count and health state, each of which first blocks on the shared
 * initialization task, so it is read only after that task finishes or its failure is handled.
 */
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

        // Blocks until initialization has completed.
        private void EnsureInit()
        {
            try
            {
                _initTask?.Wait();
            }
            catch (Exception ex)
            {
                // Wait wraps task faults in an AggregateException, so GetBaseException hands the
                // underlying cause to FailInitialization.
                FailInitialization(ex.GetBaseException());
            }
        }

        // ─── Public API ─────────────────────────────────────────────

        public int SignatureCount
        {
            get
            {
                EnsureInit();
                // Yields 0 rather than throwing when the signature collection is null.
                return _signatures?.Count ?? 0;
            }
        }

        public SignatureDatabaseHealth Health
        {
            get
            {
                EnsureInit();
                return _health;
            }
        }
    }
}
