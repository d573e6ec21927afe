using System.Collections.Generic;
using System.Linq;
using DriveWorksEZ.Base.Data;
using Xunit;
using static Compilation.Engine.Tests.TestLibrary;

namespace Compilation.Engine.Tests
{
    public class CompileTests
    {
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

            Assert.Equal(10, result.CompiledConnectors.Count);
            Assert.Single(result.CompiledConnections, c => c.SourceOutput.RegisterValue == 0x53 && c.TargetInput.RegisterValue == 0x41);
            Assert.Single(engine.Decompile(ReadBack(result.CompiledConnectors), new List<SubroutinePortInfo>()).Groups);
        }
    }
}
