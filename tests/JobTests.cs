/*
 * Runs one host job per test on an engine from InitializedEngine: initializing again, checking for
 * unlinked ports, compiling one page and reading it back. Page() is the fixture throughout, so its
 * six connectors and three links set the expected counts.
 */
using System.Collections.Generic;
using System.Linq;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;
using Xunit;
using static Compilation.Engine.Tests.TestLibrary;

namespace Compilation.Engine.Tests
{
    /// <summary>
    /// One test a job, through CompilationEngine as the host calls it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void InitializeAgainAfterDeinitializeUsesTheNewParameterIds()
        {
            var engine = InitializedEngine();
            Assert.True(engine.Deinitialize());
            // The new library leaves out Mul, which Page() doesn't use, and supplies exactly six
            // ids, one per connector.
            Assert.True(engine.Initialize(new[] { In1, In2, Op, Out }, new[] { Temporary, Subroutine }, ParameterIds("Q", 6)));

            var result = engine.CompileConnections(new List<BlockGroup> { Page() }, 10, 1);

            Assert.Equal(ParameterIds("Q", 6), result.CompiledConnectors.Select(c => c.ParameterId));
        }

        [Fact]
        public void PreCompileFindsAnUnlinkedPort()
        {
            var engine = InitializedEngine();
            var page = Page();
            Assert.Empty(engine.PreCompile(new List<BlockGroup> { page }));

            // Index 1 is the In2 block numbered 2 and its link to the Add's input 2, so the Add,
            // number 3, is left with an unlinked port.
            page.Blocks.RemoveAt(1);
            page.Links.RemoveAt(1);
            var error = Assert.Single(engine.PreCompile(new List<BlockGroup> { page }));

            Assert.Equal(CompilationErrorType.UnconnectedPort, error.Type);
            Assert.Equal(3, error.BlockNumber);
        }

        [Fact]
        public void CompileGivesTheConnectorPairsInOrder()
        {
            var page = Page();
            var result = InitializedEngine().CompileConnections(new List<BlockGroup> { page }, 10, 1);

            Assert.Null(result.ErrorType);
            // Connection numbers start at 1, and parameter ids P1 to P6 follow them one for one.
            Assert.Equal(Enumerable.Range(1, 6), result.CompiledConnectors.Select(c => c.ConnectionNumber));
            Assert.Equal(ParameterIds("P", 6), result.CompiledConnectors.Select(c => c.ParameterId));
            // Each link gives its source output's value, then its target input's, in link order.
            Assert.Equal(new[] { 0x11, 0x31, 0x21, 0x32, 0x33, 0x41 }, result.CompiledConnectors.Select(c => c.RegisterValue));
            // CompiledConnections keep the page's links in the same order.
            Assert.Equal(page.Links, result.CompiledConnections.Select(c => c.BlockLink));
            Assert.Equal(16, result.Fingerprint.Length);
        }

        [Fact]
        public void DecompileGivesThePageBack()
        {
            var engine = InitializedEngine();
            var compiled = engine.CompileConnections(new List<BlockGroup> { Page() }, 10, 1);

            var program = engine.Decompile(ReadBack(compiled.CompiledConnectors), new List<SubroutinePortInfo>());

            Assert.Empty(program.Errors);
            var group = Assert.Single(program.Groups);
            Assert.False(group.IsSubroutineGroup);
            // Block order isn't asserted, so the ids are sorted before comparing.
            Assert.Equal(new[] { 1, 2, 3, 4 }, group.Blocks.Select(b => b.Id).OrderBy(id => id));
            Assert.Equal(3, group.Links.Count);
        }
    }
}
