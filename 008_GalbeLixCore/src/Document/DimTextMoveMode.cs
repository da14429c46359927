namespace GalbeLix.Core.Document;

/// <summary>Khi kéo chữ kích thước (DIMTMOVE): đường kích thước đi theo, thêm đường dẫn, hoặc chữ đi tự do.</summary>
public enum DimTextMoveMode
{
    MoveWithDimLine,
    LeaderAdded,
    MoveTextOnly,

    DimLineFollows = MoveWithDimLine,
    MoveWithDimLineAfterSave = MoveWithDimLine,
}
