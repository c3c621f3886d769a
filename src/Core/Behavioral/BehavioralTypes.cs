using System;
using System.Collections.Generic;
using System.Linq;
using Quarivio.Models;

namespace Quarivio.Core.Behavioral
{
    /// <summary>
    /// Represents a registry change event with suspicion assessment.
    /// </summary>
    public class RegistryChange
    {
        /// <summary>The registry key path</summary>
        public string KeyPath { get; set; }
        
        /// <summary>The value name</summary>
        public string ValueName { get; set; }
        
        /// <summary>The old value</summary>
        public string OldValue { get; set; }
        
        /// <summary>The new value</summary>
        public string NewValue { get; set; }
        
        /// <summary>The operation type</summary>
        public RegistryChangeType Type { get; set; }
        
        /// <summary>When the change occurred</summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>Process ID that made the change</summary>
        public int ProcessId { get; set; }
        
        /// <summary>Process name that made the change</summary>
        public string ProcessName { get; set; }
        
        /// <summary>Whether this change is suspicious</summary>
        public bool IsSuspicious { get; set; }

        /// <summary>
        /// Strings start empty rather than null, and Timestamp starts at UTC now, so a change with
        /// no time set still has a usable one.
        /// </summary>
        public RegistryChange()
        {
            KeyPath = string.Empty;
            ValueName = string.Empty;
            OldValue = string.Empty;
            NewValue = string.Empty;
            ProcessName = string.Empty;
            // Timestamps in these types default to UTC; values set from local time must be
            // converted before they are compared with these defaults.
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Represents a node in the process genealogy tree.
    /// </summary>
    public class ProcessChainNode
    {
        /// <summary>Process ID</summary>
        public int Pid { get; set; }
        
        /// <summary>Process name</summary>
        public string Name { get; set; }
        
        /// <summary>Executable path</summary>
        public string Path { get; set; }
        
        /// <summary>Command line arguments</summary>
        public string CommandLine { get; set; }
        
        /// <summary>Parent process in the tree (null if root)</summary>
        public ProcessChainNode Parent { get; set; }
        
        /// <summary>Child processes</summary>
        public List<ProcessChainNode> Children { get; set; }
        
        /// <summary>Process start time</summary>
        public DateTime StartTime { get; set; }
        
        /// <summary>Whether this process is suspicious</summary>
        public bool IsSuspicious { get; set; }
        
        /// <summary>Suspicion score (0-1)</summary>
        public double SuspicionScore { get; set; }

        /// <summary>
        /// The tree is linked both ways through Parent and Children. Code that builds it must set
        /// both sides itself, because neither is updated from the other.
        /// </summary>
        public ProcessChainNode()
        {
            Name = string.Empty;
            Path = string.Empty;
            CommandLine = string.Empty;
            Children = new List<ProcessChainNode>();
            StartTime = DateTime.UtcNow;
        }

        /// <summary>Gets the chain depth from this node to the root.</summary>
        public int GetDepth()
        {
            // A root with no Parent has depth 0, and its direct child has depth 1.
            int depth = 0;
            var current = Parent;
            // Assumes the Parent links form no cycle; a cycle would make this loop never end.
            while (current != null)
            {
                depth++;
                current = current.Parent;
            }
            return depth;
        }

        /// <summary>Gets all ancestors from this node to root.</summary>
        public List<ProcessChainNode> GetAncestors()
        {
            // Ordered nearest first: parent, then grandparent, up to the root. The node itself is
            // not included.
            var ancestors = new List<ProcessChainNode>();
            var current = Parent;
            while (current != null)
            {
                ancestors.Add(current);
                current = current.Parent;
            }
            return ancestors;
        }

        /// <summary>Gets all descendants of this node.</summary>
        public List<ProcessChainNode> GetAllDescendants()
        {
            // Breadth-first, so all children come before grandchildren. The node itself is left
            // out.
            var descendants = new List<ProcessChainNode>();
            // A queue instead of recursion keeps deep trees from overflowing the call stack. A
            // node reachable twice through Children would be listed twice.
            var queue = new Queue<ProcessChainNode>();
            
            foreach (var child in Children)
            {
                queue.Enqueue(child);
            }
            
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                descendants.Add(node);
                foreach (var child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }
            
            return descendants;
        }
    }

    /// <summary>
    /// Represents a process injection event.
    /// </summary>
    public class InjectionEvent
    {
        /// <summary>Source process ID (attacker)</summary>
        public int SourcePid { get; set; }
        
        /// <summary>Target process ID (victim)</summary>
        public int TargetPid { get; set; }
        
        /// <summary>Source process name</summary>
        public string SourceName { get; set; }
        
        /// <summary>Target process name</summary>
        public string TargetName { get; set; }
        
        /// <summary>Type of injection</summary>
        public InjectionType Type { get; set; }
        
        /// <summary>When the injection occurred</summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>Injected data (if available)</summary>
        public byte[] InjectedData { get; set; }

        /// <summary>
        /// InjectedData is left null when no bytes were captured.
        /// </summary>
        public InjectionEvent()
        {
            SourceName = string.Empty;
            TargetName = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Represents a DLL load event with side-loading detection.
    /// </summary>
    public class DllLoadEvent
    {
        /// <summary>Path to the loaded DLL</summary>
        public string DllPath { get; set; }
        
        /// <summary>Process that loaded the DLL</summary>
        public string LoaderProcess { get; set; }
        
        /// <summary>Process ID</summary>
        public int ProcessId { get; set; }
        
        /// <summary>When the load occurred</summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>Whether the DLL is signed</summary>
        public bool IsSigned { get; set; }
        
        /// <summary>Whether this appears to be a DLL side-load</summary>
        public bool IsSideLoaded { get; set; }
        
        /// <summary>Whether suspicious</summary>
        public bool IsSuspicious { get; set; }
        
        /// <summary>Reason for suspicion</summary>
        public string Reason { get; set; }

        public DllLoadEvent()
        {
            DllPath = string.Empty;
            LoaderProcess = string.Empty;
            Reason = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Event for privilege token creation.
    /// </summary>
    public class PrivilegeEvent
    {
        /// <summary>Process ID that created the token</summary>
        public int ProcessId { get; set; }
        
        /// <summary>Process name</summary>
        public string ProcessName { get; set; } = string.Empty;
        
        /// <summary>Privilege name (e.g., SeDebugPrivilege)</summary>
        public string Privilege { get; set; } = string.Empty;
        
        /// <summary>Whether the privilege was enabled</summary>
        public bool WasEnabled { get; set; }
        
        /// <summary>When the event occurred</summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Represents a suspicious behavioral event for cross-category correlation.
    /// </summary>
    public class BehaviorEvent
    {
        /// <summary>Source of the event (RegistryMonitor, ProcessMonitor, etc.)</summary>
        public string Source { get; set; }
        
        /// <summary>Category of behavior</summary>
        public string Category { get; set; }
        
        /// <summary>Description of the behavior</summary>
        public string Description { get; set; }
        
        /// <summary>When the event occurred</summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>Severity score (0-1)</summary>
        public double SeverityScore { get; set; }
        
        /// <summary>Additional metadata</summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Properties starts as an empty dictionary, so callers can add entries without a null
        /// check.
        /// </summary>
        public BehaviorEvent()
        {
            Source = string.Empty;
            Category = string.Empty;
            Description = string.Empty;
            Timestamp = DateTime.UtcNow;
            Properties = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Result of cross-category correlation.
    /// </summary>
    public class CorrelationResult
    {
        /// <summary>List of correlated behavioral events</summary>
        public List<BehaviorEvent> Events { get; set; }
        
        /// <summary>Description of the detected threat pattern</summary>
        public string ThreatDescription { get; set; }
        
        /// <summary>Confidence score (0-1)</summary>
        public double ConfidenceScore { get; set; }
        
        /// <summary>MITRE ATT&amp;CK technique ID</summary>
        public string MitreTechnique { get; set; }
        
        /// <summary>Threat severity</summary>
        public ThreatSeverity Severity { get; set; }

        /// <summary>
        /// Events starts empty; Severity keeps the enum's default until it is set.
        /// </summary>
        public CorrelationResult()
        {
            Events = new List<BehaviorEvent>();
            ThreatDescription = string.Empty;
            MitreTechnique = string.Empty;
        }
    }

    /// <summary>
    /// File system operation event for ransomware detection.
    /// </summary>
    public class FileOperation
    {
        /// <summary>The file path affected</summary>
        public string FilePath { get; set; }
        
        /// <summary>Name of the process performing the operation</summary>
        public string ProcessName { get; set; }
        
        /// <summary>Type of file operation</summary>
        public FileOpType Type { get; set; }
        
        /// <summary>When the operation occurred</summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>Bytes written (for Write operations)</summary>
        public long BytesWritten { get; set; }
        
        /// <summary>Entropy of the written data</summary>
        public double NewEntropy { get; set; }

        /// <summary>
        /// BytesWritten and NewEntropy stay 0 unless they are set, for example on operations that
        /// write nothing.
        /// </summary>
        public FileOperation()
        {
            FilePath = string.Empty;
            ProcessName = string.Empty;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Configuration for a correlation rule.
    /// </summary>
    public class CorrelationRule
    {
        /// <summary>Rule name</summary>
        public string Name { get; set; }
        
        /// <summary>Description of the threat pattern</summary>
        public string Description { get; set; }
        
        /// <summary>MITRE ATT&amp;CK technique ID</summary>
        public string MitreTechnique { get; set; }
        
        /// <summary>Threat severity when matched</summary>
        public ThreatSeverity Severity { get; set; }
        
        /// <summary>Required behavior categories in sequence</summary>
        public List<string> RequiredCategories { get; set; }
        
        /// <summary>Time window for categories to occur</summary>
        public TimeSpan TimeWindow { get; set; }
        
        /// <summary>Minimum confidence to trigger alert</summary>
        public double MinConfidence { get; set; }

        /// <summary>
        /// Default window of 30 seconds, for example; RequiredCategories starts empty and must be
        /// filled before the rule means anything.
        /// </summary>
        public CorrelationRule()
        {
            Name = string.Empty;
            Description = string.Empty;
            MitreTechnique = string.Empty;
            RequiredCategories = new List<string>();
            TimeWindow = TimeSpan.FromSeconds(30);
            // Defaults to a minimum confidence of 0.7 on the 0-1 scale used by
            // CorrelationResult.ConfidenceScore.
            MinConfidence = 0.7;
        }
    }

    /// <summary>
    /// Memory region information for RAM scanning.
    /// </summary>
    public class MemoryRegionInfo
    {
        /// <summary>Base address of the region</summary>
        public IntPtr BaseAddress { get; set; }
        
        /// <summary>Size of the region in bytes</summary>
        public long RegionSize { get; set; }
        
        /// <summary>Memory state (MEM_COMMIT, MEM_RESERVE, MEM_FREE)</summary>
        public uint State { get; set; }
        
        /// <summary>Memory protection (PAGE_EXECUTE, etc.)</summary>
        public uint Protect { get; set; }
        
        /// <summary>Memory type (MEM_IMAGE, MEM_MAPPED, MEM_PRIVATE)</summary>
        public uint Type { get; set; }
        
        /// <summary>Whether this region is executable</summary>
        public bool IsExecutable { get; set; }
        
        /// <summary>Whether this region is writable</summary>
        public bool IsWritable { get; set; }
        
        /// <summary>Whether this region is suspicious</summary>
        public bool IsSuspicious { get; set; }
        
        /// <summary>Associated module name if any</summary>
        public string ModuleName { get; set; }

        /// <summary>
        /// BaseAddress defaults to IntPtr.Zero and the flags to false; only ModuleName gets an
        /// empty value.
        /// </summary>
        public MemoryRegionInfo()
        {
            ModuleName = string.Empty;
        }
    }

    /// <summary>
    /// Information about a hooked function.
    /// </summary>
    public class HookedFunction
    {
        /// <summary>Module containing the function</summary>
        public string ModuleName { get; set; }
        
        /// <summary>Name of the hooked function</summary>
        public string FunctionName { get; set; }
        
        /// <summary>Original address of the function</summary>
        public IntPtr OriginalAddress { get; set; }
        
        /// <summary>Address where the hook redirects to</summary>
        public IntPtr HookTarget { get; set; }
        
        /// <summary>Type of hook detected</summary>
        public string HookType { get; set; }
        
        /// <summary>Original bytes that were patched</summary>
        public byte[] OriginalBytes { get; set; }
        
        /// <summary>Current bytes at the hook location</summary>
        public byte[] CurrentBytes { get; set; }

        /// <summary>
        /// The byte arrays and addresses are left null or zero until a hook is actually read.
        /// </summary>
        public HookedFunction()
        {
            ModuleName = string.Empty;
            FunctionName = string.Empty;
            HookType = string.Empty;
        }
    }
}
