using DriveWorksEZ.Base.Data;

namespace Compilation.Engine
{
    /// <summary>
    /// Used internally only to parse down sections of the story - unrelated to actual DBR item
    /// </summary>
    public class Link : IBlockLinkInfo
    {
        /// <summary>
        /// The Port ID on the source block involved in the link
        /// </summary>
        public int SourcePortId { get; set; }

        /// <summary>
        /// The Port ID on the target block involved in the link
        /// </summary>
        public int TargetPortId { get; set; }

        /// <summary>
        /// The source block's number (it's unique position within a group)
        /// </summary>
        public int SourceBlockNumber { get; set; }

        /// <summary>
        /// The target block's number (it's unique position within a group)
        /// </summary>
        public int TargetBlockNumber { get; set; }

        /// <summary>
        /// A new instance of a Block Link object
        /// </summary>
        /// <param name="sourceBlockNumber">The source block's number (it's unique position within a group)</param>
        /// <param name="sourcePortId">The Port ID on the source block involved in the link</param>
        /// <param name="targetBlockNumber">The target block's number (it's unique position within a group)</param>
        /// <param name="targetPortId">The Port ID on the target block involved in the link</param>
        public Link(int sourceBlockNumber, int sourcePortId, int targetBlockNumber, int targetPortId)
        {
            // Arguments go source block, source port, target block, target port, which differs
            // from the property order above. All four are int, so swapping a block and a port
            // argument still compiles.
            this.SourceBlockNumber = sourceBlockNumber;
            this.SourcePortId = sourcePortId;

            // Nothing ties the target to the source, so a link may point back at its own block.
            this.TargetBlockNumber = targetBlockNumber;
            this.TargetPortId = targetPortId;
        }
    }
}
