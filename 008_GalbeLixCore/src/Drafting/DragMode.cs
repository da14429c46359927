namespace GalbeLix.Core.Drafting;

/// <summary>DRAGMODE: 0 Off, 1 On (khi yêu cầu), 2 Auto.</summary>
public enum DragMode
{
    Off = 0,
    On = 1,
    Auto = 2,
}
