namespace Compilation.Engine
{
    /// <summary>
    /// A basic class to store information relating to connections between blocks - unrelated to DBR object
    /// </summary>
    public class PortInfo
    {
        /// <summary>
        /// The block identifier
        /// </summary>
        public int BlockNumber { get; set; }

        /// <summary>
        /// The port identifier
        /// </summary>
        public int PortId { get; set; }

        /// <summary>
        /// The connected block identifier
        /// </summary>
        public int ConnectedBlockNumber { get; set; }

        /// <summary>
        /// The connected port ID (on a connected block - the block might not exist in the style structure, or might.)
        /// </summary>
        public int ConnectedPortId { get; set; }

        /// <summary>
        /// A new instance to store information about port and port connections
        /// </summary>
        /// <param name="blockNumber">The block number (1 to n within group)</param>
        /// <param name="portId">The ID value of the port within a block</param>
        public PortInfo(int blockNumber, int portId)
        {
            // Only this port's own side is set here. ConnectedBlockNumber and ConnectedPortId stay
            // 0 until assigned, so a caller must set them before reading a connection.
            this.BlockNumber = blockNumber;
            this.PortId = portId;
        }
    }
}
