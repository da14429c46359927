namespace GalbeLix.Core.Drafting;

/// <summary>Loại một bước của action macro.</summary>
public enum ActionStepKind
{
    Command,
    Text,
    Enter,
    Point,
    Message,
    Pause,
    BasePoint,
}
