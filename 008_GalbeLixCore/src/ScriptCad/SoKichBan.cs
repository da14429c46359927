using System.Globalization;

namespace GalbeLix.Core.ScriptCad;

/// <summary>Số của kịch bản CAD thành chữ và ngược lại, luôn theo văn hoá bất biến (dấu chấm thập phân).</summary>
public static class SoKichBan
{
    /// <summary>Số gọn: bỏ số 0 thừa sau dấu chấm, làm tròn 10 chữ số lẻ ("3", "12.5", "0.3").</summary>
    public static string RaChu(double so)
    {
        if (!double.IsFinite(so)) return so.ToString(CultureInfo.InvariantCulture);
        var tron = Math.Round(so, 10);
        return (tron == 0 ? 0 : tron).ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>Đọc một số hữu hạn viết kiểu bất biến; khoảng trắng hai đầu được bỏ.</summary>
    public static bool TryDoc(string? chu, out double so) =>
        double.TryParse(chu?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out so) && double.IsFinite(so);
}
