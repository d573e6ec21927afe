/*
 * Checks what PreCompile reports for a UseOnce block placed twice and for a page with no blocks.
 */
using System.Collections.Generic;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;
using Xunit;
using static Compilation.Engine.Tests.TestLibrary;

namespace Compilation.Engine.Tests
{
    public class PreCompileTests
    {
        [Fact]
        public void AUseOnceBlockPlacedTwiceIsReportedAtItsLaterPlace()
        {
            var first = Page(1, 1);
            // Blocks[0] of each page is In1, numbered 1 and 5; Place copied UseOnce as false, so
            // the flag is set on the placed copies below.
            var second = Page(2, 5);
            ((BlockModel)first.Blocks[0]).UseOnce = true;
            ((BlockModel)second.Blocks[0]).UseOnce = true;

            var error = Assert.Single(InitializedEngine().PreCompile(new List<BlockGroup> { first, second }));

            Assert.Equal(CompilationErrorType.DuplicateParameter, error.Type);
            // The second placement, page 2 block 5, is the one reported; the first is not.
            Assert.Equal(2, error.PageNumber);
            Assert.Equal(5, error.BlockNumber);
        }

        [Fact]
        public void APageWithoutBlocksIsEmpty()
        {
            var error = Assert.Single(InitializedEngine().PreCompile(new List<BlockGroup> { new BlockGroup() }));

            Assert.Equal(CompilationErrorType.Empty, error.Type);
        }
    }
}
