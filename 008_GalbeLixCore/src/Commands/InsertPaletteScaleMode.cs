namespace GalbeLix.Core.Commands;

/// <summary>Tỉ lệ chèn của bảng INSERT: theo từng trục, hay một tỉ lệ đều.</summary>
public enum InsertPaletteScaleMode
{
    ByAxes,
    Uniform,
}
