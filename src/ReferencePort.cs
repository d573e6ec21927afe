namespace Compilation.Engine
{
    /// <summary>
    /// Lightweight object representing a Port within a block
    /// </summary>
    public class ReferencePort
    {
        /// <summary>
        /// A reference to the Relative Id of the port within the associated block
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// The value of the port associated
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// The ReferenceBlock that owns this port
        /// </summary>
        public ReferenceBlock AssociatedBlock { get; private set; }

        /// <summary>
        /// Specifies whether or not this port is in use. When this is equal to true, 
        /// the additional property InUseBlockNumber must also have a value.
        /// </summary>
        public bool InUse { get; private set; }

        /// <summary>
        /// If the InUse property is set to True then this should not be null - this will store the currently
        /// used block that is traversing the graph for Storage Read/Write
        /// </summary>
        public int? InUseBlockNumber { get; private set; }

        /// <summary>
        /// Instance of a reference port
        /// </summary>
        /// <param name="id">The port's relative ID within the block</param>
        /// <param name="value">The port's value which, when combined with the block ID, should uniquely represent the port</param>
        /// <param name="associatedBlock">The owning block that has this port</param>
        public ReferencePort(int id, int value, ReferenceBlock associatedBlock)
        {
            this.Id = id;
            this.Value = value;
            this.AssociatedBlock = associatedBlock;
            // A new port starts unused with no block number, the same state ClearPort restores.
            this.InUse = false;
            this.InUseBlockNumber = null;
        }

        /// <summary>
        /// A convenience method for clearing any potential block number in use, used for entire block set replacement
        /// after decompilation has occurred
        /// </summary>
        public void ClearPort()
        {
            // Both fields are private and change only here and in MarkUse, which keeps InUse true
            // exactly when InUseBlockNumber has a value.
            this.InUse = false;
            this.InUseBlockNumber = null;
        }

        /// <summary>
        /// A convenience method for marking the port as in use
        /// </summary>
        /// <param name="inUseBlockNumber">The block number that is using this port</param>
        public void MarkUse(int inUseBlockNumber)
        {
            // Any earlier owner is overwritten without a check, so the last block to mark the port
            // wins. Marking with 0 leaves an input port out of
            // ReferenceBlock.GetInUseBlockNumbers.
            this.InUse = true;
            this.InUseBlockNumber = inUseBlockNumber;
        }
    }
}
