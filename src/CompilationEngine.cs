using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DmcLib.Logging;
using DriveWorksEZ.Base;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Base.Enums;
using DriveWorksEZ.Enums;

namespace Compilation.Engine
{
    public class CompilationEngine : ICompilationEngine
    {
        private ReferenceBlocks referenceBlocks;

        private List<ISpecialConnection> specialConnections;
        private List<ISpecialConnection> subRoutineRegisters;
        /// <summary>
        /// Subset with type TemporaryManual. RectifyDuplicateBlocks takes one register from it, in
        /// list order, for each entry in temporaryRegisterPortInfo.
        /// </summary>
        private List<ISpecialConnection> temporaryRegisters;

        /// <summary>
        /// Per-group list, cleared in CompileBlockGroup. ProcessChain adds an entry when a template
        /// port is reused, RectifyDuplicateBlocks fills in its connected block and port, and
        /// CompileBlockGroup reads it to find temporary register links.
        /// </summary>
        private readonly List<PortInfo> temporaryRegisterPortInfo = new List<PortInfo>();

        /// <summary>
        /// Indexed by connection number minus one, so its count caps the total number of connectors
        /// across all groups (for example 40 IDs allow connection numbers 1 to 40).
        /// </summary>
        private List<string> connectionParameterIds;

        public event EventHandler<double> UploadProgressChanged;
        public event EventHandler<UploadStage> UploadDescriptionChanged;

        /// <summary>
        /// Copies the inputs into lists once, so later calls do not re-enumerate the caller's
        /// sequences; always returns true.
        /// </summary>
        public bool Initialize(IEnumerable<IBlock> templateBlocks, IEnumerable<ISpecialConnection> tempRegisters, IEnumerable<string> connectionParamIds)
        {
            referenceBlocks = new ReferenceBlocks(templateBlocks);

            specialConnections = tempRegisters.ToList();
            // Connections of any other type stay only in specialConnections.
            subRoutineRegisters = specialConnections.Where(t => t.Type == SpecialConnectionType.SubroutineManual).ToList();
            temporaryRegisters = specialConnections.Where(t => t.Type == SpecialConnectionType.TemporaryManual).ToList();

            connectionParameterIds = connectionParamIds.ToList();

            return true;
        }

        public bool Deinitialize()
        {
            referenceBlocks = null;
            specialConnections = null;
            subRoutineRegisters = null;
            temporaryRegisters = null;
            connectionParameterIds = null;

            return true;
        }

        /// <summary>
        /// Builds a fresh block map per group, separate from the ones used when compiling, and
        /// collects every problem rather than stopping at the first one; an empty result means the
        /// design passed these checks.
        /// </summary>
        public IEnumerable<CompilationError> PreCompile(List<BlockGroup> blockGroups)
        {
            var errors = new List<CompilationError>();

            var blockMaps = new List<List<Block>>();

            foreach (var blockGroup in blockGroups)
            {
                blockMaps.Add(GetBlockMap(blockGroup.Blocks, blockGroup.Links, blockGroup.PageNumber));
            }

            // The Empty error is added only when every group has no blocks at all; one non-empty
            // group is enough to skip it.
            var containsBlocks = false;
            foreach (var blockMap in blockMaps)
            {
                if (blockMap.Any())
                {
                    containsBlocks = true;
                    break;
                }
            }

            if (!containsBlocks)
            {
                errors.Add(new CompilationError(CompilationErrorType.Empty, string.Empty));
            }

            //// one only parameter check

            var blocksWithUseOnce = blockMaps.SelectMany(bm => bm).Where(b => b.UseOnce).ToList();

            // Grouping is by block Id across all pages, so two UseOnce blocks with the same Id on
            // different pages still count as a duplicate.
            var duplicateOneOnlyParameter = blocksWithUseOnce.GroupBy(b => b.Id).Any(g => g.Count() > 1);

            if (duplicateOneOnlyParameter)
            {
                foreach (var duplicateGroup in blocksWithUseOnce.GroupBy(b => b.Id).Where(g => g.Count() > 1))
                {
                    // One error per duplicated Id, reported at the last block of that group in
                    // page order; earlier copies get no error of their own.
                    var errorBlock = duplicateGroup.Last();

                    errors.Add(new CompilationError(errorBlock.PageNumber, errorBlock.Number, CompilationErrorType.DuplicateParameter, errorBlock.DisplayName));
                }
            }

            //// unused port check

            foreach (var blockMap in blockMaps)
            {
                // A block is flagged if its output has no links or any single input has none; null
                // port lists (no output or no inputs) are skipped, not treated as unconnected.
                var unusedBlocks = blockMap.Where(
                    b =>
                        ((b.OutputPort != null) && (b.OutputPort.ConnectedPorts.Count == 0)) ||
                        ((b.InputPorts != null) && b.InputPorts.Any(ip => ip.ConnectedPorts.Count == 0))).ToList();

                foreach (var unusedBlock in unusedBlocks)
                {
                    errors.Add(new CompilationError(unusedBlock.PageNumber, unusedBlock.Number, CompilationErrorType.UnconnectedPort, unusedBlock.DisplayName));
                }
            }

            return errors;
        }

        /// <summary>
        /// Subroutine groups are compiled before main groups so their connectors take the lowest
        /// connection numbers. The first group that fails ends the call with that group's error,
        /// and connectors already added stay in the shared list.
        /// </summary>
        public CompilationResult CompileConnections(List<BlockGroup> blockGroups, int maxConnections, int selectedScanTime)
        {
            var compiledConnectors = new List<CompiledConnector>();
            var compiledConnections = new List<CompiledConnection>();
            var tempRegisterConnections = new List<CompiledConnection>();

            foreach (var blockGroup in blockGroups.Where(g => g.IsSubroutine))
            {
                var compilationResult = CompileBlockGroup(blockGroup, compiledConnectors, compiledConnections, tempRegisterConnections);
                if (compilationResult != null)
                {
                    return compilationResult;
                }
            }

            foreach (var blockGroup in blockGroups.Where(g => !g.IsSubroutine))
            {
                var compilationResult = CompileBlockGroup(blockGroup, compiledConnectors, compiledConnections, tempRegisterConnections);
                if (compilationResult != null)
                {
                    return compilationResult;
                }
            }

            // Connectors come in source/target pairs, so the limit is checked on pairs with
            // integer division; 41 connectors count as 20 connections.
            if ((compiledConnectors.Count / 2) > maxConnections)
            {
                return new CompilationResult(CompilationErrorType.CountOverLimit, compiledConnectors);
            }

            byte[] fingerprint;

            // The MD5 digest covers the scan time bytes followed by each connector's register
            // value bytes in compiled order, so a change to either, or a reordering, gives a
            // different fingerprint.
            using (var md5 = MD5.Create())
            {
                var scanTimeBytes = BitConverter.GetBytes(selectedScanTime);
                var connectionValueBytes = compiledConnectors.SelectMany(conn => BitConverter.GetBytes(conn.RegisterValue)).ToArray();
                var byteArray = new List<byte>();

                byteArray.AddRange(scanTimeBytes);
                byteArray.AddRange(connectionValueBytes);

                fingerprint = md5.ComputeHash(byteArray.ToArray());
            }

            return new CompilationResult(compiledConnectors, compiledConnections, tempRegisterConnections, fingerprint);
        }

        public UploadedProgram Decompile(List<UploadedConnector> connectors, List<SubroutinePortInfo> availableSubroutines)
        {
            referenceBlocks.ClearAllReferencePorts();

            var decompilationEngine = new DecompilationEngine(referenceBlocks, availableSubroutines, subRoutineRegisters, temporaryRegisters);
            decompilationEngine.SetupConnections(connectors);

            return decompilationEngine.Decompile();
        }

        #region Compilation Routine

        /// <summary>
        /// Returns null on success and appends this group's connectors to compiledConnectors; on
        /// failure it returns an error result and leaves the shared lists without this group's
        /// connectors.
        /// </summary>
        private CompilationResult CompileBlockGroup(BlockGroup blockGroup, List<CompiledConnector> compiledConnectors, List<CompiledConnection> compiledConnections, List<CompiledConnection> tempRegisterConnections)
        {
            var blockMap = GetBlockMap(blockGroup.Blocks, blockGroup.Links, blockGroup.PageNumber);

            // Both reset per group because they hold block numbers that only mean something within
            // one page.
            referenceBlocks.ClearAllReferencePorts();
            temporaryRegisterPortInfo.Clear();

            try
            {
                var blockChains = GetBlockChains(blockMap);

                var groupCompiledConnectors = new List<CompiledConnector>();

                foreach (var blockChain in blockChains)
                {
                    // The chain list starts with its output block, so this picks that block.
                    var outputBlock = blockChain.FirstOrDefault(b => b.Type == BlockType.Output);

                    // The start number counts connectors from earlier groups and earlier chains of
                    // this group; e.g. 6 earlier connectors plus 4 from the first chain make the
                    // next chain's first connector number 11.
                    groupCompiledConnectors.AddRange(ProcessChain(outputBlock, compiledConnectors.Count + groupCompiledConnectors.Count));
                }

                // A null result means there were more reused ports than temporary registers
                // available.
                groupCompiledConnectors = RectifyDuplicateBlocks(groupCompiledConnectors);

                if (groupCompiledConnectors == null)
                {
                    return new CompilationResult(CompilationErrorType.DuplicateChainFailure, null);
                }

                // Parameter IDs are re-read after renumbering, because insertions in
                // RectifyDuplicateBlocks shifted connection numbers.
                groupCompiledConnectors = ReassignConnectionParameters(groupCompiledConnectors);

                if (groupCompiledConnectors == null)
                {
                    return new CompilationResult(CompilationErrorType.CountOverLimit, null);
                }

                groupCompiledConnectors = groupCompiledConnectors.OrderBy(c => c.ConnectionNumber).ToList();

                // Connectors at positions 2i and 2i+1 form one connection: source output first,
                // target input second.
                var groupCompiledCount = groupCompiledConnectors.Count / 2;

                for (var i = 0; i < groupCompiledCount; i++)
                {
                    // A link matches only when both block Ids and both block numbers agree. Pairs
                    // built around temporary registers carry block Id 0, so they fall through to
                    // the branch below.
                    var blockLink = blockGroup.Links.FirstOrDefault(l =>
                        l.SourceBlock.Id == groupCompiledConnectors[2 * i].BlockId &&
                        l.TargetBlock.Id == groupCompiledConnectors[2 * i + 1].BlockId &&
                        l.SourceBlock.Number == groupCompiledConnectors[2 * i].BlockNumber &&
                        l.TargetBlock.Number == groupCompiledConnectors[2 * i + 1].BlockNumber);

                    if (blockLink != null)
                    {
                        compiledConnections.Add(new CompiledConnection(
                            groupCompiledConnectors[2 * i],
                            groupCompiledConnectors[2 * i + 1],
                            blockLink));
                    }
                    else if (groupCompiledConnectors[2 * i + 1].BlockId == 0)
                    {
                        // Is a temp register.

                        var sourceConnector = groupCompiledConnectors[2 * i];
                        // A write connector was placed where the original target stood, so its
                        // source is still the real output recorded in the PortInfo entry during
                        // rectification.
                        var targetConnector = groupCompiledConnectors[2 * i + 1];

                        // Matched on the source block and port that RectifyDuplicateBlocks stored
                        // in the entry.
                        var tempPort = temporaryRegisterPortInfo.FirstOrDefault(p =>
                            p.ConnectedBlockNumber == sourceConnector.BlockNumber &&
                            p.ConnectedPortId == sourceConnector.PortId);

                        if (tempPort != null)
                        {
                            // Finds the editor link from the source block to the block whose input
                            // was redirected, matching on block numbers only; read pairs (source
                            // Id 0, real target) match neither branch and get no
                            // CompiledConnection.
                            var temporaryRegisterLink = blockGroup.Links.FirstOrDefault(l => l.SourceBlock.Number == tempPort.ConnectedBlockNumber && l.TargetBlock.Number == tempPort.BlockNumber);

                            tempRegisterConnections.Add(new CompiledConnection(
                                sourceConnector,
                                targetConnector,
                                temporaryRegisterLink));
                        }
                    }
                }

                // Appended only after the whole group succeeds, so the next group's numbering
                // starts after these connectors.
                compiledConnectors.AddRange(groupCompiledConnectors);
            }
            catch (ApplicationException)
            {
                // ProcessChain throws ApplicationException when connection parameter IDs run out;
                // that case is reported as PortsUndone.
                return new CompilationResult(CompilationErrorType.PortsUndone, null);
            }

            return null;
        }

        /// <summary>
        /// For each reused port, the direct link into that input is rerouted through a temporary
        /// register. The target connector becomes a register write. A register read followed by the
        /// original input connector is inserted just before the block's own output connector, so
        /// the value is read back before that block runs.
        /// </summary>
        private List<CompiledConnector> RectifyDuplicateBlocks(List<CompiledConnector> compiledConnectors)
        {
            // One enumerator across the loop, so each PortInfo entry gets the next register in
            // list order.
            var registerEnumerator = temporaryRegisters.GetEnumerator();

            foreach (var portInfo in temporaryRegisterPortInfo)
            {
                registerEnumerator.MoveNext();

                var temporaryRegisterBlock = registerEnumerator.Current;

                // Once the list is exhausted Current is null for these reference items, and the
                // whole group fails.
                if (temporaryRegisterBlock == null)
                {
                    return null;
                }

                // Finds the target connector of the connection feeding the reused input, by block
                // number and port Id.
                var inputConnector = compiledConnectors.FirstOrDefault(c => (c.BlockNumber == portInfo.BlockNumber) && (c.PortId == portInfo.PortId));

                if (inputConnector != null)
                {
                    var index = compiledConnectors.IndexOf(inputConnector);

                    // The connector just before the target is its paired source; recording it lets
                    // CompileBlockGroup match the write pair later.
                    portInfo.ConnectedPortId = compiledConnectors[index - 1].PortId;
                    portInfo.ConnectedBlockNumber = compiledConnectors[index - 1].BlockNumber;

                    // Block Id, number and port are zero; CompileBlockGroup relies on block Id 0
                    // to recognise this write. The connection number is provisional because
                    // renumbering below overwrites it.
                    compiledConnectors[index] = new CompiledConnector(
                        inputConnector.ConnectionNumber - 1,
                        connectionParameterIds[inputConnector.ConnectionNumber - 1],
                        temporaryRegisterBlock.WriteValue,
                        $"Temporary Register {temporaryRegisterBlock.Id} Write",
                        0,
                        0,
                        0);

                    // Looks up the template block by Id to learn its output port Id.
                    var referencedBlock = referenceBlocks.GetReferenceBlock(inputConnector.BlockId);

                    if (referencedBlock != null)
                    {
                        // Locates the connector where this block instance's output is the source.
                        var compiledConnector = compiledConnectors.FirstOrDefault(
                            c => c.BlockNumber == inputConnector.BlockNumber && c.PortId == referencedBlock.OutputPort.Id);

                        if (compiledConnector != null)
                        {
                            index = compiledConnectors.IndexOf(compiledConnector);

                            // Insert places the read at index and the original input at index+1,
                            // pushing the output connector back by two so that the pair comes
                            // first.
                            compiledConnectors.Insert(
                                index,
                                new CompiledConnector(
                                    compiledConnector.ConnectionNumber - 1,
                                    connectionParameterIds[compiledConnector.ConnectionNumber - 1],
                                    temporaryRegisterBlock.ReadValue,
                                    $"Temporary Register {temporaryRegisterBlock.Id} Read",
                                    0,
                                    0,
                                    0));

                            compiledConnectors.Insert(index + 1, inputConnector);
                        }
                    }
                }
            }

            //// Fix connection number.

            var usedNumbers = compiledConnectors.Select(c => c.ConnectionNumber).ToList();

            // Renumbering starts from the smallest number present so the group keeps its offset
            // after earlier groups. For example, six connectors with smallest number 5 become 5
            // through 10 in list order.
            var number = usedNumbers.Any() ? usedNumbers.Min() : 0;

            for (var i = 0; i < compiledConnectors.Count; i++)
            {
                compiledConnectors[i].ConnectionNumber = number;
                number++;
            }

            return compiledConnectors;
        }

        /// <summary>
        /// Iterates over the chain's blocks until the last block is found, starting at the output block.
        /// Then the block is processed and the collection of compiled connections is returned
        /// upward with each previous block processed and added to the collection.
        /// </summary>
        /// <param name="perspectiveBlock">
        /// The output block of a chain.
        /// </param>
        /// <param name="currentNumberOfCompiledConnections">
        /// Incremental counter for connections.
        /// Used to dynamically assign received connections.
        /// </param>
        /// <returns>
        /// The full map of compiled connections.
        /// </returns>
        private List<CompiledConnector> ProcessChain(Block perspectiveBlock, int currentNumberOfCompiledConnections)
        {
            var compiledConnections = new List<CompiledConnector>();

            // Already processed blocks return an empty list, so a block reached by several paths
            // is compiled once.
            if (!perspectiveBlock.IsProcessed)
            {
                // A block with no inputs, or with all inputs already fed, can emit its output
                // connections; otherwise the else branch first processes its upstream branch.
                if (perspectiveBlock.InputPorts == null ||
                    perspectiveBlock.InputPorts.All(p => p.IsProcessed))
                {
                    // Clears this template's reference port marks before its outgoing ports are
                    // marked below.
                    referenceBlocks.ClearReferencePorts(perspectiveBlock.Id);

                    var connectedPorts = perspectiveBlock.OutputPort.ConnectedPorts;

                    perspectiveBlock.OutputPort.IsProcessed = true;

                    // Targets whose block has no output port are ordered first, as true sorts
                    // above false in descending order.
                    foreach (var port in connectedPorts.OrderByDescending(e => e?.AssociatedBlock?.OutputPort == null))
                    {
                        // Only in this if statement can a connection be compiled.

                        if (connectionParameterIds.Count >= currentNumberOfCompiledConnections + 2)
                        {
                            // Pre-increment makes numbers one-based and the ID index number minus
                            // one; with current 4, this source gets number 5 and ID index 4, and
                            // the target below gets 6 and index 5.
                            compiledConnections.Add(new CompiledConnector(
                                ++currentNumberOfCompiledConnections,
                                connectionParameterIds[currentNumberOfCompiledConnections - 1],
                                perspectiveBlock.OutputPort.Value,
                                perspectiveBlock.OutputPort.Description,
                                perspectiveBlock.OutputPort.AssociatedBlock.Id,
                                perspectiveBlock.OutputPort.AssociatedBlock.Number,
                                perspectiveBlock.OutputPort.Id));

                            // Target half of the pair: the connected input port on the downstream
                            // block.
                            compiledConnections.Add(new CompiledConnector(
                                ++currentNumberOfCompiledConnections,
                                connectionParameterIds[currentNumberOfCompiledConnections - 1],
                                port.Value,
                                port.Description,
                                port.AssociatedBlock.Id,
                                port.AssociatedBlock.Number,
                                port.Id));
                        }
                        else
                        {
                            // The check above requires two free IDs; e.g. with 10 IDs and current
                            // 9 there is room for only one, so compiling stops here.
                            throw new ApplicationException("Database does not contain enough connection parameters for this program.");
                        }

                        // Marking the input processed is what lets the downstream block later pass
                        // the all-inputs check.
                        port.IsProcessed = true;

                        // A non-null block number means this template port was already marked by
                        // another block instance, so this input is recorded to go through a
                        // temporary register.
                        int? referencedBlockNumber = referenceBlocks.GetUsedPortBlockNumber(port.AssociatedBlock.Id, port.Id);
                        if (referencedBlockNumber != null)
                        {
                            // This is a temporary register.
                            temporaryRegisterPortInfo.Add(new PortInfo((int)referencedBlockNumber, port.Id));
                        }

                        // This is an optimization process to reduce the total amount of connections.

                        referenceBlocks.MarkUsedReferencePort(
                            port.AssociatedBlock.Id,
                            port.AssociatedBlock.Number,
                            port.Id);
                    }

                    // Each downstream block starts from the same counter value passed by value, so
                    // numbers may repeat across siblings; RectifyDuplicateBlocks later renumbers
                    // by list position.
                    foreach (var connectedPort in connectedPorts)
                    {
                        compiledConnections.AddRange(ProcessChain(connectedPort.AssociatedBlock, currentNumberOfCompiledConnections));
                    }
                }
                else
                {
                    // Starts from the unprocessed upstream block with the highest NLevel, the
                    // deepest one, so its output is compiled first. Processing then flows
                    // downstream from there rather than returning to this block.
                    var unprocessedBranch = GetUnprocessedBranch(perspectiveBlock);
                    // Max throws if every branch block is already processed.
                    var highestNLevel = unprocessedBranch.Where(b => !b.IsProcessed).Select(b => b.NLevel).Max();

                    compiledConnections.AddRange(ProcessChain(unprocessedBranch.First(b => !b.IsProcessed && (b.NLevel == highestNLevel)), currentNumberOfCompiledConnections));
                }
            }

            return compiledConnections;
        }

        /// <summary>
        /// Collects all blocks upstream of this block's unprocessed inputs, recursing through every
        /// upstream block's still-unprocessed inputs; Input blocks end the walk. Blocks reachable
        /// by several paths appear more than once.
        /// </summary>
        private List<Block> GetUnprocessedBranch(Block perspectiveBlock)
        {
            var branch = new List<Block>();

            if (perspectiveBlock.Type != BlockType.Input)
            {
                foreach (var port in perspectiveBlock.InputPorts.Where(p => !p.IsProcessed).OrderBy(p => p.Number))
                {
                    foreach (var connectedPort in port.ConnectedPorts)
                    {
                        branch.Add(connectedPort.AssociatedBlock);
                    }
                }
            }

            // Iterates over a snapshot because recursion results are appended to the same list.
            foreach (var block in branch.ToList())
            {
                branch.AddRange(GetUnprocessedBranch(block));
            }

            return branch;
        }

        /// <summary>
        /// One chain per output block, ordered top to bottom by Y position, which fixes the order
        /// chains are compiled and numbered.
        /// </summary>
        private List<List<Block>> GetBlockChains(List<Block> blockMap)
        {
            var blockChains = new List<List<Block>>();

            // Ordering is lazy, evaluated once by the foreach below.
            var outputBlocks = blockMap.Where(b => b.Type == BlockType.Output).OrderBy(b => b.Position.Y);

            foreach (var outputBlock in outputBlocks)
            {
                var blockChain = new List<Block> { outputBlock };

                blockChain.AddRange(BuildBlockChain(outputBlock));

                blockChains.Add(blockChain);
            }

            return blockChains;
        }

        /// <summary>
        /// Recursively looks at each block's input ports and fills the output block's input ports bottom up style with the connected blocks.
        /// </summary>
        /// <param name="perspectiveBlock">
        /// The current input block to find blocks on.
        /// </param>
        /// <param name="nLevel">
        /// How many blocks in between the perspective block and the output block.
        /// Used for establishing a sorted order to process blocks in.
        /// </param>
        /// <returns>
        /// The full list of blocks in the chain.
        /// </returns>
        private List<Block> BuildBlockChain(Block perspectiveBlock, int nLevel = 0)
        {
            var blockChain = new List<Block>();

            // Input blocks have no upstream and end recursion; a non-Input block with null
            // InputPorts would throw here.
            if (perspectiveBlock.Type != BlockType.Input)
            {
                foreach (var port in perspectiveBlock.InputPorts.OrderBy(p => p.Number))
                {
                    foreach (var connectedPort in port.ConnectedPorts)
                    {
                        var associatedBlock = connectedPort.AssociatedBlock;

                        // Only Oper blocks get an NLevel. A block reachable at several depths
                        // keeps the level from its last visit, because deeper recursion runs after
                        // the direct neighbours are labelled.
                        if (associatedBlock.Type == BlockType.Oper)
                        {
                            associatedBlock.NLevel = nLevel;
                        }

                        blockChain.Add(associatedBlock);
                    }
                }
            }

            // A snapshot again, so blocks appended by recursion are not iterated twice; a shared
            // upstream block is included once per path.
            foreach (var block in blockChain.ToList())
            {
                blockChain.AddRange(BuildBlockChain(block, nLevel + 1));
            }

            return blockChain;
        }

        /// <summary>
        /// The result is a graph in which each linked port holds its peer in ConnectedPorts in both
        /// directions. A block without inputs keeps InputPorts null rather than an empty list,
        /// which the null checks elsewhere depend on.
        /// </summary>
        private List<Block> GetBlockMap(IEnumerable<IBlock> blockModels, IEnumerable<IBlockLink> linkModels, int pageNumber)
        {
            var blockMap = new List<Block>();

            foreach (var blockModel in blockModels)
            {
                var block = new Block(blockModel.Id, blockModel.Number, blockModel.DisplayName, blockModel.UseOnce, blockModel.Position, pageNumber);

                // Only the first output-typed port is kept; further output ports on the model are
                // ignored.
                var outputPortModel = blockModel.Ports.FirstOrDefault(p => p.Type.IsOutputPort());

                if (outputPortModel != null)
                {
                    block.OutputPort = new Port(outputPortModel.Id, outputPortModel.Type, outputPortModel.Number, outputPortModel.Value, outputPortModel.Description, block);
                }

                var inputModels = blockModel.Ports.Where(p => p.Type.IsInputPort()).ToList();

                if (inputModels.Any())
                {
                    block.InputPorts = new List<Port>();

                    foreach (var inputModel in inputModels)
                    {
                        block.InputPorts.Add(new Port(inputModel.Id, inputModel.Type, inputModel.Number, inputModel.Value, inputModel.Description, block));
                    }
                }

                blockMap.Add(block);
            }

            foreach (var link in linkModels)
            {
                // The source must match port Id, block Id and block number, so two instances of
                // one template are told apart by number.
                var fromPort = blockMap.FirstOrDefault(b =>
                    b.OutputPort?.Id == link.SourcePort.Id && b.Id == link.SourceBlock.Id && b.Number == link.SourceBlock.Number)?.OutputPort;

                // If either end cannot be resolved the link is skipped silently and the ports stay
                // unconnected, which PreCompile then reports.
                var toPort = blockMap.FirstOrDefault(b => b.Id == link.TargetBlock.Id && b.Number == link.TargetBlock.Number)?.InputPorts
                    .FirstOrDefault(p => p.Id == link.TargetPort.Id);

                // Links are added on both ends so traversal works upstream through inputs and
                // downstream through outputs.
                if ((fromPort != null) && (toPort != null))
                {
                    fromPort.ConnectedPorts.Add(toPort);
                    toPort.ConnectedPorts.Add(fromPort);
                }
            }

            return blockMap;
        }

        /// <summary>
        /// Writes one console line per NLevel from the lowest to the highest, including levels with
        /// zero blocks; an empty list makes Min throw.
        /// </summary>
        private void PrintNLevelDistribution(List<Block> blockChain)
        {
            var numbers = blockChain.Select(b => b.NLevel).ToList();

            var min = numbers.Min();
            var max = numbers.Max();

            // Loops over every integer in range, so gaps in the levels print a count of 0.
            for (var i = min; i <= max; i++)
            {
                Console.WriteLine("{0} blocks with nLevel {1}", numbers.Count(n => (n.Equals(i))), i);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when any connector's number exceeds the available IDs;
        /// otherwise it updates each connector in place.
        /// </summary>
        private List<CompiledConnector> ReassignConnectionParameters(List<CompiledConnector> compiledConnectors)
        {
            foreach (var compiledConnector in compiledConnectors)
            {
                // Numbers are one-based, so a number equal to the count still maps to the last ID.
                if (compiledConnector.ConnectionNumber > connectionParameterIds.Count)
                {
                    // Out of connection parameter IDs to be able to make this many connections.

                    return null;
                }

                compiledConnector.ParameterId = connectionParameterIds[compiledConnector.ConnectionNumber - 1];
            }

            return compiledConnectors;
        }

        /// <summary>
        /// Dumps the connectors to a CSV file in the app directory, with the suffix number in the
        /// file name so several dumps can coexist.
        /// </summary>
        private void PrintCompiledConnections(List<CompiledConnector> compiledConnectors, int number = 1)
        {
            // Save the file here for debugging.

            var filePath = Path.Combine(Directories.GetAppDirectoryPath(), "CompiledConnections" + number + ".csv");

            var csvBuilder = new StringBuilder();

            var index = 1;
            foreach (var connection in compiledConnectors)
            {
                // The first column holds constructor-style text; the literal always contains
                // quotes and commas, so the two checks below always double its quotes and wrap it
                // in quotes.
                var sqlWrite = string.Concat("new UploadedConnector(\"", connection.ParameterId, "\", ", index, ", ", connection.RegisterValue, "),");
                if (sqlWrite.Contains("\""))
                {
                    sqlWrite = sqlWrite.Replace("\"", "\"\"");
                }

                if (sqlWrite.Contains(","))
                {
                    sqlWrite = string.Format("\"{0}\"", sqlWrite);
                }

                if (sqlWrite.Contains(Environment.NewLine))
                {
                    sqlWrite = string.Format("\"{0}\"", sqlWrite);
                }

                // Columns after the first are unescaped: connection number, parameter ID, register
                // value in hex with an h suffix and in decimal, description, block Id, block
                // number and port Id.
                csvBuilder.Append(
                    $"{sqlWrite},Connection {connection.ConnectionNumber},{connection.ParameterId},{connection.RegisterValue.ToString("X")}h,{connection.RegisterValue},{connection.RegisterDescription},{connection.BlockId},{connection.BlockNumber},{connection.PortId}{Environment.NewLine}");

                index++;
            }

            try
            {
                // A write failure is logged and swallowed so the debug dump never interrupts
                // compiling.
                File.WriteAllText(filePath, csvBuilder.ToString());
            }
            catch (Exception ex)
            {
                EventLog.LogError("Failed to write compiled connections to debug file. Exception: {0}", ex);
            }
        }

        #endregion Compilation Routine
    }
}
