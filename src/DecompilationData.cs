using System.Collections.Generic;

namespace Compilation.Engine
{
    /// <summary>
    /// Basic structure to manage decompilation and recursive start/finish nature of relative BlockLink requests
    /// </summary>
    public class DecompilationData
    {
        /// <summary>
        /// Gets or sets a value indicating that these series of blocks are
        /// a part of a subroutine group registered within a container block
        /// </summary>
        public bool IsSubroutineGroup { get; set; }

        /// <summary>
        /// Gets or sets the temporary block group registers.
        /// </summary>
        /// <value>The temporary block group registers.</value>
        public List<Block> TemporaryBlockGroupRegisters { get; set; } = new List<Block>();
        /// <summary>
        /// Gets or sets the temporary blocks.
        /// </summary>
        /// <value>The temporary blocks.</value>
        public List<Block> TemporaryBlocks { get; set; } = new List<Block>();
        /// <summary>
        /// Gets or sets the temporary links.
        /// </summary>
        /// <value>The temporary links.</value>
        public List<Link> TemporaryLinks { get; set; } = new List<Link>();
        /// <summary>
        /// Gets or sets the previous target block.
        /// </summary>
        /// <value>The previous target block.</value>
        public Block PreviousTargetBlock { get; set; }
    }
}
