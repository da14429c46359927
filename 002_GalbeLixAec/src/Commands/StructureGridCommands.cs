using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Đặt trụ, dầm và kiểm tra tại một giao trục. Xem <see cref="GiaoTrucParser"/> về cách gọi tên.</summary>
public static class StructureGridCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(["AXISCOLUMN", "AXCOL"], () => new AxisColumnCommand());
        engine.RegisterMany(["AXISBEAM", "AXBEAM"], () => new AxisBeamCommand());
        engine.RegisterMany(["AXISCHECK", "AXCHECK"], () => new AxisCheckCommand());
    }
}

/// <summary>
/// Cách gọi tên giao trục và đọc độ lệch.
///
/// A-2 là giao của trục chữ A với trục số 2 — không phải điểm giữa đoạn trục A và đoạn trục 2.
/// Độ lệch hai số (<c>dx,dy</c>) là dịch từ giao đúng đó.
/// </summary>
internal static class GiaoTrucParser
{
    private static readonly char[] DauTach = [',', ';', ' ', '\t'];

    public static string[] TachDanhSach(string text)
        => (text ?? "").Split(DauTach, StringSplitOptions.RemoveEmptyEntries);

    public static bool TryParse(AecAxisGrid luoi, string text, out int ix, out int iy, out string loi)
    {
        ix = -1;
        iy = -1;
        loi = null;
        var bo = (text ?? "").Trim();
        var chu = "";
        var so = "";

        var viet = bo.ToUpperInvariant();
        // Letters and digits are gathered separately wherever they appear, so "A-2", "2A" and
        // "a.2" all give letter A and number 2; only -, ., / and _ may sit between them.
        foreach (var ky in viet)
        {
            if (char.IsLetter(ky)) chu += ky;
            else if (char.IsDigit(ky)) so += ky;
            else if (ky is '-' or '.' or '/' or '_') continue;
            else
            {
                loi = $"Không đọc được tên giao trục '{bo}'.";
                return false;
            }
        }

        if (chu.Length == 0 || so.Length == 0)
        {
            loi = $"'{bo}' chưa phải một giao trục — cần một trục chữ và một trục số, ví dụ A-2.";
            return false;
        }

        // Letter labels index the Y direction and number labels the X direction; labels must match
        // exactly after upper-casing, so the grid's labels are expected in upper case.
        for (var i = 0; i < luoi.CountY; i++)
            if (string.Equals(luoi.LetterLabel(i), chu, StringComparison.Ordinal)) { iy = i; break; }
        for (var i = 0; i < luoi.CountX; i++)
            if (string.Equals(luoi.NumberLabel(i), so, StringComparison.Ordinal)) { ix = i; break; }

        if (ix < 0 || iy < 0)
        {
            // This message reads the first and last labels, so it assumes the grid has at least
            // one axis in each direction.
            loi = $"Lưới không có giao trục '{bo}' — lưới này chạy " +
                  $"{luoi.LetterLabel(0)}–{luoi.LetterLabel(luoi.CountY - 1)} × {luoi.NumberLabel(0)}–{luoi.NumberLabel(luoi.CountX - 1)}.";
            return false;
        }
        return true;
    }

    /// <summary>Hai số dx,dy — chấp nhận dấu phẩy, chấm phẩy hay khoảng trắng.</summary>
    public static bool TryDoLech(string text, out double dx, out double dy, out string loi)
    {
        dx = 0;
        dy = 0;
        loi = null;
        var parts = TachDanhSach(text);
        // Blank or null text is accepted as no offset. A single number sets dx and leaves dy at 0.
        if (parts.Length == 0) return true;                 // rỗng — dx = dy = 0
        if (parts.Length > 2)
        {
            loi = "Độ lệch chỉ nhận hai số: dx,dy.";
            return false;
        }
        if (!BuocTrucParser.TryDouble(parts[0], out dx))
        {
            loi = $"Không đọc được độ lệch '{parts[0]}'.";
            return false;
        }
        if (parts.Length == 2 && !BuocTrucParser.TryDouble(parts[1], out dy))
        {
            loi = $"Không đọc được độ lệch '{parts[1]}'.";
            return false;
        }
        return true;
    }

    public static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lưới gần điểm nhất — theo khoảng cách nhỏ nhất từ điểm tới các điểm bắt dính của lưới.
    /// </summary>
    public static AecAxisGrid LuoiGanNhat(CommandContext ctx, Vec2 point)
    {
        AecAxisGrid gan = null;
        var kc = double.MaxValue;
        foreach (var e in ctx.Document.ActiveEntities.OfType<AecAxisGrid>())
        {
            // A grid with no snap points counts as infinitely far away. The result is null when
            // the document holds no grid.
            var nho = e.GetSnapPoints().Select(p => Vec2.Distance(p, point)).DefaultIfEmpty(double.MaxValue).Min();
            if (nho < kc) { kc = nho; gan = e; }
        }
        return gan;
    }
}
