namespace GalbeLix.IO.Pdf;

/// <summary>Cách in số ra bản plot: tối đa ba chữ thập phân (mặc định), đủ độ chính xác, hoặc số nguyên.</summary>
public enum PlotNumberFormat
{
    ThreeDecimals,
    RoundTrip,
    Integer,
}
