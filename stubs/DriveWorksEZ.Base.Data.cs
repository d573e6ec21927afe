// Stand-in for the host application's DriveWorksEZ.Base.Data library, which can't be had:
// only the members that the plug-in, the example and the tests use.
using System.Collections.Generic;
using System.Linq;
using DriveWorksEZ.Base.Enums;

namespace DriveWorksEZ.Base.Data
{
    /// <summary>
    /// A block of a decompiled group.
    /// </summary>
    public interface IBaseBlock
    {
        int Id { get; }
        int Number { get; }
    }

    /// <summary>
    /// A link of a decompiled group, between block numbers.
    /// </summary>
    public interface IBlockLinkInfo
    {
        int SourceBlockNumber { get; }
        int SourcePortId { get; }
        int TargetBlockNumber { get; }
        int TargetPortId { get; }
    }

    /// <summary>
    /// A link that the user drew from an output port to an input port.
    /// </summary>
    public interface IBlockLink
    {
        IBlock SourceBlock { get; }
        IPort SourcePort { get; }
        IBlock TargetBlock { get; }
        IPort TargetPort { get; }
    }

    /// <summary>
    /// A drive register that is written through one value and read through another.
    /// </summary>
    public interface ISpecialConnection
    {
        int Id { get; }
        SpecialConnectionType Type { get; }
        int ReadValue { get; }
        int WriteValue { get; }
    }

    /// <summary>
    /// A page or a subroutine of the user's program.
    /// </summary>
    public class BlockGroup
    {
        public List<IBlock> Blocks { get; set; } = new List<IBlock>();
        public List<IBlockLink> Links { get; set; } = new List<IBlockLink>();
        public int PageNumber { get; set; }
        public bool IsSubroutine { get; set; }
    }

    public class CompilationError
    {
        public CompilationError(CompilationErrorType type, string description)
        {
            Type = type;
            Description = description;
        }

        public CompilationError(int pageNumber, int blockNumber, CompilationErrorType type, string description)
            : this(type, description)
        {
            PageNumber = pageNumber;
            BlockNumber = blockNumber;
        }

        public CompilationErrorType Type { get; }
        public int PageNumber { get; }
        public int BlockNumber { get; }
        public string Description { get; }
    }

    public class CompilationResult
    {
        public CompilationResult(CompilationErrorType errorType, List<CompiledConnector> compiledConnectors)
        {
            ErrorType = errorType;
            CompiledConnectors = compiledConnectors;
        }

        public CompilationResult(List<CompiledConnector> compiledConnectors, List<CompiledConnection> compiledConnections, List<CompiledConnection> temporaryRegisterConnections, byte[] fingerprint)
        {
            CompiledConnectors = compiledConnectors;
            CompiledConnections = compiledConnections;
            TemporaryRegisterConnections = temporaryRegisterConnections;
            Fingerprint = fingerprint;
        }

        /// <summary>
        /// The error, or null when the program compiled.
        /// </summary>
        public CompilationErrorType? ErrorType { get; }
        public List<CompiledConnector> CompiledConnectors { get; }
        public List<CompiledConnection> CompiledConnections { get; }
        public List<CompiledConnection> TemporaryRegisterConnections { get; }
        public byte[] Fingerprint { get; }
    }

    /// <summary>
    /// One register value written on one connection parameter of the drive.
    /// </summary>
    public class CompiledConnector
    {
        public CompiledConnector(int connectionNumber, string parameterId, int registerValue, string registerDescription, int blockId, int blockNumber, int portId)
        {
            ConnectionNumber = connectionNumber;
            ParameterId = parameterId;
            RegisterValue = registerValue;
            RegisterDescription = registerDescription;
            BlockId = blockId;
            BlockNumber = blockNumber;
            PortId = portId;
        }

        public int ConnectionNumber { get; set; }
        public string ParameterId { get; set; }
        public int RegisterValue { get; }
        public string RegisterDescription { get; }
        public int BlockId { get; }
        public int BlockNumber { get; }
        public int PortId { get; }
    }

    /// <summary>
    /// A source and a target connector, and the user's link that they stand for.
    /// </summary>
    public class CompiledConnection
    {
        public CompiledConnection(CompiledConnector sourceOutput, CompiledConnector targetInput, IBlockLink blockLink)
        {
            SourceOutput = sourceOutput;
            TargetInput = targetInput;
            BlockLink = blockLink;
        }

        public CompiledConnector SourceOutput { get; }
        public CompiledConnector TargetInput { get; }
        public IBlockLink BlockLink { get; }
    }

    /// <summary>
    /// A connection parameter's value as read back from the drive; the parameter id is not kept.
    /// </summary>
    public class UploadedConnector
    {
        public UploadedConnector(string parameterId, int connectionNumber, int value)
        {
            ConnectionNumber = connectionNumber;
            Value = value;
        }

        public int ConnectionNumber { get; }
        public int Value { get; }
    }

    public class UploadedConnection
    {
        public UploadedConnection(UploadedConnector sourceOutput, UploadedConnector targetInput)
        {
            SourceOutput = sourceOutput;
            TargetInput = targetInput;
        }

        public UploadedConnector SourceOutput { get; }
        public UploadedConnector TargetInput { get; }
    }

    public class UploadedProgram
    {
        public List<UploadedConnection> Connections { get; } = new List<UploadedConnection>();
        public List<UploadedGroup> Groups { get; set; } = new List<UploadedGroup>();
        public List<CompilationError> Errors { get; } = new List<CompilationError>();
    }

    /// <summary>
    /// A decompiled group; keeps its own copies of the blocks and links it is given.
    /// </summary>
    public class UploadedGroup
    {
        public UploadedGroup(IEnumerable<IBaseBlock> blocks, IEnumerable<IBlockLinkInfo> links, bool isSubroutineGroup, List<UploadedSubGroup> uploadedSubGroups)
        {
            Blocks = blocks.ToList();
            Links = links.ToList();
            IsSubroutineGroup = isSubroutineGroup;
            UploadedSubGroups = uploadedSubGroups ?? new List<UploadedSubGroup>();
        }

        public List<IBaseBlock> Blocks { get; }
        public List<IBlockLinkInfo> Links { get; }
        public bool IsSubroutineGroup { get; }
        public List<UploadedSubGroup> UploadedSubGroups { get; }
    }

    /// <summary>
    /// One of the groups that were combined into a decompiled group, numbered from 1; its links are not kept.
    /// </summary>
    public class UploadedSubGroup
    {
        public UploadedSubGroup(IEnumerable<IBaseBlock> blocks, IEnumerable<IBlockLinkInfo> links, int index)
        {
            Blocks = blocks.ToList();
            Index = index;
        }

        public List<IBaseBlock> Blocks { get; }
        public int Index { get; }
    }

    /// <summary>
    /// A subroutine as a block: its id, the port its callers read and the port it writes inside.
    /// </summary>
    public class SubroutinePortInfo
    {
        public int Id { get; set; }
        public IPort ExternalOutputPort { get; set; }
        public IPort InternalOutputPort { get; set; }
    }
}
