using System.Collections.Generic;
using System.Linq;

using DriveWorksEZ.Base;
using DriveWorksEZ.Base.Data;

namespace Compilation.Engine
{
    /// <summary>
    /// Lightweight object representing a block from the block library within DriveWorks
    /// </summary>
    public class ReferenceBlock
    {
        /// <summary>
        /// The block ID
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// The output port of the block if it has one, otherwise null
        /// </summary>
        public ReferencePort OutputPort { get; set; }

        /// <summary>
        /// The input ports of the block if it has any input ports
        /// </summary>
        public List<ReferencePort> InputPorts { get; set; }

        /// <summary>
        /// Instance of a reference block
        /// </summary>
        /// <param name="block">An object that represents a partially different type of block object used internally</param>
        public ReferenceBlock(IBlock block)
        {
            this.Id = block.Id;

            // Only the first output port is kept; any further output ports on the block are
            // ignored.
            var output = block.Ports.FirstOrDefault(p => p.Type.IsOutputPort());

            if (output != null)
                this.OutputPort = new ReferencePort(output.Id, output.Value, this);

            var inputs = block.Ports.Where(p => p.Type.IsInputPort()).ToList();

            // InputPorts stays null rather than empty when the block has no input ports, so every
            // reader must null-check it.
            if (inputs.Any())
            {
                this.InputPorts = new List<ReferencePort>();

                foreach (var input in inputs)
                    this.InputPorts.Add(new ReferencePort(input.Id, input.Value, this));
            }
        }

        /// <summary>
        /// Gets an identified Port based on the port "number" value
        /// </summary>
        /// <param name="portValue">The port value (this is represented as a hex value in DriveWorks)</param>
        /// <returns>The ReferencePort whose value is given</returns>
        public ReferencePort GetReferencePort(int portValue)
        {
            // The output port is checked first, so if an input port shares its value the output
            // port is returned. Null means no port has that value.
            if (this.OutputPort?.Value == portValue) return this.OutputPort;

            if (this.InputPorts != null)
            {
                foreach (var inputPort in this.InputPorts)
                {
                    if (inputPort.Value == portValue) return inputPort;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if this reference block is marked as containing a port that is marked as in use
        /// during decompilation
        /// </summary>
        /// <returns>True if at least one port is marked as in use, otherwise false.</returns>
        public bool AnyPortsInUse()
        {
            if (this.OutputPort != null && this.OutputPort.InUse) return true;

            // An empty input list yields false here.
            if (this.InputPorts != null)
                return this.InputPorts.Select(ip => ip.InUse).Any(inuse => inuse);

            return false;
        }

        /// <summary>
        /// Checks if this reference block's ports are all in use
        /// </summary>
        /// <returns>True if all ports are marked as in use, otherwise false.</returns>
        public bool AllPortsInUse()
        {
            if (this.OutputPort != null && !this.OutputPort.InUse) return false;

            if (this.InputPorts != null)
                return this.InputPorts.Select(ip => ip.InUse).All(inuse => inuse);

            // With no output port and no input ports this returns true.
            return true;
        }

        /// <summary>
        /// Clears all the ports, optionally keeping one input port open
        /// </summary>
        /// <param name="portToKeepOpen">An input port that is left as it is, or null to clear all ports</param>
        public void ClearPorts(ReferencePort portToKeepOpen = null)
        {
            if (this.OutputPort != null)
                this.OutputPort.ClearPort();

            if (this.InputPorts != null)
            {
                foreach (var inputPort in this.InputPorts)
                {
                    // Ports are compared by reference, so passing a port from another block, or
                    // the output port, clears everything.
                    if (inputPort != portToKeepOpen) inputPort.ClearPort();
                }
            }
        }

        /// <summary>
        /// Gets all the block numbers that this reference block uses if acting as a 
        /// Storage Write or Storage Read block
        /// </summary>
        /// <returns>A list of ints, possibly empty, all of which are > 0</returns>
        public List<int> GetInUseBlockNumbers()
        {
            List<int> blockNumbers = new List<int>();

            // Input ports whose block number is null or 0 are skipped. The list may hold
            // duplicates when several ports were marked by the same block.
            var blocks = this.InputPorts?.Where(p => p.InUseBlockNumber != null && p.InUseBlockNumber != 0).Select(p => p.InUseBlockNumber.Value);

            if (blocks != null)
                blockNumbers.AddRange(blocks);


            if (this.OutputPort != null && this.OutputPort.InUse)
                blockNumbers.Add(this.OutputPort.InUseBlockNumber.Value);

            return blockNumbers;
        }

        /// <summary>
        /// Gets the relevant block number - which is the only block number that exists if this reference blocks a storage write or storage read
        /// </summary>
        /// <returns>A block number > 0 if a preference for a block number exists, otherwise 0</returns>
        public int? GetInUseBlockNumber()
        {
            // Takes the first input port that has any block number. If that number is 0, later
            // input ports are not consulted and the output port decides.
            var blocknumber = this.InputPorts?.Select(ip => ip.InUseBlockNumber).FirstOrDefault(bn => bn.HasValue);

            if (blocknumber != null && blocknumber != 0)
                return blocknumber;

            if (this.OutputPort != null && this.OutputPort.InUse)
                return this.OutputPort.InUseBlockNumber;

            // When no port holds a block number, 0 is returned rather than null.
            return 0;
        }
    }
}
