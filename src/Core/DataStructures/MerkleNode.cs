namespace Quarivio.Core.DataStructures
{
    /// <summary>
    /// Represents a single node in a Merkle tree.
    /// Each node contains a cryptographic hash and optional references to left and right children,
    /// used for data integrity verification in binary hash trees.
    /// </summary>
    public class MerkleNode
    {
        /// <summary>
        /// Gets or sets the hash bytes of this node.
        /// For leaf nodes, this is the hash of the data element.
        /// For internal nodes, this is the combined hash of both children.
        /// </summary>
        public byte[] Hash { get; set; }

        /// <summary>
        /// Gets or sets the left child node, or null if there is none.
        /// </summary>
        public MerkleNode Left { get; set; }

        /// <summary>
        /// Gets or sets the right child node, or null if there is none.
        /// </summary>
        public MerkleNode Right { get; set; }

        /// <summary>
        /// Gets or sets the index of the data element this leaf node represents.
        /// Returns -1 for internal nodes.
        /// </summary>
        public int LeafIndex { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this node is a leaf node (no children).
        /// </summary>
        public bool IsLeaf { get; set; }

        /// <summary>
        /// Initializes a new empty <see cref="MerkleNode"/> instance.
        /// </summary>
        public MerkleNode()
        {
            Hash = null;
            Left = null;
            Right = null;
            // -1 marks a node with no data index; the leaf constructor is the only one that sets
            // IsLeaf to true.
            LeafIndex = -1;
            IsLeaf = false;
        }

        /// <summary>
        /// Initializes a new leaf node with the specified hash and data index.
        /// </summary>
        /// <param name="hash">The hash of the data element this leaf represents.</param>
        /// <param name="leafIndex">The index of the data element this leaf represents.</param>
        public MerkleNode(byte[] hash, int leafIndex)
        {
            // The array is stored as given, so any later change to it by the caller shows up in
            // this node.
            Hash = hash;
            Left = null;
            Right = null;
            LeafIndex = leafIndex;
            IsLeaf = true;
        }

        /// <summary>
        /// Initializes a new internal node with the specified hash and children.
        /// </summary>
        /// <param name="hash">The combined hash of the children.</param>
        /// <param name="left">The left child node.</param>
        /// <param name="right">The right child node.</param>
        public MerkleNode(byte[] hash, MerkleNode left, MerkleNode right)
        {
            // Children may be null, and IsLeaf stays false even if both are; callers must not
            // infer leafness from the child links.
            Hash = hash;
            Left = left;
            Right = right;
            LeafIndex = -1;
            IsLeaf = false;
        }
    }
}
