/*
 * Holds the default and maximum prompt decision times, the fallback action and the USB deadline
 * values, and clamps configured prompt timeouts.
 */
using System;
using Quarivio.Models;

namespace Quarivio.Core
{
    public static class ThreatResponseTiming
    {
        /// <summary>
        /// These static fields can use the constants declared below because constants are
        /// compile-time values.
        /// </summary>
        public static readonly TimeSpan DefaultPromptDecisionTimeout = TimeSpan.FromSeconds(DefaultPromptDecisionSeconds);
        public static readonly TimeSpan DefaultUsbOuterDeadline = TimeSpan.FromSeconds(DefaultUsbOuterDeadlineSeconds);
        public const ThreatResponseAction DefaultPromptFallbackAction = ThreatResponseAction.AutoQuarantineAndBlock;
        public const int DefaultPromptDecisionSeconds = 25;
        public const int MaximumPromptDecisionSeconds = 300;
        public const int DefaultUsbContainmentHeadroomSeconds = 15;
        public const int DefaultUsbOuterDeadlineSeconds = 40;

        /// <summary>
        /// Zero or negative falls back to 25 seconds, and anything above 300 seconds becomes 300:
        /// 10 minutes gives 5 minutes, while 90 seconds stays 90.
        /// </summary>
        internal static TimeSpan NormalizePromptDecisionTimeout(TimeSpan value)
        {
            var maximum = TimeSpan.FromSeconds(MaximumPromptDecisionSeconds);
            if (value <= TimeSpan.Zero) return DefaultPromptDecisionTimeout;
            return value > maximum ? maximum : value;
        }
    }
}
