namespace GalbeLix.Core.Drafting;

/// <summary>Kiểu chuỗi số: Report để hiển thị (giữ đủ chữ số), Entry để nhập lại (bỏ số 0 thừa).</summary>
public enum UnitText
{
    Report,
    Entry,
}
