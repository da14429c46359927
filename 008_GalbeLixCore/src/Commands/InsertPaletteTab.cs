namespace GalbeLix.Core.Commands;

/// <summary>Thẻ của bảng chèn khối.</summary>
public enum InsertPaletteTab
{
    CurrentDrawing,
    Recent,
    Favorites,
    Library,
}
