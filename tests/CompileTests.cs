/*
 * Runs CompileConnections on groups from TestLibrary and checks the errors, register values,
 * connection numbers and fingerprints it returns. Every test builds its own engine through
 * InitializedEngine, so no state passes between tests.
 */
using System.Collections.Generic;
using System.Linq;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;
using Xunit;
using static Compilation.Engine.Tests.TestLibrary;

namespace Compilation.Engine.Tests
{
    public class CompileTests
    {
        /// <summary>
        /// Page() needs six connectors, two per link; a limit of 2 connections should give
        /// CountOverLimit, and only five parameter ids should give PortsUndone.
        /// </summary>
        [Theory]
        [InlineData(2, 40, CompilationErrorType.CountOverLimit)]
        [InlineData(10, 5, CompilationErrorType.PortsUndone)]
        public void AProgramOverTheLimitsIsRefused(int maxConnections, int parameterCount, CompilationErrorType expected)
        {
            var result = InitializedEngine(parameterCount).CompileConnections(new List<BlockGroup> { Page() }, maxConnections, 1);

            Assert.Equal(expected, result.ErrorType);
        }

        [Fact]
        public void ABlockTypeNeededTwiceAtOnceGoesThroughTheTemporaryRegister()
        {
            var page = ThreeAdds();

            // Both parallel Adds are placed from Op and share its registers 0x31 to 0x33, so the
            // second Add reuses 0x33 before the last Add can read the first one's result.
            var result = InitializedEngine().CompileConnections(new List<BlockGroup> { page }, 20, 1);

            // The first Add's output is written to the register in place of the last Add's input 1, and read back just before the last Add fires.
            Assert.Equal(
                new[] { 0x11, 0x31, 0x21, 0x32, 0x33, Temporary.WriteValue, 0x11, 0x31, 0x21, 0x32, 0x33, 0x32, Temporary.ReadValue, 0x31, 0x33, 0x41 },
                result.CompiledConnectors.Select(c => c.RegisterValue));
            // Numbers 1 to 16 run without gaps, the register write and read included.
            Assert.Equal(Enumerable.Range(1, 16), result.CompiledConnectors.Select(c => c.ConnectionNumber));
            // Links[4] is the first Add's link to the last Add's input 1.
            Assert.Equal(page.Links[4], Assert.Single(result.TemporaryRegisterConnections).BlockLink);
        }

        [Fact]
        public void ABlockTypeNeededTwiceAtOnceFailsWithoutATemporaryRegister()
        {
            // Passing only Subroutine drops the default TemporaryManual register.
            var result = InitializedEngine(40, Subroutine).CompileConnections(new List<BlockGroup> { ThreeAdds() }, 20, 1);

            Assert.Equal(CompilationErrorType.DuplicateChainFailure, result.ErrorType);
        }

        [Fact]
        public void SubroutinesAreCompiledBeforeThePages()
        {
            // Page() is listed first, yet the subroutine's six values lead, so the order follows
            // IsSubroutine and not list position.
            var result = InitializedEngine().CompileConnections(new List<BlockGroup> { Page(), SubroutineGroup() }, 20, 1);

            Assert.Equal(new[] { 0xA1, 0x31, 0x11, 0x32, 0x33, 0xA2, 0x11, 0x31 }, result.CompiledConnectors.Take(8).Select(c => c.RegisterValue));
        }

        [Fact]
        public void TheFingerprintCoversTheScanTime()
        {
            // One engine makes both calls, so only the scan time, 1 versus 2, differs.
            var engine = InitializedEngine();

            Assert.NotEqual(
                engine.CompileConnections(new List<BlockGroup> { Page() }, 10, 1).Fingerprint,
                engine.CompileConnections(new List<BlockGroup> { Page() }, 10, 2).Fingerprint);
        }

        [Fact]
        public void AnOutputReachingABlockByTwoPathsFiresThatBlockOnce()
        {
            // A * (A + B): A feeds Add.in1 and Mul.in1, B feeds Add.in2, Add feeds Mul.in2, Mul feeds the output.
            var a = Place(In1, 1);
            var b = Place(In2, 2);
            var add = Place(Op, 3);
            var mul = Place(Mul, 4);
            var output = Place(Out, 5);
            var page = new BlockGroup
            {
                Blocks = { a, b, add, mul, output },
                Links = { Wire(a, add, 1), Wire(a, mul, 1), Wire(b, add, 2), Wire(add, mul, 2), Wire(mul, output, 1) }
            };
            var engine = InitializedEngine();

            var result = engine.CompileConnections(new List<BlockGroup> { page }, 10, 1);

            // Five links give ten connectors, so no link is compiled twice even though A feeds
            // both Add and Mul.
            Assert.Equal(10, result.CompiledConnectors.Count);
            // Exactly one pair carries Mul's output 0x53 to Out's input 0x41.
            Assert.Single(result.CompiledConnections, c => c.SourceOutput.RegisterValue == 0x53 && c.TargetInput.RegisterValue == 0x41);
            Assert.Single(engine.Decompile(ReadBack(result.CompiledConnectors), new List<SubroutinePortInfo>()).Groups);
        }
    }
}
