using System.Collections.Generic;
using System.Linq;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;
using Xunit;
using static Compilation.Engine.Tests.TestLibrary;

namespace Compilation.Engine.Tests
{
    public class DecompileTests
    {
        [Fact]
        public void ASubroutineGroupComesBackFirst()
        {
            var engine = InitializedEngine();
            // The subroutine's six connectors lead this list, which Skip(6) and Take(6) below
            // depend on.
            var connectors = ReadBack(engine.CompileConnections(new List<BlockGroup> { SubroutineGroup(), Page() }, 20, 1).CompiledConnectors);
            // Describes SubroutineIn as a callable block: id 6, with its own 0xA1 port and
            // SubroutineOut's 0xA2 port.
            var subroutine = new SubroutinePortInfo { Id = SubroutineIn.Id, ExternalOutputPort = SubroutineIn.Ports.Single(), InternalOutputPort = SubroutineOut.Ports.Single() };

            // The page's connectors are handed in before the subroutine's.
            var program = engine.Decompile(connectors.Skip(6).Concat(connectors.Take(6)).ToList(), new List<SubroutinePortInfo> { subroutine });

            Assert.Empty(program.Errors);
            Assert.Equal(new[] { true, false }, program.Groups.Select(g => g.IsSubroutineGroup));
            Assert.Contains(program.Groups[0].Blocks, b => b.Id == SubroutineIn.Id);
            Assert.Equal(3, program.Groups[0].Links.Count);
        }

        [Fact]
        public void SmallPagesAreCombinedIntoNumberedSubGroups()
        {
            var engine = InitializedEngine();
            // Block numbers run 1 to 4 on page 1 and 5 to 8 on page 2.
            var compiled = engine.CompileConnections(new List<BlockGroup> { Page(1, 1), Page(2, 5) }, 20, 1);

            var group = Assert.Single(engine.Decompile(ReadBack(compiled.CompiledConnectors), new List<SubroutinePortInfo>()).Groups);

            Assert.Equal(8, group.Blocks.Count);
            Assert.Equal(6, group.Links.Count);
            Assert.Equal(new[] { 1, 2 }, group.UploadedSubGroups.Select(s => s.Index));
            Assert.All(group.UploadedSubGroups, s => Assert.Equal(4, s.Blocks.Count));
        }

        [Fact]
        public void APageThatNoLongerFitsStartsANewGroupAtSubGroupOne()
        {
            var engine = InitializedEngine();
            // Page i starts at block 4i-3, giving 1, 5, 9, 13, 17 and 21, so the six pages hold 24
            // blocks.
            var pages = Enumerable.Range(1, 6).Select(i => Page(i, 4 * i - 3)).ToList();
            var compiled = engine.CompileConnections(pages, 20, 1);

            var groups = engine.Decompile(ReadBack(compiled.CompiledConnectors), new List<SubroutinePortInfo>()).Groups;

            // The first group is expected to stop after five pages, 20 blocks, leaving the sixth
            // page's 4 blocks in a second group.
            Assert.Equal(new[] { 20, 4 }, groups.Select(g => g.Blocks.Count));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, groups[0].UploadedSubGroups.Select(s => s.Index));
            // Sub-group numbering starts again at 1 in the new group.
            Assert.Equal(new[] { 1 }, groups[1].UploadedSubGroups.Select(s => s.Index));
        }

        [Fact]
        public void ATemporaryRegisterComesBackAsTheLinkItStoodFor()
        {
            var engine = InitializedEngine();
            var compiled = engine.CompileConnections(new List<BlockGroup> { ThreeAdds() }, 20, 1);

            var group = Assert.Single(engine.Decompile(ReadBack(compiled.CompiledConnectors), new List<SubroutinePortInfo>()).Groups);

            // Eight blocks, as ThreeAdds places them; none stands for the register.
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 3, 4 }, group.Blocks.Select(b => b.Id).OrderBy(id => id));
            // Seven links match ThreeAdds, so the register write and read come back as the one
            // link they stood for.
            Assert.Equal(7, group.Links.Count);
        }

        [Fact]
        public void ARegisterValueThatNoBlockHasIsReported()
        {
            // 0x11 is In1's output, but no library port or special register has 0x77.
            var connectors = new List<UploadedConnector> { new UploadedConnector("P1", 1, 0x11), new UploadedConnector("P2", 2, 0x77) };

            var error = Assert.Single(InitializedEngine().Decompile(connectors, new List<SubroutinePortInfo>()).Errors);

            Assert.Equal(CompilationErrorType.Other, error.Type);
        }
    }
}
