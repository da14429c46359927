namespace GalbeLix.IO.Pdf;

/// <summary>Điểm neo ngang của chữ tại vị trí in: đầu, giữa hay cuối dòng.</summary>
public enum PlotTextAnchor
{
    Start,
    Middle,
    End,
}
