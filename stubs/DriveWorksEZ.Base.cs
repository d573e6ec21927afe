// Stand-in for the host application's DriveWorksEZ.Base library, which can't be had:
// only the members that the plug-in, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Windows;
using DriveWorksEZ.Base.Data;
using DriveWorksEZ.Enums;

namespace DriveWorksEZ.Base
{
    /// <summary>
    /// The compiler plug-in as the host loads it.
    /// </summary>
    public interface ICompilationEngine
    {
        event EventHandler<double> UploadProgressChanged;
        event EventHandler<UploadStage> UploadDescriptionChanged;

        bool Initialize(IEnumerable<IBlock> templateBlocks, IEnumerable<ISpecialConnection> tempRegisters, IEnumerable<string> connectionParamIds);
        bool Deinitialize();
        IEnumerable<CompilationError> PreCompile(List<BlockGroup> blockGroups);
        CompilationResult CompileConnections(List<BlockGroup> blockGroups, int maxConnections, int selectedScanTime);
        UploadedProgram Decompile(List<UploadedConnector> connectors, List<SubroutinePortInfo> availableSubroutines);
    }

    /// <summary>
    /// A block of the block library, or a block placed in a block group.
    /// </summary>
    public interface IBlock
    {
        int Id { get; }
        int Number { get; }
        string DisplayName { get; }
        bool UseOnce { get; }
        Point Position { get; }
        IEnumerable<IPort> Ports { get; }
    }

    /// <summary>
    /// A port of a block; its value is the drive register it stands for.
    /// </summary>
    public interface IPort
    {
        int Id { get; }
        PortType Type { get; }
        int Number { get; }
        int Value { get; }
        string Description { get; }
    }

    public enum PortType
    {
        Input,
        Output
    }

    public static class PortTypeExtensions
    {
        public static bool IsInputPort(this PortType type) => type == PortType.Input;

        public static bool IsOutputPort(this PortType type) => type == PortType.Output;
    }

    public static class Directories
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string GetAppDirectoryPath() => AppDomain.CurrentDomain.BaseDirectory;
    }
}
