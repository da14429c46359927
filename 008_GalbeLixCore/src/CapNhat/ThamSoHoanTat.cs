using System.Globalization;

namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Tham số dòng lệnh của tiến trình hoàn tất cập nhật: <c>-hoantat "thư mục cài" pid-cũ</c>.
/// Bản đang chạy dựng nó (<see cref="DongThamSo"/>) khi mở bản mới; bản mới đọc lại bằng <see cref="Doc"/>.
/// </summary>
public sealed record ThamSoHoanTat(string ThuMucCai, int PidCu)
{
    public const string Co = "-hoantat";

    public string DongThamSo() =>
        $"{Co} \"{ThuMucCai.TrimEnd('\\', '/')}\" {PidCu.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>null khi không có <see cref="Co"/> hoặc thiếu/sai thư mục và pid.</summary>
    public static ThamSoHoanTat? Doc(string[] args)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, Co, StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 2 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1])) return null;
        return int.TryParse(args[i + 2], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
            ? new ThamSoHoanTat(args[i + 1], pid)
            : null;
    }
}
