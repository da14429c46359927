namespace GalbeLix.IO.Pdf;

/// <summary>Chữ ra PDF: chữ thật (chọn/tìm được) hay đường viền hình chữ.</summary>
public enum PlotTextOutput
{
    Text,
    Paths,
}
