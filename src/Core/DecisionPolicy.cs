/*
 * Prices each response action as a posterior-weighted blend of a missed-threat cost and a
 * false-alarm cost. Recommend takes the cheapest action, MinimumPosteriorFor bisects over
 * Recommend to find where an action first wins, and ContainmentCap turns a recommendation into a
 * ceiling.
 */
namespace Quarivio.Core
{
    // Cost-based response policy: maps a threat posterior to the action with the lowest expected cost.

    public static class DecisionPolicy
    {
        // FP cost
        private static readonly double[] FpCost = { 0.0, 1.0, 60.0, 600.0, 3000.0 };       // benign → quarantined

        // FN cost
        private static readonly double[] FnCost = { 1000.0, 300.0, 30.0, 5.0, 1.0 };

        /// <summary>
        /// Both arrays are indexed by the action's underlying value, so they need one column per
        /// action. At p = 0.5, column 2 costs 0.5*30 + 0.5*60 = 45, against 500 for column 0.
        /// </summary>
        public static double ExpectedCost(ResponseAction action, double posterior)
        {
            double p = Clamp01(posterior);
            int i = (int)action;
            return p * FnCost[i] + (1.0 - p) * FpCost[i];
        }

        public static ResponseAction Recommend(double posterior)
        {
            double p = Clamp01(posterior);
            var best = ResponseAction.Log;
            double bestCost = ExpectedCost(ResponseAction.Log, p);
            for (int a = 1; a <= 4; a++)
            {
                var action = (ResponseAction)a;
                double c = ExpectedCost(action, p);
                // Because the comparison is strict, a tie keeps the lower-valued action already
                // held.
                if (c < bestCost)
                {
                    bestCost = c;
                    best = action;
                }
            }
            return best;
        }

        public static double MinimumPosteriorFor(ResponseAction action)
        {
            double lo = 0.0, hi = 1.0;
            if (Recommend(hi) < action) return 1.0; // never (even certain malicious)
            if (Recommend(lo) >= action) return 0.0; // even a certain-benign posterior recommends it
            // Bisection works because the chosen column never decreases as p rises: each cost
            // line's slope, FnCost - FpCost, falls with the index (1000, 299, -30, -595, -2999).
            // Sixty halvings shrink the interval below 1e-18.
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Recommend(mid) >= action) hi = mid; else lo = mid;
            }
            return hi;
        }

        private static double Clamp01(double p)
        {
            // NaN becomes 0, so a missing score is priced as benign.
            if (double.IsNaN(p) || p < 0) return 0.0;
            return p > 1 ? 1.0 : p;
        }

        public static ThreatResponseAction? ContainmentCap(ResponseAction recommendation)
        {
            switch (recommendation)
            {
                case ResponseAction.Log:
                case ResponseAction.Alert:
                    return ThreatResponseAction.Log;
                case ResponseAction.Quarantine:
                    return ThreatResponseAction.AutoQuarantine;
                default:
                    return null;
            }
        }
    }
}
