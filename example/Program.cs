using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Compilation.Engine;
using DriveWorksEZ.Base;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the plug-in, compiles one page and decompiles it back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ICompilationEngine engine = new CompilationEngine();

            // Placed blocks below copy these ids and share these same Ports arrays, so links point
            // at library port objects.
            var library = new List<BlockModel>
            {
                new BlockModel { Id = 1, DisplayName = "Input A", Ports = new[] { new PortModel { Id = 1, Type = PortType.Output, Value = 0x1001 } } },
                new BlockModel { Id = 2, DisplayName = "Input B", Ports = new[] { new PortModel { Id = 1, Type = PortType.Output, Value = 0x1002 } } },
                new BlockModel
                {
                    Id = 3, DisplayName = "Add", Ports = new[]
                    {
                        new PortModel { Id = 1, Type = PortType.Input, Number = 1, Value = 0x2001 },
                        new PortModel { Id = 2, Type = PortType.Input, Number = 2, Value = 0x2002 },
                        new PortModel { Id = 3, Type = PortType.Output, Value = 0x2003 }
                    }
                },
                new BlockModel { Id = 4, DisplayName = "Output", Ports = new[] { new PortModel { Id = 1, Type = PortType.Input, Value = 0x3001 } } }
            };
            var registers = new[]
            {
                new SpecialConnectionModel { Id = 1, Type = SpecialConnectionType.TemporaryManual, ReadValue = 0x4001, WriteValue = 0x4002 },
                new SpecialConnectionModel { Id = 2, Type = SpecialConnectionType.SubroutineManual, ReadValue = 0x5001, WriteValue = 0x5002 }
            };
            // The third argument supplies 32 parameter names, "P1" through "P32", from
            // Enumerable.Range(1, 32).
            engine.Initialize(library, registers, Enumerable.Range(1, 32).Select(i => "P" + i));

            // The page: in1 -> op.in1, in2 -> op.in2, op -> out; placed blocks are numbered 1 to 4.
            var blocks = library.Select((b, i) => new BlockModel { Id = b.Id, Number = i + 1, DisplayName = b.DisplayName, Position = new Point(0, i), Ports = b.Ports }).ToList();
            // The page's Blocks list holds the same BlockModel instances as blocks, so the links
            // added next refer to blocks that are on the page.
            var page = new BlockGroup { PageNumber = 1, Blocks = blocks.Cast<IBlock>().ToList() };
            // Target port id 1 on the Add block is its input numbered 1, so Input A feeds the
            // first operand.
            page.Links.Add(Link(blocks[0], blocks[2], 1));
            page.Links.Add(Link(blocks[1], blocks[2], 2));
            // The Output block has one port, an input with id 1.
            page.Links.Add(Link(blocks[2], blocks[3], 1));
            var program = new List<BlockGroup> { page };

            // ToList evaluates the errors once, so Any and ForEach work on the same list.
            var errors = engine.PreCompile(program).ToList();
            Console.WriteLine(errors.Any() ? "PreCompile:" : "PreCompile: no errors");
            errors.ForEach(e => Console.WriteLine($"  {e.Type} page {e.PageNumber} block {e.BlockNumber} {e.Description}"));

            var result = engine.CompileConnections(program, 16, 1);
            // A non-null ErrorType means failure; returning here skips Deinitialize.
            if (result.ErrorType != null)
            {
                Console.WriteLine($"CompileConnections failed: {result.ErrorType}");
                return;
            }

            Console.WriteLine("Connectors (number, parameter, register value, block id, block number, port id):");
            result.CompiledConnectors.ForEach(c => Console.WriteLine($"  {c.ConnectionNumber} {c.ParameterId} {c.RegisterValue:X}h block {c.BlockId} #{c.BlockNumber} port {c.PortId}"));
            // Prints the fingerprint bytes as one hex string, with the dashes from BitConverter
            // removed.
            Console.WriteLine("Fingerprint: " + BitConverter.ToString(result.Fingerprint).Replace("-", string.Empty));

            // A drive read back hands the same values in again.
            var connectors = result.CompiledConnectors.Select(c => new UploadedConnector(c.ParameterId, c.ConnectionNumber, c.RegisterValue)).ToList();
            // No subroutine port information is passed, because the page holds no subroutine
            // blocks.
            var uploaded = engine.Decompile(connectors, new List<SubroutinePortInfo>());

            Console.WriteLine("Decompiled:");
            foreach (var group in uploaded.Groups)
            {
                Console.WriteLine(group.IsSubroutineGroup ? "  Subroutine group" : "  Group");
                Console.WriteLine("    Blocks: " + string.Join(", ", group.Blocks.Select(b => $"id {b.Id} #{b.Number}")));
                Console.WriteLine("    Links: " + string.Join(", ", group.Links.Select(l => $"#{l.SourceBlockNumber}.{l.SourcePortId} -> #{l.TargetBlockNumber}.{l.TargetPortId}")));
            }

            Console.WriteLine(uploaded.Errors.Any() ? "Decompile errors:" : "Decompile: no errors");
            uploaded.Errors.ForEach(e => Console.WriteLine($"  {e.Type} {e.Description}"));

            // Reached only when CompileConnections succeeded.
            engine.Deinitialize();
        }

        /// <summary>
        /// The source port is the block's first output port, and the target port is found by id;
        /// First throws InvalidOperationException when no port matches.
        /// </summary>
        private static BlockLinkModel Link(BlockModel source, BlockModel target, int targetPortId) =>
            new BlockLinkModel { SourceBlock = source, SourcePort = source.Ports.First(p => p.Type.IsOutputPort()), TargetBlock = target, TargetPort = target.Ports.First(p => p.Id == targetPortId) };
    }
}
