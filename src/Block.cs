/*
 * Models a graph node whose role is inferred from which ports it has, whose processed state rolls
 * up from its ports, and whose ports can be marked as used by value. Blocks are built with layout
 * data, from just id and number, or from a ReferenceBlock, which creates new Port objects owned by
 * this block. Callers mark ports with MarkUse, then ask AnyPortsUnused whether any port was never
 * marked.
 */
using DriveWorksEZ.Base.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Compilation.Engine
{
    public class Block : IBaseBlock
    {
        #region Properties

        public Int32 Id { get; private set; }
        public Int32 Number { get; set; }
        public String DisplayName { get; private set; }
        public Boolean UseOnce { get; private set; }
        public Point Position { get; private set; }
        public Int32 PageNumber { get; private set; }
        public Port OutputPort { get; set; }
        public List<Port> InputPorts { get; set; }

        public Boolean OperBlockConnectionInUse { get; set; }
        public Int32 NLevel { get; set; }

        /// <summary>
        /// A missing output port wins, so a block with no ports at all is Output; a block with an
        /// output but null or empty inputs is Input.
        /// </summary>
        public BlockType Type
        {
            get
            {
                if (OutputPort == null)
                    return BlockType.Output;
                if (InputPorts == null || InputPorts.Count == 0)
                    return BlockType.Input;
                return BlockType.Oper;
            }
        }
        /// <summary>
        /// Null or empty inputs count as processed, so the result then depends only on the output
        /// port, or is true without one.
        /// </summary>
        public Boolean IsProcessed
        {
            get
            {
                if (InputPorts == null || InputPorts.All(ip => ip.IsProcessed))
                {
                    if (OutputPort != null)
                        return OutputPort.IsProcessed;
                    return true;
                }
                return false;
            }
        }

        #endregion

        #region Methods

        public Block(Int32 id, Int32 number, String displayName, Boolean useOnce, Point position, Int32 pageNumber)
        {
            this.Id = id;
            this.Number = number;
            this.DisplayName = displayName;
            this.UseOnce = useOnce;
            this.Position = position;
            this.PageNumber = pageNumber;
            // Only this constructor sets NLevel to -1; the other two leave it at 0.
            this.NLevel = -1;
        }
        public Block(Int32 id, Int32 number)
        {
            this.Id = id;
            this.Number = number;
        }
        /// <summary>
        /// Display name, position and page keep their defaults; InputPorts stays null when the
        /// reference has none.
        /// </summary>
        public Block(ReferenceBlock referenceBlock, Int32 number)
        {
            this.Id = referenceBlock.Id;
            this.Number = number;

            if (referenceBlock.OutputPort != null)
                this.OutputPort = new Port(referenceBlock.OutputPort, this);

            if (referenceBlock.InputPorts != null)
            {
                this.InputPorts = new List<Port>();

                foreach (ReferencePort refPort in referenceBlock.InputPorts)
                    this.InputPorts.Add(new Port(refPort, this));
            }
        }

        public void MarkUse(Int32 portValue)
        {
            // The output port is checked first, so a value shared with an input marks only the
            // output; among inputs only the first match is marked, and an unmatched value changes
            // nothing.
            if (this.OutputPort?.Value == portValue)
                this.OutputPort.InUse = true;
            else
            {
                var port = this.InputPorts?.FirstOrDefault(p => p.Value == portValue);
                if (port != null)
                    port.InUse = true;
            }
        }
        /// <summary>
        /// A block with no ports returns false.
        /// </summary>
        public Boolean AnyPortsUnused()
        {
            if (this.OutputPort != null && !this.OutputPort.InUse)
                return true;

            if (this.InputPorts != null)
            {
                if (this.InputPorts.Any(p => !p.InUse))
                    return true;
            }

            return false;
        }

        #endregion
    }
}
