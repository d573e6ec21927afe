// Stand-in for the enumerations of the host application's libraries, which can't be had.
namespace DriveWorksEZ.Base.Enums
{
    public enum CompilationErrorType
    {
        Empty,
        DuplicateParameter,
        UnconnectedPort,
        CountOverLimit,
        DuplicateChainFailure,
        PortsUndone,
        Other
    }

    public enum SpecialConnectionType
    {
        SubroutineManual,
        TemporaryManual
    }
}

namespace DriveWorksEZ.Enums
{
    /// <summary>
    /// The stages of an upload; the plug-in declares an event for them and never raises it.
    /// </summary>
    public enum UploadStage
    {
    }
}
