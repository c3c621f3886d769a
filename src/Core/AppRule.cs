/*
 * Plain per-process rule record: action, scope, hit count and creation time, enabled by default.
 */
using System;

namespace Quarivio.Core
{
    public class AppRule
    {
        public string Id;
        public string ProcessName;
        public bool IsEnabled = true;
        public AppRuleAction Action;
        public AppRuleScope Scope;
        public int Hits;
        public DateTime CreatedAt;
    }
}
