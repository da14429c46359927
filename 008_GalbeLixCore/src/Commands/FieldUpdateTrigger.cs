namespace GalbeLix.Core.Commands;

/// <summary>Các bit của FIELDEVAL: sự kiện làm mới field tự động.</summary>
public static class FieldUpdateTrigger
{
    public const int Open = 1;
    public const int Save = 2;
    public const int Plot = 4;
    public const int ETransmit = 8;
    public const int Regen = 16;
}
