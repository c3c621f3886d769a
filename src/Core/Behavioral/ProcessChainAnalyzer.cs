/*
 * Takes a snapshot of running processes from the WMI Win32_Process class, links them into
 * parent-child trees by process ID, and rates each process by walking its ancestor chain from the
 * root down. A fixed table of expected parent-to-child spawns supplies a probability for each
 * step. That product is then lowered for deep chains, suspicious command-line text and listed
 * parent-child pairs before being inverted into a suspicion score. Every public search method
 * builds its own fresh snapshot, so nodes returned by different calls are separate objects.
 * ScoreChain writes its result back onto the node it scores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Holds no per-scan state: the two lookup tables are built once in the constructor and only
    /// read afterwards, while each tree comes from a new query.
    /// </summary>
    public class ProcessChainAnalyzer
    {
        /// <summary>
        /// Keyed first by parent image name, then by child image name, both ignoring case; a pair
        /// absent at either level counts as an unknown transition.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double>> _markovMatrix;
        /// <summary>
        /// Entries are stored as "parent-&gt;child" strings and matched case-insensitively against
        /// the names of a node and its direct parent only.
        /// </summary>
        private readonly HashSet<string> _suspiciousSpawnRules;
        /// <summary>
        /// Only depths strictly greater than this value trigger the depth penalty in ScoreChain.
        /// </summary>
        private readonly int _maxTreeDepthThreshold;

        public ProcessChainAnalyzer()
        {
            _maxTreeDepthThreshold = 8;
            _markovMatrix = BuildMarkovMatrix();
            _suspiciousSpawnRules = BuildSuspiciousSpawnRules();
        }

        /// <summary>
        /// Build a Markov transition matrix representing normal process spawning patterns.
        /// Each entry: parent_process -> child_process with probability.
        /// Lower probability = more anomalous.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> BuildMarkovMatrix()
        {
            // Both this outer dictionary and each inner one use OrdinalIgnoreCase, so
            // "Explorer.EXE" and "explorer.exe" hit the same row.
            var matrix = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

            // System-level spawns (always high probability)
            AddTransition(matrix, "explorer.exe", "chrome.exe", 0.95);
            // The values are independent per-pair weights rather than a distribution:
            // explorer.exe's eleven children sum to 9.4, so each value is read alone as the weight
            // of that single step.
            AddTransition(matrix, "explorer.exe", "firefox.exe", 0.95);
            AddTransition(matrix, "explorer.exe", "msedge.exe", 0.95);
            AddTransition(matrix, "explorer.exe", "notepad.exe", 0.9);
            AddTransition(matrix, "explorer.exe", "cmd.exe", 0.7);
            AddTransition(matrix, "explorer.exe", "powershell.exe", 0.6);
            AddTransition(matrix, "explorer.exe", "taskmgr.exe", 0.9);
            AddTransition(matrix, "explorer.exe", "mmc.exe", 0.85);
            AddTransition(matrix, "explorer.exe", "regedit.exe", 0.8);
            AddTransition(matrix, "explorer.exe", "devenv.exe", 0.9);
            AddTransition(matrix, "explorer.exe", "code.exe", 0.9);

            // System services
            AddTransition(matrix, "services.exe", "svchost.exe", 0.99);
            AddTransition(matrix, "services.exe", "spoolsv.exe", 0.95);
            AddTransition(matrix, "services.exe", "lsass.exe", 0.95);
            AddTransition(matrix, "services.exe", "msdtc.exe", 0.9);
            AddTransition(matrix, "services.exe", "dllhost.exe", 0.85);

            // svchost typical children
            AddTransition(matrix, "svchost.exe", "wuauclt.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "wmiprvse.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "taskhostw.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "audiodg.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "sihost.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "ctfmon.exe", 0.9);
            AddTransition(matrix, "svchost.exe", "runtimebroker.exe", 0.85);

            // cmd.exe typical children
            AddTransition(matrix, "cmd.exe", "conhost.exe", 0.95);
            AddTransition(matrix, "cmd.exe", "ping.exe", 0.9);
            AddTransition(matrix, "cmd.exe", "ipconfig.exe", 0.85);
            AddTransition(matrix, "cmd.exe", "netstat.exe", 0.8);
            AddTransition(matrix, "cmd.exe", "findstr.exe", 0.85);
            AddTransition(matrix, "cmd.exe", "whoami.exe", 0.75);

            // PowerShell
            AddTransition(matrix, "powershell.exe", "conhost.exe", 0.95);

            // Boot sequence
            AddTransition(matrix, "smss.exe", "csrss.exe", 0.99);
            AddTransition(matrix, "smss.exe", "wininit.exe", 0.99);
            AddTransition(matrix, "csrss.exe", "conhost.exe", 0.95);
            AddTransition(matrix, "wininit.exe", "services.exe", 0.99);
            AddTransition(matrix, "wininit.exe", "lsass.exe", 0.99);
            AddTransition(matrix, "winlogon.exe", "userinit.exe", 0.99);
            AddTransition(matrix, "userinit.exe", "explorer.exe", 0.99);

            // Common child processes
            AddTransition(matrix, "chrome.exe", "chrome.exe", 0.95);
            AddTransition(matrix, "firefox.exe", "firefox.exe", 0.9);
            AddTransition(matrix, "msedge.exe", "msedge.exe", 0.95);
            AddTransition(matrix, "devenv.exe", "msbuild.exe", 0.9);
            AddTransition(matrix, "devenv.exe", "vctip.exe", 0.85);
            AddTransition(matrix, "devenv.exe", "conhost.exe", 0.85);

            return matrix;
        }

        /// <summary>
        /// Creates the child row on first use of a parent; adding the same pair again overwrites
        /// the earlier probability rather than combining them.
        /// </summary>
        private void AddTransition(
            Dictionary<string, Dictionary<string, double>> matrix,
            string parent, string child, double probability)
        {
            if (!matrix.ContainsKey(parent))
            {
                matrix[parent] = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
            matrix[parent][child] = probability;
        }

        /// <summary>
        /// Build rules for suspicious process spawn patterns.
        /// Common attack chains: phishing doc -> PowerShell, service -> shell, etc.
        /// </summary>
        private HashSet<string> BuildSuspiciousSpawnRules()
        {
            // Each of the six Office applications is paired with each of the 13 shell, script-host
            // and loader names, giving 78 rules; the 11 added by hand below bring the total to 89.
            var rules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Office document common malicious spawns
            var officeApps = new[] { "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "msaccess.exe", "mspub.exe" };
            var suspiciousCmds = new[]
            {
                "cmd.exe", "powershell.exe", "wscript.exe", "cscript.exe",
                "mshta.exe", "regsvr32.exe", "rundll32.exe", "certutil.exe",
                "bitsadmin.exe", "bash.exe", "wsl.exe", "msbuild.exe",
                "installutil.exe"
            };

            foreach (var app in officeApps)
            {
                foreach (var cmd in suspiciousCmds)
                {
                    rules.Add(app + "->" + cmd);
                }
            }

            // Service host spawning shells and script hosts
            rules.Add("svchost.exe->cmd.exe");
            rules.Add("svchost.exe->powershell.exe");
            rules.Add("svchost.exe->mshta.exe");
            rules.Add("svchost.exe->wscript.exe");
            rules.Add("svchost.exe->cscript.exe");

            // LSASS and spooler spawning shells (very suspicious)
            rules.Add("lsass.exe->cmd.exe");
            rules.Add("lsass.exe->powershell.exe");
            rules.Add("spoolsv.exe->cmd.exe");
            rules.Add("spoolsv.exe->powershell.exe");

            // WMI spawning shells
            rules.Add("wmiprvse.exe->powershell.exe");
            rules.Add("wmiprvse.exe->cmd.exe");

            return rules;
        }

        /// <summary>
        /// Build the complete process parent-child tree from current running processes.
        /// </summary>
        public List<ProcessChainNode> BuildProcessTree()
        {
            // allNodes maps PID to node and parentMap maps PID to the reported parent PID; they
            // are filled in one pass and linked in a second, so a child seen before its parent
            // still finds it.
            var allNodes = new Dictionary<int, ProcessChainNode>();
            var parentMap = new Dictionary<int, int>();

            // Get all processes with their parents using WMI
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (ManagementObject mo in collection)
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            int ppid = Convert.ToInt32(mo["ParentProcessId"]);
                            // A null name, path or command line becomes an empty string, so the
                            // later ToLowerInvariant calls on these fields do not meet null.
                            string name = (mo["Name"] ?? string.Empty).ToString();
                            string path = (mo["ExecutablePath"] ?? string.Empty).ToString();
                            string cmdLine = (mo["CommandLine"] ?? string.Empty).ToString();

                            // If the process can't be opened or has already exited, the start time
                            // falls back to the moment of the scan rather than the node being
                            // dropped.
                            DateTime startTime = DateTime.UtcNow;
                            try
                            {
                                using (var proc = Process.GetProcessById(pid))
                                {
                                    startTime = proc.StartTime.ToUniversalTime();
                                }
                            }
                            catch
                            {
                                // Process may exit during enumeration
                            }

                            var node = new ProcessChainNode
                            {
                                Pid = pid,
                                Name = name,
                                Path = path,
                                CommandLine = cmdLine,
                                StartTime = startTime
                            };

                            // Indexer assignment means a PID reported twice keeps the last record
                            // instead of throwing.
                            allNodes[pid] = node;
                            parentMap[pid] = ppid;
                        }
                    }
                }
            }
            catch
            {
                // Non-critical -- WMI query may fail
            }

            // Build parent-child relationships
            foreach (var kvp in parentMap)
            {
                // Runs on whatever the query produced, even if it failed partway, so a WMI failure
                // before the first row gives an empty root list.
                int pid = kvp.Key;
                int ppid = kvp.Value;

                ProcessChainNode parent;
                ProcessChainNode child;

                // A process listed as its own parent is skipped so it cannot become its own child;
                // a parent PID missing from the snapshot, such as one that has exited, leaves the
                // child unlinked.
                if (pid != ppid && allNodes.TryGetValue(ppid, out parent) && allNodes.TryGetValue(pid, out child))
                {
                    child.Parent = parent;
                    parent.Children.Add(child);
                }
            }

            // Find root nodes (processes whose parent doesn't exist or parent is themselves)
            var roots = new List<ProcessChainNode>();
            foreach (var kvp in allNodes)
            {
                // Unlinked nodes, including those with an exited or self-referencing parent,
                // become roots; only these top nodes are returned, and the rest are reached
                // through Children.
                if (kvp.Value.Parent == null)
                {
                    roots.Add(kvp.Value);
                }
            }

            return roots;
        }

        /// <summary>
        /// Score a process chain for anomaly.
        /// Higher score = more suspicious.
        /// </summary>
        public double ScoreChain(ProcessChainNode node)
        {
            // Starts at 1 and is only multiplied by factors of at most 1, so the final score of 1
            // minus it stays between 0 and 1, and a root with no other findings scores 0.
            double chainProbability = 1.0;

            // Get the full chain from root to this node
            var chain = new List<ProcessChainNode>();
            ProcessChainNode current = node;
            while (current != null)
            {
                // Inserting at the front while climbing Parent links leaves chain ordered root
                // first and ending with node itself.
                chain.Insert(0, current);
                current = current.Parent;
            }

            // Check each transition in the chain against Markov matrix
            for (int i = 0; i < chain.Count - 1; i++)
            {
                // Every step in the ancestry counts, not just the last one: explorer.exe → cmd.exe
                // → whoami.exe gives 0.7 × 0.75 = 0.525, a score of 0.475, which stays below the
                // 0.6 cut-off.
                string parentName = chain[i].Name.ToLowerInvariant();
                string childName = chain[i + 1].Name.ToLowerInvariant();

                double transitionProb = GetTransitionProbability(parentName, childName);
                chainProbability *= transitionProb;
            }

            // Apply depth penalty (deeper trees are more suspicious)
            int depth = node.GetDepth();
            // Example: with the threshold of 8, a depth of 10 multiplies by 1 / (1 + 2 × 0.2) ≈
            // 0.714; a depth of 8 or less has no penalty.
            if (depth > _maxTreeDepthThreshold)
            {
                double depthPenalty = 1.0 / (1.0 + (depth - _maxTreeDepthThreshold) * 0.2);
                chainProbability *= depthPenalty;
            }

            // Apply command line suspicion
            if (HasSuspiciousCommandLine(node))
            {
                // The command-line and pair checks look only at the scored node and its direct
                // parent, not at ancestors further up.
                chainProbability *= 0.3;
            }

            // Apply rule-based suspicion
            if (IsUnusualParentChildPair(node))
            {
                // Example: winword.exe started by explorer.exe and spawning powershell.exe has two
                // unknown steps (0.3 × 0.3 = 0.09), and the rule match brings it to 0.018, a score
                // of 0.982.
                chainProbability *= 0.2;
            }

            // Invert: low probability = high suspicion
            node.SuspicionScore = 1.0 - chainProbability;
            // The 0.6 cut-off is repeated in FindSuspiciousChains; changing one without the other
            // makes IsSuspicious and that list disagree.
            node.IsSuspicious = node.SuspicionScore > 0.6;
            return node.SuspicionScore;
        }

        private double GetTransitionProbability(string parent, string child)
        {
            Dictionary<string, double> childMap;
            double prob;

            // Both lookups ignore case through the dictionaries' comparers, so a match does not
            // depend on the callers' lowercasing.
            if (_markovMatrix.TryGetValue(parent, out childMap))
            {
                if (childMap.TryGetValue(child, out prob))
                {
                    return prob;
                }
            }

            // Not in our matrix = unknown transition = moderate-high suspicion
            return 0.3;
        }

        private bool HasSuspiciousCommandLine(ProcessChainNode node)
        {
            // Every check is a plain substring test on the lowercased command line, and the first
            // match returns true; the "-enc " test requires a following space.
            string cmd = node.CommandLine.ToLowerInvariant();

            // Suspicious command patterns
            if (cmd.Contains("-enc ") || cmd.Contains("-encodedcommand")) return true;
            if (cmd.Contains("-nop") && cmd.Contains("-w hidden")) return true;
            if (cmd.Contains("downloadstring") || cmd.Contains("downloadfile")) return true;
            if (cmd.Contains("invoke-expression") || cmd.Contains("iex")) return true;
            if (cmd.Contains("bypass") && cmd.Contains("executionpolicy")) return true;
            if (cmd.Contains("frombase64string")) return true;
            if (cmd.Contains("reflection.assembly") && cmd.Contains("load")) return true;
            if (cmd.Contains("/c") && cmd.Contains("echo") && cmd.Contains("|")) return true;
            if (cmd.Contains("certutil") && (cmd.Contains("-decode") || cmd.Contains("-urlcache"))) return true;
            if (cmd.Contains("bitsadmin") && cmd.Contains("/transfer")) return true;

            return false;
        }

        private bool IsUnusualParentChildPair(ProcessChainNode node)
        {
            // A root has no parent and so never matches a rule.
            if (node.Parent == null) return false;

            // Builds the same "parent->child" form used by BuildSuspiciousSpawnRules, so the
            // separator here must stay identical to it.
            string pair = node.Parent.Name.ToLowerInvariant() + "->" + node.Name.ToLowerInvariant();
            return _suspiciousSpawnRules.Contains(pair);
        }

        /// <summary>
        /// Analyze the entire process tree and return all suspicious chains.
        /// </summary>
        public List<ProcessChainNode> FindSuspiciousChains()
        {
            var suspicious = new List<ProcessChainNode>();
            // Breadth-first order visits the roots first, then each level below; every node is
            // scored, which also writes SuspicionScore and IsSuspicious onto it.
            var tree = BuildProcessTree();

            // BFS through all nodes
            var allNodes = new List<ProcessChainNode>();
            var queue = new Queue<ProcessChainNode>();
            foreach (var root in tree)
            {
                queue.Enqueue(root);
            }

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                allNodes.Add(node);
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

            foreach (var node in allNodes)
            {
                double score = ScoreChain(node);
                if (score > 0.6)
                {
                    suspicious.Add(node);
                }
            }

            // OrderByDescending is a stable sort, so nodes with equal scores stay in breadth-first
            // order.
            return suspicious.OrderByDescending(n => n.SuspicionScore).ToList();
        }

        /// <summary>
        /// Find processes whose parent-child chain is at least the given depth.
        /// </summary>
        public List<ProcessChainNode> FindDeepChains(int depthThreshold)
        {
            // The depth is compared with >= here, unlike the strict > used for the penalty in
            // ScoreChain, and the result keeps breadth-first order.
            var deepProcesses = new List<ProcessChainNode>();
            var tree = BuildProcessTree();

            var queue = new Queue<ProcessChainNode>();
            foreach (var root in tree)
            {
                queue.Enqueue(root);
            }

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node.GetDepth() >= depthThreshold)
                {
                    deepProcesses.Add(node);
                }
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

            return deepProcesses;
        }

        /// <summary>
        /// Find processes matching a specific spawning pattern.
        /// </summary>
        public List<ProcessChainNode> FindChainsByPattern(string parentPattern, string childPattern)
        {
            // Both patterns are case-insensitive substrings, so "word" matches winword.exe and an
            // empty pattern matches any name; roots never match because they have no parent.
            var matches = new List<ProcessChainNode>();
            var tree = BuildProcessTree();

            var queue = new Queue<ProcessChainNode>();
            foreach (var root in tree)
            {
                queue.Enqueue(root);
            }

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node.Parent != null &&
                    node.Parent.Name.ToLowerInvariant().Contains(parentPattern.ToLowerInvariant()) &&
                    node.Name.ToLowerInvariant().Contains(childPattern.ToLowerInvariant()))
                {
                    matches.Add(node);
                }
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

            return matches;
        }

        /// <summary>
        /// Find a specific process node by PID.
        /// </summary>
        public ProcessChainNode FindNodeByPid(int pid)
        {
            // Builds a fresh snapshot on every call, so the node returned is not the same object
            // as one from an earlier tree, and null means the PID was absent at scan time.
            var tree = BuildProcessTree();
            var queue = new Queue<ProcessChainNode>();
            foreach (var root in tree)
            {
                queue.Enqueue(root);
            }

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node.Pid == pid) return node;
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Get human-readable chain description.
        /// </summary>
        public List<string> GetChainDescription(ProcessChainNode node)
        {
            // Each line reads "name (PID:n)", with the node itself appended last and tagged
            // [TARGET].
            var descriptions = new List<string>();
            var ancestors = node.GetAncestors();
            ancestors.Reverse(); // Root first

            foreach (var ancestor in ancestors)
            {
                descriptions.Add(ancestor.Name + " (PID:" + ancestor.Pid + ")");
            }

            descriptions.Add(node.Name + " (PID:" + node.Pid + ") [TARGET]");
            return descriptions;
        }
    }
}
