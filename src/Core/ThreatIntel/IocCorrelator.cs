/*
 * Builds an undirected, weighted graph of IOC entries and answers queries over it. BuildGraph
 * clears the graph, adds one node per type-and-value id, then runs six correlation passes; each
 * pass links pairs through AddEdge, which keeps one edge per unordered pair at its highest weight
 * and writes it into both nodes' neighbor lists. The query methods (breadth-first and depth-first
 * searches, Tarjan components, clusters, centrality, pivots, adjacency matrix and DOT export) read
 * those neighbor lists or the edge list. Every public member holds one shared lock, so each call
 * sees a whole graph, and FindRelated may add the queried IOC to it. A small statistics extension
 * supplies the population standard deviation used to pick pivot points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quarivio.Core.ThreatIntel
{
    /// <summary>
    /// Owns the graph state for one correlator. Every public method locks _lock, and the private
    /// helpers are called only while that lock is held.
    /// </summary>
    public class IocCorrelator
    {
        /// <summary>
        /// Graph vertex: one IOC plus the ids of its adjacent nodes. Only AddEdge fills Neighbors,
        /// and it fills both ends, so adjacency is symmetric.
        /// </summary>
        private class IocNode
        {
            public string Id { get; set; }
            public IocEntry Ioc { get; set; }
            public List<string> Neighbors { get; set; }
        }

        /// <summary>
        /// One stored undirected edge. Which endpoint is Source depends only on the argument order
        /// of the first AddEdge call for the pair. Reason is the label of the pass that gave the
        /// current highest weight.
        /// </summary>
        private class IocEdge
        {
            public string SourceId { get; set; }
            public string TargetId { get; set; }
            public double Weight { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Nodes keyed by CreateNodeId's "Type:Value" string, compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, IocNode> _nodes;
        /// <summary>
        /// Flat edge list read by the matrix and DOT export. AddEdge scans it linearly for an
        /// existing pair, so each insertion costs time proportional to the edge count.
        /// </summary>
        private readonly List<IocEdge> _edges;
        private readonly IocDatabase _iocDatabase;
        private readonly ThreatActorProfiles _actorProfiles;

        // Thread safety
        private readonly object _lock = new object();

        // Public read-only properties for external inspection (thread-safe snapshot)
        public int NodeCount
        {
            get { lock (_lock) { return _nodes.Count; } }
        }

        public int EdgeCount
        {
            get { lock (_lock) { return _edges.Count; } }
        }

        public IocCorrelator(IocDatabase iocDatabase, ThreatActorProfiles actorProfiles)
        {
            // With this comparer, "Domain:Alpha.net" and "Domain:alpha.net" name the same node.
            _nodes = new Dictionary<string, IocNode>(StringComparer.OrdinalIgnoreCase);
            _edges = new List<IocEdge>();
            _iocDatabase = iocDatabase;
            _actorProfiles = actorProfiles;
        }

        /// <summary>
        /// Build correlation graph from a list of IOCs using shared attributes.
        /// </summary>
        public void BuildGraph(List<IocEntry> iocs)
        {
            // Holding the lock across the clear and all passes keeps readers from seeing a
            // half-built graph. Pass order matters because AddEdge keeps the highest weight per
            // pair. A pair linked by actor (0.8) and then by campaign (0.9) ends as one 0.9
            // shared_campaign edge. When weights are equal, the earlier pass's reason stays.
            lock (_lock)
            {
                // The rebuild starts empty, so nodes that FindRelated added earlier are dropped as
                // well.
                _nodes.Clear();
                _edges.Clear();

                // Create nodes
                foreach (var ioc in iocs)
                {
                    // When two entries give the same id, the first becomes the node's IOC. The
                    // passes still see both entries, and pairs between them are dropped by AddEdge
                    // as self-loops.
                    string id = CreateNodeId(ioc);
                    if (!_nodes.ContainsKey(id))
                    {
                        _nodes[id] = new IocNode
                        {
                            Id = id,
                            Ioc = ioc,
                            Neighbors = new List<string>()
                        };
                    }
                }

                // Correlate by shared actor
                CorrelateByActor(iocs);

                // Correlate by shared campaign
                CorrelateByCampaign(iocs);

                // Correlate by shared infrastructure
                CorrelateByInfrastructure(iocs);

                // Correlate by temporal proximity
                CorrelateByTemporalProximity(iocs, TimeSpan.FromHours(24));

                // Correlate by shared tags
                CorrelateByTags(iocs);

                // Correlate by domain similarity
                CorrelateByDomainSimilarity(iocs);
            }
        }

        /// <summary>
        /// Find IOCs related to a given IOC.
        /// </summary>
        public IocCorrelation FindRelated(IocEntry ioc)
        {
            // An unknown IOC is added and scored against every existing node, so this query can
            // change NodeCount and EdgeCount.
            lock (_lock)
            {
                string id = CreateNodeId(ioc);
                var result = new IocCorrelation();

                // AddIocToGraph links the new node only to nodes whose CalculatePairScore exceeds
                // 0.3, under the reason "dynamic".
                if (!_nodes.ContainsKey(id))
                {
                    // Add to graph dynamically
                    AddIocToGraph(ioc);
                }

                // BFS to find related IOCs
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<string>();
                queue.Enqueue(id);
                visited.Add(id);

                // This is a level-by-level search. levelSize counts the nodes left in the current
                // level, and nextLevelSize counts those queued for the next. The start is level 0,
                // and the depth rises after each level drains. The loop therefore stops once the
                // depth reaches 3, which happens right after the level two hops out has been
                // dequeued. RelatedIocs ends up holding nodes one or two hops from the start.
                int maxDepth = 3;
                int currentDepth = 0;
                int levelSize = 1;
                int nextLevelSize = 0;

                while (queue.Count > 0 && currentDepth < maxDepth)
                {
                    string currentId = queue.Dequeue();
                    // Every dequeued id decrements the count, even one missing from _nodes, so the
                    // level boundaries stay aligned with the queue.
                    levelSize--;

                    if (_nodes.TryGetValue(currentId, out var node))
                    {
                        if (currentId != id) // Don't include self
                        {
                            result.RelatedIocs.Add(node.Ioc);
                        }

                        foreach (var neighbor in node.Neighbors)
                        {
                            // Marking a node when it is queued keeps it in the queue at most once,
                            // at its shortest hop distance.
                            if (!visited.Contains(neighbor))
                            {
                                visited.Add(neighbor);
                                queue.Enqueue(neighbor);
                                nextLevelSize++;
                            }
                        }
                    }

                    if (levelSize == 0)
                    {
                        currentDepth++;
                        levelSize = nextLevelSize;
                        nextLevelSize = 0;
                    }
                }

                // Determine common attributes
                result.ThreatActor = DetermineCommonActor(result.RelatedIocs);
                // Actor and campaign are summarised over the related IOCs only. The queried IOC's
                // own values are not counted.
                result.Campaign = DetermineCommonCampaign(result.RelatedIocs);
                // SharedAttributes must be filled before the score is computed, because
                // CalculateCorrelationScore counts its entries.
                result.SharedAttributes = FindSharedAttributes(ioc, result.RelatedIocs);

                // Calculate correlation score
                result.CorrelationScore = CalculateCorrelationScore(ioc, result);

                return result;
            }
        }

        /// <summary>
        /// Find multi-hop relationships from an IOC.
        /// </summary>
        public List<IocCorrelation> FindRelatedMultiHop(IocEntry ioc, int maxHops)
        {
            // Unlike FindRelated, an IOC that is not in the graph yields an empty list and leaves
            // the graph unchanged.
            lock (_lock)
            {
                var results = new List<IocCorrelation>();
                string id = CreateNodeId(ioc);

                if (!_nodes.ContainsKey(id))
                {
                    return results;
                }

                // DFS with hop tracking
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                visited.Add(id);
                // A list is created for each hop from 1 to maxHops because DfsTraverse indexes
                // hopResults directly. A maxHops of 0 or less creates no lists, and the result is
                // empty.
                var hopResults = new Dictionary<int, List<IocEntry>>();
                for (int i = 1; i <= maxHops; i++)
                {
                    hopResults[i] = new List<IocEntry>();
                }

                // The visited set is shared across the whole walk. Each node is recorded once,
                // under the hop at which the depth-first walk first reaches it.
                DfsTraverse(id, visited, 0, maxHops, hopResults);

                for (int i = 1; i <= maxHops; i++)
                {
                    if (hopResults[i].Count > 0)
                    {
                        // The score is 1/i: hop 1 gives 1.0, hop 2 gives 0.5 and hop 3 gives about
                        // 0.33. Hops with no IOCs get no entry, so a list position need not equal
                        // the hop number.
                        var correlation = new IocCorrelation
                        {
                            RelatedIocs = hopResults[i],
                            ThreatActor = DetermineCommonActor(hopResults[i]),
                            Campaign = DetermineCommonCampaign(hopResults[i]),
                            SharedAttributes = FindSharedAttributes(ioc, hopResults[i]),
                            CorrelationScore = 1.0 / i // Closer = higher score
                        };
                        results.Add(correlation);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Find strongly connected components using Tarjan's algorithm.
        /// </summary>
        public List<List<IocEntry>> FindStronglyConnectedComponents()
        {
            lock (_lock)
            {
                // index stamps the discovery order. lowLinks holds the smallest index reachable
                // from a node while that node is still on the stack.
                int index = 0;
                var stack = new Stack<string>();
                var onStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var lowLinks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Single-node components are collected as well and filtered out at the end, so
                // isolated IOCs never appear in the result.
                var components = new List<List<IocEntry>>();

                // AddEdge writes every edge into both neighbor lists. As a result, each connected
                // group of nodes comes out as one component.
                foreach (var nodeId in _nodes.Keys)
                {
                    if (!indices.ContainsKey(nodeId))
                    {
                        TarjanStrongConnect(nodeId, ref index, stack, onStack, indices, lowLinks, components);
                    }
                }

                // Return components with more than one IOC
                return components.Where(c => c.Count > 1).ToList();
            }
        }

        /// <summary>
        /// Find clusters of connected IOCs using BFS.
        /// </summary>
        public List<List<IocEntry>> FindConnectedClusters()
        {
            lock (_lock)
            {
                // Unlike the Tarjan method, this keeps single-node clusters.
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var clusters = new List<List<IocEntry>>();

                foreach (var nodeId in _nodes.Keys)
                {
                    if (!visited.Contains(nodeId))
                    {
                        var cluster = new List<IocEntry>();
                        var queue = new Queue<string>();
                        queue.Enqueue(nodeId);
                        visited.Add(nodeId);

                        while (queue.Count > 0)
                        {
                            string current = queue.Dequeue();

                            // A neighbor id with no node is marked visited but adds nothing. A
                            // cluster that stays empty is not returned.
                            if (_nodes.TryGetValue(current, out var node))
                            {
                                cluster.Add(node.Ioc);

                                foreach (var neighbor in node.Neighbors)
                                {
                                    if (!visited.Contains(neighbor))
                                    {
                                        visited.Add(neighbor);
                                        queue.Enqueue(neighbor);
                                    }
                                }
                            }
                        }

                        if (cluster.Count > 0)
                        {
                            clusters.Add(cluster);
                        }
                    }
                }

                // OrderByDescending is stable, so clusters of equal size keep their discovery
                // order.
                return clusters.OrderByDescending(c => c.Count).ToList();
            }
        }

        /// <summary>
        /// Calculate degree centrality for all IOCs in the graph.
        /// </summary>
        public Dictionary<string, double> CalculateCentrality()
        {
            lock (_lock)
            {
                var centrality = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in _nodes)
                {
                    var node = kvp.Value;
                    int degree = node.Neighbors.Count;
                    // Centrality is degree divided by (nodes minus one). In a 5-node graph, a node
                    // with 2 neighbors scores 2/4 = 0.5. A single-node graph gives 0 and avoids
                    // dividing by zero.
                    int totalNodes = _nodes.Count - 1;
                    centrality[kvp.Key] = totalNodes > 0 ? (double)degree / totalNodes : 0;
                }

                return centrality;
            }
        }

        /// <summary>
        /// Find pivot points (highly connected nodes) in the graph.
        /// </summary>
        public List<IocEntry> FindPivotPoints()
        {
            lock (_lock)
            {
                // The nested call takes _lock again on the same thread, which a C# lock allows.
                var centrality = CalculateCentrality();
                
                // Calculate threshold inline
                double threshold = 0;
                if (centrality.Count > 0)
                {
                    // The threshold is the mean plus the population standard deviation. In a
                    // 5-node star, the center scores 1.0 and the four leaves 0.25 each. The mean
                    // is 0.4 and the deviation is 0.3, so the threshold is 0.7 and only the center
                    // is returned. If all values are equal, the deviation is 0 and nothing is
                    // strictly above the mean, so the list is empty.
                    threshold = centrality.Values.Average() + centrality.Values.StandardDeviation();
                }
                
                return centrality
                    .Where(c => c.Value > threshold)
                    .OrderByDescending(c => c.Value)
                    .Select(c => _nodes[c.Key].Ioc)
                    .ToList();
            }
        }

        /// <summary>
        /// Get the adjacency matrix representation of the graph. Includes node IDs in order.
        /// </summary>
        public double[,] GetAdjacencyMatrix(out List<string> nodeIds)
        {
            lock (_lock)
            {
                // nodeIds is the key for rows and columns: matrix[i, j] holds the edge weight
                // between nodeIds[i] and nodeIds[j].
                nodeIds = _nodes.Keys.ToList();
                int n = nodeIds.Count;
                var matrix = new double[n, n];
                var idIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < n; i++)
                {
                    idIndex[nodeIds[i]] = i;
                }

                // Each stored edge fills both mirrored cells. Pairs with no edge stay 0.
                foreach (var edge in _edges)
                {
                    if (idIndex.TryGetValue(edge.SourceId, out int i) &&
                        idIndex.TryGetValue(edge.TargetId, out int j))
                    {
                        matrix[i, j] = edge.Weight;
                        matrix[j, i] = edge.Weight; // Undirected
                    }
                }

                return matrix;
            }
        }

        /// <summary>
        /// Export the correlation graph to DOT format for visualization with Graphviz.
        /// </summary>
        public string ExportGraphDot()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                sb.AppendLine("graph IocCorrelation {");
                
                // Add nodes with type info
                foreach (var node in _nodes.Values)
                {
                    // The C# text "\\n" produces a backslash followed by n, which DOT reads as a
                    // line break inside the label. Values longer than 30 characters are shortened.
                    string label = $"{node.Ioc.Type}\\n{TruncateLabel(node.Ioc.Value, 30)}";
                    sb.AppendLine($"  \"{node.Id}\" [label=\"{label}\"];");
                }

                // Add edges
                var addedEdges = new HashSet<string>();
                foreach (var edge in _edges)
                {
                    // Ordering the endpoints gives A|B and B|A the same key, so each undirected
                    // pair is written once.
                    string edgeKey = edge.SourceId.CompareTo(edge.TargetId) < 0 ? 
                        edge.SourceId + "|" + edge.TargetId : 
                        edge.TargetId + "|" + edge.SourceId;
                    
                    if (!addedEdges.Contains(edgeKey))
                    {
                        addedEdges.Add(edgeKey);
                        sb.AppendLine($"  \"{edge.SourceId}\" -- \"{edge.TargetId}\" [label=\"{edge.Reason}\" weight={edge.Weight:F2}];");
                    }
                }

                sb.AppendLine("}");
                return sb.ToString();
            }
        }

        #region Private Methods

        /// <summary>
        /// This runs with the lock held by FindRelated. It does not rerun the BuildGraph passes.
        /// Instead it scores the IOC against every other node with CalculatePairScore and links
        /// each node whose score is above 0.3.
        /// </summary>
        private void AddIocToGraph(IocEntry ioc)
        {
            string id = CreateNodeId(ioc);
            
            if (!_nodes.ContainsKey(id))
            {
                _nodes[id] = new IocNode
                {
                    Id = id,
                    Ioc = ioc,
                    Neighbors = new List<string>()
                };
            }

            // Correlate with existing nodes
            foreach (var existingNode in _nodes)
            {
                if (existingNode.Key == id) continue;

                double score = CalculatePairScore(ioc, existingNode.Value.Ioc);
                if (score > 0.3)
                {
                    AddEdge(id, existingNode.Key, score, "dynamic");
                }
            }
        }

        /// <summary>
        /// The score adds 0.4 for the same actor, 0.3 for the same campaign, and 0.1 per shared tag
        /// up to 0.3. It adds 0.2 if the entries were added within 24 hours, or 0.1 within a week,
        /// and caps the total at 1.0. For example, the same actor, two shared tags and 30 hours
        /// apart give 0.4 + 0.2 + 0.1 = 0.7. A null value on b never equals a's non-empty value.
        /// </summary>
        private double CalculatePairScore(IocEntry a, IocEntry b)
        {
            double score = 0;

            // Same or related actor
            if (!string.IsNullOrEmpty(a.ThreatActor) && 
                a.ThreatActor.Equals(b.ThreatActor, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.4;
            }

            // Same campaign
            if (!string.IsNullOrEmpty(a.Campaign) && 
                a.Campaign.Equals(b.Campaign, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.3;
            }

            // Shared tags
            var sharedTags = a.Tags.Intersect(b.Tags, StringComparer.OrdinalIgnoreCase).Count();
            if (sharedTags > 0)
            {
                score += 0.1 * Math.Min(sharedTags, 3);
            }

            // Temporal proximity
            double hoursDiff = Math.Abs((a.AddedAt - b.AddedAt).TotalHours);
            // The bounds are strict: exactly 24 hours apart falls into the week band and adds 0.1.
            if (hoursDiff < 24) score += 0.2;
            else if (hoursDiff < 168) score += 0.1; // Within a week

            return Math.Min(score, 1.0);
        }

        /// <summary>
        /// Every pair inside an actor group is linked. A group of k IOCs produces k(k-1)/2 edges of
        /// weight 0.8.
        /// </summary>
        private void CorrelateByActor(List<IocEntry> iocs)
        {
            var actorGroups = iocs
                .Where(i => !string.IsNullOrEmpty(i.ThreatActor))
                .GroupBy(i => i.ThreatActor, StringComparer.OrdinalIgnoreCase);

            foreach (var group in actorGroups)
            {
                var groupList = group.ToList();
                for (int i = 0; i < groupList.Count; i++)
                {
                    for (int j = i + 1; j < groupList.Count; j++)
                    {
                        string idA = CreateNodeId(groupList[i]);
                        string idB = CreateNodeId(groupList[j]);
                        AddEdge(idA, idB, 0.8, "shared_actor");
                    }
                }
            }
        }

        /// <summary>
        /// Campaign links use 0.9, the highest fixed weight of any pass, so they replace earlier
        /// actor links for the same pair.
        /// </summary>
        private void CorrelateByCampaign(List<IocEntry> iocs)
        {
            var campaignGroups = iocs
                .Where(i => !string.IsNullOrEmpty(i.Campaign))
                .GroupBy(i => i.Campaign, StringComparer.OrdinalIgnoreCase);

            foreach (var group in campaignGroups)
            {
                var groupList = group.ToList();
                for (int i = 0; i < groupList.Count; i++)
                {
                    for (int j = i + 1; j < groupList.Count; j++)
                    {
                        string idA = CreateNodeId(groupList[i]);
                        string idB = CreateNodeId(groupList[j]);
                        AddEdge(idA, idB, 0.9, "shared_campaign");
                    }
                }
            }
        }

        /// <summary>
        /// There are two sub-passes. IP and domain entries with the same actor are linked at 0.7.
        /// IP pairs whose addresses AreIpsInSameSubnet accepts are linked at 0.5.
        /// </summary>
        private void CorrelateByInfrastructure(List<IocEntry> iocs)
        {
            var ipOfIocs = iocs.Where(i => i.Type == IocType.IPv4 || i.Type == IocType.IPv6).ToList();
            var domainIocs = iocs.Where(i => i.Type == IocType.Domain).ToList();

            // Correlate IPs with domains by shared actor
            for (int i = 0; i < ipOfIocs.Count; i++)
            {
                for (int j = 0; j < domainIocs.Count; j++)
                {
                    if (!string.IsNullOrEmpty(ipOfIocs[i].ThreatActor) &&
                        !string.IsNullOrEmpty(domainIocs[j].ThreatActor) &&
                        ipOfIocs[i].ThreatActor.Equals(domainIocs[j].ThreatActor, StringComparison.OrdinalIgnoreCase))
                    {
                        string idA = CreateNodeId(ipOfIocs[i]);
                        string idB = CreateNodeId(domainIocs[j]);
                        AddEdge(idA, idB, 0.7, "shared_infrastructure");
                    }
                }
            }

            // Correlate IPs in same subnet
            for (int i = 0; i < ipOfIocs.Count; i++)
            {
                for (int j = i + 1; j < ipOfIocs.Count; j++)
                {
                    if (AreIpsInSameSubnet(ipOfIocs[i].Value, ipOfIocs[j].Value))
                    {
                        string idA = CreateNodeId(ipOfIocs[i]);
                        string idB = CreateNodeId(ipOfIocs[j]);
                        AddEdge(idA, idB, 0.5, "same_subnet");
                    }
                }
            }
        }

        private void CorrelateByTemporalProximity(List<IocEntry> iocs, TimeSpan window)
        {
            // Sort by time
            var sorted = iocs.OrderBy(i => i.AddedAt).ToList();

            // The list is sorted ascending, so diff is non-negative and grows with j. The break
            // ends the inner loop at the first entry outside the window.
            for (int i = 0; i < sorted.Count; i++)
            {
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    var diff = sorted[j].AddedAt - sorted[i].AddedAt;
                    if (diff > window) break;

                    if (sorted[i].Source == sorted[j].Source)
                    {
                        string idA = CreateNodeId(sorted[i]);
                        string idB = CreateNodeId(sorted[j]);
                        // The weight falls linearly from 0.3 at zero hours apart. Entries 6 hours
                        // apart in a 24-hour window get 0.3 × (1 − 0.25) = 0.225. A pair exactly
                        // one window apart passes the check with weight 0.
                        double proximityScore = 0.3 * (1.0 - (diff.TotalHours / window.TotalHours));
                        AddEdge(idA, idB, proximityScore, "temporal_proximity");
                    }
                }
            }
        }

        private void CorrelateByTags(List<IocEntry> iocs)
        {
            for (int i = 0; i < iocs.Count; i++)
            {
                // Entries with no tags are skipped before the set operations.
                if (iocs[i].Tags.Count == 0) continue;

                for (int j = i + 1; j < iocs.Count; j++)
                {
                    if (iocs[j].Tags.Count == 0) continue;

                    var shared = iocs[i].Tags.Intersect(iocs[j].Tags, StringComparer.OrdinalIgnoreCase).Count();
                    var union = iocs[i].Tags.Union(iocs[j].Tags, StringComparer.OrdinalIgnoreCase).Count();

                    if (shared > 0 && union > 0)
                    {
                        // Similarity is shared tags divided by all distinct tags. {a,b,c} and
                        // {b,c,d} give 2/4 = 0.5, which passes and yields weight 0.3. {a,b,c,d}
                        // and {d,e,f} give 1/6, about 0.17, which is skipped.
                        double similarity = (double)shared / union;
                        if (similarity >= 0.3)
                        {
                            string idA = CreateNodeId(iocs[i]);
                            string idB = CreateNodeId(iocs[j]);
                            AddEdge(idA, idB, similarity * 0.6, "shared_tags");
                        }
                    }
                }
            }
        }

        private void CorrelateByDomainSimilarity(List<IocEntry> iocs)
        {
            var domains = iocs.Where(i => i.Type == IocType.Domain).ToList();

            for (int i = 0; i < domains.Count; i++)
            {
                for (int j = i + 1; j < domains.Count; j++)
                {
                    // Only pairs scoring at least 0.7 are linked, at half their similarity.
                    // "alpha.net" and "alpah.net" score exactly 0.7 and get weight 0.35.
                    double similarity = CalculateDomainSimilarity(domains[i].Value, domains[j].Value);
                    if (similarity >= 0.7)
                    {
                        string idA = CreateNodeId(domains[i]);
                        string idB = CreateNodeId(domains[j]);
                        AddEdge(idA, idB, similarity * 0.5, "domain_similarity");
                    }
                }
            }
        }

        /// <summary>
        /// Calculate string similarity between two domains using Levenshtein distance.
        /// </summary>
        private double CalculateDomainSimilarity(string domainA, string domainB)
        {
            // Lowercasing both names makes the whole comparison case-insensitive.
            string a = domainA.ToLowerInvariant();
            string b = domainB.ToLowerInvariant();

            // Extract TLDs for comparison
            string tldA = a.Contains(".") ? a.Substring(a.LastIndexOf('.')) : string.Empty;
            string tldB = b.Contains(".") ? b.Substring(b.LastIndexOf('.')) : string.Empty;

            // Get base domain (without TLD)
            string baseA = a.Contains(".") ? a.Substring(0, a.LastIndexOf('.')) : a;
            string baseB = b.Contains(".") ? b.Substring(0, b.LastIndexOf('.')) : b;

            // Calculate similarity using Levenshtein distance
            int maxLen = Math.Max(baseA.Length, baseB.Length);
            // Both bases empty, as with ".com" and ".net", returns 0 instead of dividing by zero.
            if (maxLen == 0) return 0;
            
            int distance = LevenshteinDistance(baseA, baseB);
            // For "alpha" and "alpah", the distance is 2 and the longer length is 5, giving 1 −
            // 2/5 = 0.6. The matching ".net" then adds 0.1 for a total of 0.7.
            double similarity = 1.0 - ((double)distance / maxLen);

            // Bonus for matching TLDs
            if (tldA == tldB)
            {
                similarity += 0.1;
            }

            return Math.Min(similarity, 1.0);
        }

        /// <summary>
        /// Calculate Levenshtein distance between two strings.
        /// </summary>
        private int LevenshteinDistance(string s, string t)
        {
            // The standard dynamic-programming table uses time and memory proportional to m × n.
            // Row 0 and column 0 hold the cost of building a prefix from nothing.
            int m = s.Length;
            int n = t.Length;
            var d = new int[m + 1, n + 1];

            for (int i = 0; i <= m; i++) d[i, 0] = i;
            for (int j = 0; j <= n; j++) d[0, j] = j;

            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    // Each cell takes the cheapest of a deletion, an insertion, or a substitution
                    // that costs 1 only when the characters differ.
                    int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }

            return d[m, n];
        }

        private bool AreIpsInSameSubnet(string ipA, string ipB)
        {
            try
            {
                var bytesA = ipA.Split('.');
                var bytesB = ipB.Split('.');

                if (bytesA.Length != 4 || bytesB.Length != 4) return false;

                // Same /24 subnet
                return bytesA[0] == bytesB[0] && bytesA[1] == bytesB[1] && bytesA[2] == bytesB[2];
            }
            catch
            {
                // A null address throws inside the try and is reported as not matching.
                return false;
            }
        }

        private void AddEdge(string sourceId, string targetId, double weight, string reason)
        {
            // Self-loops are never stored. Node ids are compared ignoring case here, matching
            // the node dictionary.
            if (string.Equals(sourceId, targetId, StringComparison.OrdinalIgnoreCase)) return;

            // Avoid duplicate edges
            var existing = _edges.FirstOrDefault(e => 
                (string.Equals(e.SourceId, sourceId, StringComparison.OrdinalIgnoreCase) && string.Equals(e.TargetId, targetId, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(e.SourceId, targetId, StringComparison.OrdinalIgnoreCase) && string.Equals(e.TargetId, sourceId, StringComparison.OrdinalIgnoreCase)));
            // A match in either direction counts as the same pair. The higher weight and its
            // reason win, while the stored endpoint order stays as first added.
            if (existing != null)
            {
                // Update weight if higher
                if (weight > existing.Weight)
                {
                    existing.Weight = weight;
                    existing.Reason = reason;
                }
                return;
            }

            _edges.Add(new IocEdge
            {
                SourceId = sourceId,
                TargetId = targetId,
                Weight = weight,
                Reason = reason
            });

            // Update adjacency lists
            if (_nodes.ContainsKey(sourceId) && !_nodes[sourceId].Neighbors.Contains(targetId))
            {
                // Neighbor lists change only for endpoints that exist as nodes. This mirroring is
                // what lets every traversal treat the graph as undirected.
                _nodes[sourceId].Neighbors.Add(targetId);
            }
            if (_nodes.ContainsKey(targetId) && !_nodes[targetId].Neighbors.Contains(sourceId))
            {
                _nodes[targetId].Neighbors.Add(sourceId);
            }
        }

        private void DfsTraverse(string nodeId, HashSet<string> visited, 
            int currentHop, int maxHops, Dictionary<int, List<IocEntry>> hopResults)
        {
            // The bound relies on hopResults having keys 1..maxHops. A node reached at hop maxHops
            // is recorded, and its neighbors are not visited from it.
            if (currentHop > maxHops) return;
            // Ids without a node end the branch quietly.
            if (!_nodes.TryGetValue(nodeId, out var node)) return;

            // Hop 0 is the start node itself, which is never recorded.
            if (currentHop > 0)
            {
                hopResults[currentHop].Add(node.Ioc);
            }

            foreach (var neighbor in node.Neighbors)
            {
                // Neighbors are marked before the recursive call, so a node reached along two
                // paths is entered only once.
                if (currentHop < maxHops && !visited.Contains(neighbor))
                {
                    visited.Add(neighbor);
                    DfsTraverse(neighbor, visited, currentHop + 1, maxHops, hopResults);
                }
            }
        }

        private void TarjanStrongConnect(
            string nodeId,
            ref int index,
            Stack<string> stack,
            HashSet<string> onStack,
            Dictionary<string, int> indices,
            Dictionary<string, int> lowLinks,
            List<List<IocEntry>> components)
        {
            // The node's index and low-link both start at the next discovery number.
            indices[nodeId] = index;
            lowLinks[nodeId] = index;
            index++;
            stack.Push(nodeId);
            onStack.Add(nodeId);

            if (_nodes.TryGetValue(nodeId, out var node))
            {
                foreach (var neighbor in node.Neighbors)
                {
                    if (!indices.ContainsKey(neighbor))
                    {
                        TarjanStrongConnect(neighbor, ref index, stack, onStack, indices, lowLinks, components);
                        // After the child returns, the parent takes over the lowest index the
                        // child could reach.
                        lowLinks[nodeId] = Math.Min(lowLinks[nodeId], lowLinks[neighbor]);
                    }
                    else if (onStack.Contains(neighbor))
                    {
                        // A neighbor still on the stack belongs to the current component, so its
                        // discovery index can lower this node's low-link.
                        lowLinks[nodeId] = Math.Min(lowLinks[nodeId], indices[neighbor]);
                    }
                }
            }

            // A node whose low-link equals its own index is a component root. The stack is popped
            // down to it, and those nodes form one component.
            if (lowLinks[nodeId] == indices[nodeId])
            {
                var component = new List<IocEntry>();
                string w;
                do
                {
                    w = stack.Pop();
                    onStack.Remove(w);
                    if (_nodes.TryGetValue(w, out var wNode))
                    {
                        component.Add(wNode.Ioc);
                    }
                } while (w != nodeId);

                components.Add(component);
            }
        }

        /// <summary>
        /// Returns the most frequent non-empty actor, with the key cased as it first appeared. Ties
        /// go to whichever comes first in the dictionary's enumeration. An empty input returns an
        /// empty string.
        /// </summary>
        private string DetermineCommonActor(List<IocEntry> iocs)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ioc in iocs)
            {
                if (!string.IsNullOrEmpty(ioc.ThreatActor))
                {
                    if (!counts.ContainsKey(ioc.ThreatActor))
                        counts[ioc.ThreatActor] = 0;
                    counts[ioc.ThreatActor]++;
                }
            }

            if (counts.Count == 0) return string.Empty;
            return counts.OrderByDescending(a => a.Value).First().Key;
        }

        /// <summary>
        /// Uses the same counting and tie rule as DetermineCommonActor, applied to campaigns.
        /// </summary>
        private string DetermineCommonCampaign(List<IocEntry> iocs)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ioc in iocs)
            {
                if (!string.IsNullOrEmpty(ioc.Campaign))
                {
                    if (!counts.ContainsKey(ioc.Campaign))
                        counts[ioc.Campaign] = 0;
                    counts[ioc.Campaign]++;
                }
            }

            if (counts.Count == 0) return string.Empty;
            return counts.OrderByDescending(a => a.Value).First().Key;
        }

        /// <summary>
        /// Builds readable lines for attributes the source has in common with at least one related
        /// IOC. A source with an empty or null actor or campaign produces no line for it, because
        /// Equals on null is false.
        /// </summary>
        private List<string> FindSharedAttributes(IocEntry source, List<IocEntry> related)
        {
            var shared = new List<string>();
            
            if (related.Any(r => !string.IsNullOrEmpty(r.ThreatActor) && 
                r.ThreatActor.Equals(source.ThreatActor, StringComparison.OrdinalIgnoreCase)))
            {
                shared.Add($"Shared threat actor: {source.ThreatActor}");
            }
            if (related.Any(r => !string.IsNullOrEmpty(r.Campaign) && 
                r.Campaign.Equals(source.Campaign, StringComparison.OrdinalIgnoreCase)))
            {
                shared.Add($"Shared campaign: {source.Campaign}");
            }
            if (source.Tags.Count > 0)
            {
                // Tags are listed in the source's own order, one line each, and a tag repeated in
                // source.Tags is listed again.
                var commonTags = source.Tags.Where(t => related.Any(r => 
                    r.Tags.Contains(t, StringComparer.OrdinalIgnoreCase))).ToList();
                foreach (var tag in commonTags)
                {
                    shared.Add($"Shared tag: {tag}");
                }
            }
            if (related.Any(r => Math.Abs((r.AddedAt - source.AddedAt).TotalHours) < 24))
            {
                shared.Add("Temporal proximity (within 24h)");
            }
            // Source values are compared with ==, the same test the temporal pass uses.
            if (related.Where(r => r.Source == source.Source).Count() > 0)
            {
                shared.Add($"Shared source: {source.Source}");
            }

            return shared;
        }

        /// <summary>
        /// For example, 5 related IOCs add min(0.5, 0.3) = 0.3 and 2 shared attributes add 0.3. A
        /// known actor adds 0.2, and no campaign adds nothing, for a total of 0.8. The four parts
        /// can sum to at most 1.0 before the cap.
        /// </summary>
        private double CalculateCorrelationScore(IocEntry source, IocCorrelation correlation)
        {
            if (correlation.RelatedIocs.Count == 0) return 0;

            double score = 0;
            
            // More related IOCs = higher confidence
            score += Math.Min(correlation.RelatedIocs.Count * 0.1, 0.3);

            // Shared attributes increase confidence
            score += Math.Min(correlation.SharedAttributes.Count * 0.15, 0.4);

            // Known threat actor attribution
            if (!string.IsNullOrEmpty(correlation.ThreatActor))
            {
                score += 0.2;
            }

            // Known campaign association
            if (!string.IsNullOrEmpty(correlation.Campaign))
            {
                score += 0.1;
            }

            return Math.Min(score, 1.0);
        }

        private string CreateNodeId(IocEntry ioc)
        {
            // The id joins the type's text and the value, such as "Domain:alpha.net". BuildGraph,
            // FindRelated and every pass must produce ids the same way for lookups to match.
            return $"{ioc.Type}:{ioc.Value}";
        }

        private string TruncateLabel(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // A truncated label keeps maxLen characters plus "...", so it is at most maxLen + 3
            // long.
            return value.Length <= maxLen ? value : value.Substring(0, maxLen) + "...";
        }

        #endregion
    }

    /// <summary>
    /// Supplies the StandardDeviation extension that FindPivotPoints calls on the centrality
    /// values.
    /// </summary>
    internal static class IocCorrelatorStatistics
    {
        /// <summary>
        /// Population standard deviation (the mean over every value, divided by n), so a set of
        /// equal values gives 0 and an empty set gives 0.
        /// </summary>
        internal static double StandardDeviation(this IEnumerable<double> values)
        {
            // The values are read in a single pass, so any enumerable works, including one that
            // can be iterated only once.
            if (values == null) throw new ArgumentNullException(nameof(values));
            int count = 0;
            double mean = 0.0;
            double sumSquares = 0.0;
            // Welford's running update keeps the sum of squared deviations accurate for large sets.
            foreach (double value in values)
            {
                count++;
                double delta = value - mean;
                mean += delta / count;
                sumSquares += delta * (value - mean);
            }
            // For the values 2 and 4, the mean ends at 3 and sumSquares at 2. That gives sqrt(2/2)
            // = 1.
            return count == 0 ? 0.0 : Math.Sqrt(sumSquares / count);
        }
    }
}
