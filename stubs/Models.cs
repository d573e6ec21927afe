// Stand-in for the host application's plain data classes that hand blocks, ports, links and
// special connections to the plug-in; the host itself can't be had.
using System.Collections.Generic;
using System.Windows;
using DriveWorksEZ.Base.Enums;

namespace DriveWorksEZ.Base.Data
{
    public class BlockModel : IBlock
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string DisplayName { get; set; }
        public bool UseOnce { get; set; }
        public Point Position { get; set; }
        public IEnumerable<IPort> Ports { get; set; }
    }

    public class PortModel : IPort
    {
        public int Id { get; set; }
        public PortType Type { get; set; }
        public int Number { get; set; }
        public int Value { get; set; }
        public string Description { get; set; }
    }

    public class BlockLinkModel : IBlockLink
    {
        public IBlock SourceBlock { get; set; }
        public IPort SourcePort { get; set; }
        public IBlock TargetBlock { get; set; }
        public IPort TargetPort { get; set; }
    }

    public class SpecialConnectionModel : ISpecialConnection
    {
        public int Id { get; set; }
        public SpecialConnectionType Type { get; set; }
        public int ReadValue { get; set; }
        public int WriteValue { get; set; }
    }
}
