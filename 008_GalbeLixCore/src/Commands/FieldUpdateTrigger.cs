namespace GalbeLix.Core.Commands;

/// <summary>Các lúc field tự cập nhật (bit của FIELDEVAL).</summary>
[Flags]
public enum FieldUpdateTrigger
{
    Open = 1,
    Save = 2,
    Plot = 4,
    ETransmit = 8,
    Regen = 16,
}
