namespace GalbeLix.Core.Text;

/// <summary>
/// Text may hold '\n', which TachDoanVan treats as a paragraph break.
/// </summary>
public readonly record struct MTextRun(string Text, MTextRunStyle Style);

public enum MTextStack { None, Fraction, Tolerance, Diagonal, Khong = None, Xep = Fraction, Da = Tolerance, Cheo = Diagonal }

/// <summary>Đường nét cơ sở của dòng so với chữ bình thường.</summary>
public enum MTextBaseline { Normal, Super, Sub }
