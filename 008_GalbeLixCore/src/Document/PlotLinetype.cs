namespace GalbeLix.Core.Document;

/// <summary>Kiểu nét khi in của một kiểu in; UseObject giữ kiểu nét của đối tượng.</summary>
public enum PlotLinetype
{
    UseObject,
    Dashed,
    Dotted,
    DashDot,
}
