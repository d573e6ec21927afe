/*
 * Builds a five-block library, the two special registers, and helpers that place blocks, draw
 * links and turn compiled connectors into uploaded ones, all with fixed register values that the
 * tests compare against. Library blocks carry ids and ports but number 0; Place copies one into a
 * group under a chosen number, and Wire picks ports from the copied port lists. Page,
 * SubroutineGroup and ThreeAdds assemble the fixtures the tests compile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Compilation.Engine;
using DriveWorksEZ.Base;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;

namespace Compilation.Engine.Tests
{
    /// <summary>
    /// A small block library, its special registers, and helpers that place blocks and draw links as the host does.
    /// </summary>
    internal static class TestLibrary
    {
        /// <summary>
        /// In the five library blocks each port value is 16 × block id + port id; for example, Op's
        /// port 2 is 0x32.
        /// </summary>
        public static readonly BlockModel In1 = LibraryBlock(1, "In1", Output(1, 0x11));
        public static readonly BlockModel In2 = LibraryBlock(2, "In2", Output(1, 0x21));
        public static readonly BlockModel Op = LibraryBlock(3, "Add", Input(1, 0x31), Input(2, 0x32), Output(3, 0x33));
        public static readonly BlockModel Out = LibraryBlock(4, "Out", Input(1, 0x41));
        public static readonly BlockModel Mul = LibraryBlock(5, "Mul", Input(1, 0x51), Input(2, 0x52), Output(3, 0x53));

        // A subroutine's own input and output blocks: their ports carry the SubroutineManual register values, and they are not in the library.
        public static readonly BlockModel SubroutineIn = LibraryBlock(6, "Subroutine In", Output(1, 0xA1));
        public static readonly BlockModel SubroutineOut = LibraryBlock(7, "Subroutine Out", Input(1, 0xA2));

        public static readonly SpecialConnectionModel Temporary = new SpecialConnectionModel { Id = 1, Type = SpecialConnectionType.TemporaryManual, ReadValue = 0x91, WriteValue = 0x92 };
        /// <summary>
        /// Subroutine's ReadValue and WriteValue equal the port values of SubroutineIn and
        /// SubroutineOut, 0xA1 and 0xA2.
        /// </summary>
        public static readonly SpecialConnectionModel Subroutine = new SpecialConnectionModel { Id = 2, Type = SpecialConnectionType.SubroutineManual, ReadValue = 0xA1, WriteValue = 0xA2 };

        /// <summary>
        /// ParameterIds("P", 3) gives P1, P2, P3.
        /// </summary>
        public static List<string> ParameterIds(string prefix, int count) => Enumerable.Range(1, count).Select(i => prefix + i).ToList();

        /// <summary>
        /// Without registers the engine gets both Temporary and Subroutine; passing any replaces
        /// both. Initialize's result is not checked.
        /// </summary>
        public static ICompilationEngine InitializedEngine(int parameterCount = 40, params ISpecialConnection[] registers)
        {
            ICompilationEngine engine = new CompilationEngine();
            engine.Initialize(new IBlock[] { In1, In2, Op, Out, Mul }, registers.Length > 0 ? registers : new ISpecialConnection[] { Temporary, Subroutine }, ParameterIds("P", parameterCount));
            return engine;
        }

        /// <summary>
        /// The copy shares the library block's Ports, so port ids and values match; UseOnce is
        /// copied now, so setting it later on either block doesn't affect the other.
        /// </summary>
        public static BlockModel Place(BlockModel type, int number) =>
            new BlockModel { Id = type.Id, Number = number, DisplayName = type.DisplayName, UseOnce = type.UseOnce, Position = new Point(0, number), Ports = type.Ports };

        /// <summary>
        /// Single throws unless the source has exactly one output port, so Out can't be a source;
        /// the target port is chosen by id.
        /// </summary>
        public static BlockLinkModel Wire(BlockModel source, BlockModel target, int targetPortId) =>
            new BlockLinkModel { SourceBlock = source, SourcePort = source.Ports.Single(p => p.Type.IsOutputPort()), TargetBlock = target, TargetPort = target.Ports.Single(p => p.Id == targetPortId) };

        /// <summary>
        /// in1 -> op.in1, in2 -> op.in2, op -> out, numbered from <paramref name="first"/>.
        /// </summary>
        public static BlockGroup Page(int pageNumber = 1, int first = 1)
        {
            // Blocks take numbers first to first+3, so Page(2, 5) holds blocks 5 to 8.
            var in1 = Place(In1, first);
            var in2 = Place(In2, first + 1);
            var op = Place(Op, first + 2);
            var output = Place(Out, first + 3);
            return new BlockGroup
            {
                PageNumber = pageNumber,
                Blocks = { in1, in2, op, output },
                Links = { Wire(in1, op, 1), Wire(in2, op, 2), Wire(op, output, 1) }
            };
        }

        /// <summary>
        /// subroutine in -> op.in1, in1 -> op.in2, op -> subroutine out.
        /// </summary>
        public static BlockGroup SubroutineGroup()
        {
            var input = Place(SubroutineIn, 1);
            var in1 = Place(In1, 2);
            var op = Place(Op, 3);
            var output = Place(SubroutineOut, 4);
            // IsSubroutine is set and PageNumber stays 0.
            return new BlockGroup
            {
                IsSubroutine = true,
                Blocks = { input, in1, op, output },
                Links = { Wire(input, op, 1), Wire(in1, op, 2), Wire(op, output, 1) }
            };
        }

        /// <summary>
        /// Two Adds in parallel, each on its own inputs, feeding a third Add, which feeds the output.
        /// </summary>
        public static BlockGroup ThreeAdds()
        {
            // Only the first three blocks and first two links of each Page are kept, dropping both
            // Outs; the second page starts at 5 so the numbers stay apart.
            var first = Page(1, 1);
            var second = Page(1, 5);
            var last = Place(Op, 9);
            var output = Place(Out, 10);
            return new BlockGroup
            {
                Blocks = { first.Blocks[0], first.Blocks[1], first.Blocks[2], second.Blocks[0], second.Blocks[1], second.Blocks[2], last, output },
                Links = { first.Links[0], first.Links[1], second.Links[0], second.Links[1], Wire((BlockModel)first.Blocks[2], last, 1), Wire((BlockModel)second.Blocks[2], last, 2), Wire(last, output, 1) }
            };
        }

        public static List<UploadedConnector> ReadBack(IEnumerable<CompiledConnector> connectors) =>
            connectors.Select(c => new UploadedConnector(c.ParameterId, c.ConnectionNumber, c.RegisterValue)).ToList();

        /// <summary>
        /// Library blocks keep Number 0, UseOnce false and a default Position until Place copies
        /// them.
        /// </summary>
        private static BlockModel LibraryBlock(int id, string name, params PortModel[] ports) =>
            new BlockModel { Id = id, DisplayName = name, Ports = ports };

        /// <summary>
        /// Each port's Number is set equal to its Id.
        /// </summary>
        private static PortModel Input(int id, int value) => new PortModel { Id = id, Number = id, Type = PortType.Input, Value = value };

        private static PortModel Output(int id, int value) => new PortModel { Id = id, Number = id, Type = PortType.Output, Value = value };
    }
}
