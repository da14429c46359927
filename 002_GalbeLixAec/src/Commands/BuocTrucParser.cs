using System;
using System.Collections.Generic;
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Phần thuần-dữ-liệu của lệnh trục: đọc chuỗi bước trục và nhãn chữ đầu trục.
/// </summary>
internal static class BuocTrucParser
{
    static readonly char[] DauTach = { ',', ';', ' ', '\t' };

    /// <summary>
    /// The alphabet has no I, J, O or Q; the returned index is the position in this string, so "K"
    /// gives 8, not 10.
    /// </summary>
    const string ChuKhongTron = "ABCDEFGHKLMNPRSTUVWXYZ";

    /// <summary>"7200,7200,7200" hoặc "3x7200, 2x6000" → danh sách bước theo thứ tự.</summary>
    public static bool TryParse(string? text, out List<double> buoc, out string? loi)
    {
        buoc = new List<double>();
        loi = null;

        var phanTach = (text ?? "").Split(DauTach, StringSplitOptions.RemoveEmptyEntries);
        if (phanTach.Length == 0)
        {
            loi = "Chưa nhập bước nào.";
            return false;
        }

        foreach (var thoThu in phanTach)
        {
            var dau = thoThu.Trim();

            int lap = 1;
            // The repeat marker must have a count before it; a leading "x" gives dauX 0, so the
            // whole token is parsed as a number and rejected.
            int dauX = dau.IndexOfAny(['x', 'X', '*']);
            if (dauX > 0)
            {
                // Each repeat count is limited to 1..500, which keeps a single token from adding a
                // huge number of steps before the total check.
                if (!int.TryParse(dau[..dauX], NumberStyles.Integer, CultureInfo.InvariantCulture, out lap)
                    || lap < 1 || lap > 500)
                {
                    loi = $"Số lần lặp không hợp lệ: '{dau}'.";
                    return false;
                }
                dau = dau[(dauX + 1)..].Trim();
            }

            if (!TryDouble(dau, out var b))
            {
                loi = $"Không đọc được bước trục: '{thoThu.Trim()}'.";
                return false;
            }

            // Bước dưới 1 mm không được nhận.
            if (b < 1)
            {
                loi = $"Bước trục phải lớn hơn 0: '{thoThu.Trim()}'.";
                return false;
            }

            // Repeated steps are expanded in the order they were entered, so "2x6000, 7200" gives
            // 6000, 6000, 7200.
            for (int i = 0; i < lap; i++) buoc.Add(b);
        }

        // Chặn tổng số bước quá lớn — gần như chắc chắn gõ nhầm.
        if (buoc.Count > 500)
        {
            loi = "Quá 500 bước trong một chùm — nhiều hơn mọi hồ sơ thật, gần như chắc chắn gõ nhầm.";
            return false;
        }

        return true;
    }

    public static bool TryDouble(string? text, out double value)
    {
        // InvariantCulture trước vì dân CAD gõ dấu chấm; fallback hiện-tại cho máy
        // khác vùng thập phân.
        return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>Nhãn chữ đầu trục gõ tay — bỏ I, J, O, Q.</summary>
    public static bool TryLetterIndex(string? text, out int index, out string? loi)
    {
        index = 0;
        loi = null;
        var dau = (text ?? "").Trim().ToUpperInvariant();
        // Input is upper-cased first, so "k" is accepted; an empty string or more than one letter
        // is rejected.
        if (dau.Length != 1)
        {
            loi = "Nhãn chữ đầu chỉ nhận đúng một chữ cái.";
            return false;
        }

        var chu = dau[0];
        int i = ChuKhongTron.IndexOf(chu);
        if (i < 0)
        {
            loi = $"Không dùng chữ '{chu}' để đánh trục — nó lẫn với chữ hoặc số khác khi đọc bản vẽ in. " +
                  $"Bảng chữ dùng được: {ChuKhongTron}.";
            return false;
        }

        index = i;
        return true;
    }
}
