namespace GalbeLix.Core.Text;

/// <summary>Bảng mã tiếng Việt cũ của một phông chữ: không (Unicode), TCVN3 (ABC) hoặc VNI.</summary>
public enum LegacyEncoding
{
    None,
    Tcvn3,
    Vni,
}
