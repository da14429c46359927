namespace GalbeLix.Core.Commands;

/// <summary>What a command's input handler tells the engine: keep it active, it ended, it was cancelled,
/// or it chained into another command while staying active.</summary>
public enum CommandResult
{
    Continue,
    Completed,
    Cancelled,
    Chained,
}
