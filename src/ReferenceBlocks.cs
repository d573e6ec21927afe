using System.Collections.Generic;
using System.Linq;

using DriveWorksEZ.Base;

namespace Compilation.Engine
{
    /// <summary>
    /// A convenience class for maintaining a list of reference blocks that are those that need to be
    /// traversed or explored to determine a path of connected blocks
    /// </summary>
    public class ReferenceBlocks
    {
        /// <summary>
        /// The reference block dictionary mapping a block's ID to a ReferenceBlock object
        /// </summary>
        private readonly Dictionary<int, ReferenceBlock> referenceBlocks = new Dictionary<int, ReferenceBlock>();

        /// <summary>
        /// instance of reference blocks 
        /// </summary>
        /// <param name="blocks">The set of blocks within a file that represents a group of blocks</param>
        public ReferenceBlocks(IEnumerable<IBlock> blocks)
        {
            // A null sequence throws here, and any null element throws when its Id is read.
            foreach (var block in blocks)
            {
                // When several blocks share an Id, the first one is kept and the later ones are
                // silently skipped.
                if (!this.referenceBlocks.ContainsKey(block.Id))
                    this.referenceBlocks.Add(block.Id, new ReferenceBlock(block));
            }
        }

        /// <summary>
        /// Gets an associated reference block from a collection
        /// </summary>
        /// <param name="blockId">The block ID</param>
        /// <returns>An instance of ReferenceBlock if it exists in the dictionary for a given blockId, otherwise null.</returns>
        public ReferenceBlock GetReferenceBlock(int blockId)
        {
            // An unknown ID gives null rather than throwing, so callers must check the result.
            if (this.referenceBlocks.TryGetValue(blockId, out var referenceBlock)) return referenceBlock;

            return null;
        }

        /// <summary>
        /// Tries to get the reference port within the collection of reference blocks
        /// represented by this class
        /// </summary>
        /// <param name="portValue">The Port Value (decimal value)</param>
        /// <returns>The first ReferencePort with the given value, otherwise null.</returns>
        public ReferencePort GetReferencePort(int portValue)
        {
            // When more than one block holds a port with this value, the order of Dictionary
            // enumeration decides which one is returned, and that order is not guaranteed.
            foreach (var blockToProcessKVP in this.referenceBlocks)
            {
                // blocks are checked on insert so this will never be null
                var referencePort = blockToProcessKVP.Value.GetReferencePort(portValue);
                if (referencePort != null)
                {
                    // return the found input port
                    return referencePort;
                }
            }

            // either block or input port wasn't written down
            return null;
        }

        /// <summary>
        /// Gets the block number of the block using the specified reference block ID
        /// </summary>
        /// <param name="blockId">The block ID</param>
        /// <param name="portId">The ID of the input port within the reference block</param>
        /// <returns>The current block number of the block with the specified ID</returns>
        public int? GetUsedPortBlockNumber(int blockId, int portId)
        {
            if (this.referenceBlocks.TryGetValue(blockId, out ReferenceBlock block))
            {
                // Only input ports are searched. A null InputPorts list yields a null port instead
                // of throwing.
                var port = block.InputPorts?.FirstOrDefault(p => p.Id == portId);

                // A port that exists but is not in use gives null, the same as an unknown block or
                // port ID.
                if (port != null && port.InUse)
                {
                    return port.InUseBlockNumber;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps the ReferenceBlock in a state whereby it has a port in use
        /// (used for Logic Blocks mainly i.e. storage read or storage write)
        /// </summary>
        /// <param name="blockId">The reference block ID</param>
        /// <param name="blockNumber">The block number (in a group) that is using the reference block specified by the ID</param>
        /// <param name="portId">The ID of the input port within the reference block</param>
        public void MarkUsedReferencePort(int blockId, int blockNumber, int portId)
        {
            if (this.referenceBlocks.TryGetValue(blockId, out ReferenceBlock block))
            {
                // An unknown block ID or port ID is ignored without any error, so a wrong ID
                // leaves no trace.
                var port = block.InputPorts?.FirstOrDefault(p => p.Id == portId);

                if (port != null)
                {
                    port.MarkUse(blockNumber);
                }
            }
        }

        /// <summary>
        /// Clears all the storage read/write ports for a given storage (reference) block, applied to all
        /// </summary>
        /// <param name="blockId">The reference block ID</param>
        public void ClearReferencePorts(int blockId)
        {
            if (this.referenceBlocks.TryGetValue(blockId, out ReferenceBlock block))
            {
                // The output port and every input port are cleared, and the null checks let blocks
                // without either be skipped.
                if (block.OutputPort != null) block.OutputPort.ClearPort();

                if (block.InputPorts != null && block.InputPorts.Any())
                    block.InputPorts.ForEach(ip => ip.ClearPort());
            }
        }

        /// <summary>
        /// Clears the ports of the reference blocks
        /// </summary>
        public void ClearAllReferencePorts()
        {
            foreach (var kvp in this.referenceBlocks)
                kvp.Value.ClearPorts();
        }

        /// <summary>
        /// Determines if all reference blocks have had all their ports cleared meaning that
        /// the group has no tethered blocks/connections - not a single link between any block
        /// </summary>
        /// <returns>True if all reference blocks have had all ports cleared else false</returns>
        public bool AllReferencePortsClear()
        {
            // With no reference blocks at all, this returns true.
            foreach (var kvp in this.referenceBlocks)
            {
                // if at least one port is in use then return false
                if (kvp.Value.AnyPortsInUse()) return false;
            }

            // no ports are in use, nothing is connected
            return true;
        }

        /// <summary>
        /// Gets all reference blocks that have at least one port in use
        /// </summary>
        /// <returns>The reference blocks with a port in use</returns>
        public IEnumerable<ReferenceBlock> InUseBlocks()
        {
            // The query runs lazily, so it reflects the port state at the time it is enumerated,
            // not at the time of this call.
            return this.referenceBlocks.Where(r => r.Value.AnyPortsInUse()).Select(s => s.Value);
        }
    }
}
