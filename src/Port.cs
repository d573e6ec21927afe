using System.Collections.Generic;
using DriveWorksEZ.Base;

namespace Compilation.Engine
{
    /// <summary>
    /// Used internally as a lightweight object mirroring a Port data object - unrelated to any DBR item
    /// Useful for selecting decompilation paths
    /// Not related to any file or class in DriveWorks, simply a transient part of link decompilation
    /// </summary>
    public class Port
    {
        /// <summary>
        /// The ID of the port (relative to the block it belongs to)
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// The port type (this is stored as a code but translated to an enumeration for convenience)
        /// </summary>
        public PortType Type { get; private set; }

        /// <summary>
        /// The "number" of the port
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// The value of the port (this is associated with the port)
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// The _optional_ description of the port - useful for dependency reports
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// A reference to the block that has this port
        /// </summary>
        public Block AssociatedBlock { get; private set; }

        /// <summary>
        /// This is a dynamically populated list of port objects connected to this one on remote Block objects
        /// </summary>
        public List<Port> ConnectedPorts { get; set; }

        /// <summary>
        /// Used during decompilation to acknowledge whether a port has been processed
        /// </summary>
        public bool IsProcessed { get; set; }

        /// <summary>
        /// Used during decompilation to acknowledge whether a port is in use
        /// </summary>
        public bool InUse { get; set; }

        /// <summary>
        /// The first constructor fills every descriptive field; the second takes only what a
        /// ReferencePort carries.
        /// </summary>
        public Port(int id, PortType type, int number, int value, string description, Block associatedBlock)
        {
            this.Id = id;
            this.Type = type;
            this.Number = number;
            this.Value = value;
            this.Description = description;
            this.AssociatedBlock = associatedBlock;

            this.IsProcessed = false;
            // ConnectedPorts is non-null after either constructor, so callers can add to it
            // without a null check.
            this.ConnectedPorts = new List<Port>();
        }

        public Port(ReferencePort referencePort, Block associatedBlock)
        {
            // Only Id and Value are copied. Type, Number and Description keep their defaults, and
            // the ReferencePort's InUse state is not carried over.
            this.Id = referencePort.Id;
            this.Value = referencePort.Value;
            this.AssociatedBlock = associatedBlock;
            this.ConnectedPorts = new List<Port>();
        }
    }
}
