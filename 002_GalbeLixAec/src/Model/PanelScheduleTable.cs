namespace GalbeLix.Aec.Model;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// Biến một <see cref="PanelBoard"/> đã tính thành ma trận bảng vẽ: tiêu đề cột, một lộ một dòng và
/// dòng tổng có dòng tính toán và aptomat tổng.
/// </summary>
/// <remarks>
/// Cột cố định: số hiệu, phụ tải, số pha, công suất, dòng tính toán, aptomat và tiết diện.
/// </remarks>
public static class PanelScheduleTable
{
    /// <summary>Các cột trong thứ tự thi công đọc từ trái sang phải.</summary>
    public static string[] TieuDe =>
        ["Số hiệu", "Tên phụ tải", "Số pha", "Công suất đặt (W)", "Dòng tính toán (A)", "Aptomat (A)", "Tiết diện (mm²)"];

    /// <summary>Ma trận ô: dòng tiêu đề, một lộ một dòng rồi dòng tổng.</summary>
    public static IReadOnlyList<string[]> Build(PanelBoard tu)
    {
        // The header is row 0, so circuit i lands on row i + 1 and the total row is last.
        var rows = new List<string[]> { TieuDe };
        foreach (var lo in tu.Lo)
            rows.Add(
            [
                lo.SoHieu,
                lo.TenPhuTai,
                MoTaPha(lo.SoPha),
                So(lo.CongSuatDatW),
                So(lo.DongTinhToanA),
                So(lo.AptomatA),
                So(lo.TietDienMm2),
            ]);
        // The total row has no cross-section and puts the main breaker in the breaker column.
        rows.Add(
        [
            "TỔNG",
            string.IsNullOrWhiteSpace(tu.Ten) ? "Cả tủ" : tu.Ten,
            MoTaPha(tu.SoPha),
            So(tu.CongSuatDatW),
            So(tu.DongTinhToanA),
            So(tu.AptomatTongA),
            "",
        ]);
        return rows;
    }

    /// <summary>
    /// Cùng nội dung <see cref="Build"/> nhưng đã canh lề từng cột, để xem trong cửa sổ lệnh mà không phải
    /// đọc thành một hàng dính nhau. Bề rộng lấy theo ô dài nhất của chính cột đó, gồm cả tiêu đề.
    /// </summary>
    public static IReadOnlyList<string> DongLenh(PanelBoard tu)
    {
        var rows = Build(tu);
        // Every row built above has exactly seven cells, matching the header count used to size
        // this array.
        var rong = new int[TieuDe.Length];
        foreach (var r in rows)
            for (var i = 0; i < r.Length; i++)
                rong[i] = Math.Max(rong[i], r[i].Length);

        // TrimEnd drops the padding after the last column.
        return rows.Select(dong => string.Join("  ", dong.Select((o, i) => o.PadRight(rong[i]))).TrimEnd()).ToList();
    }

    /// <summary>CSV của bảng, phân cách bằng dấu phẩy, mỗi ô qua <see cref="CsvGhi.O"/>.</summary>
    public static string Csv(PanelBoard tu)
    {
        var sb = new StringBuilder();
        foreach (var dong in Build(tu))
            sb.AppendLine(string.Join(',', dong.Select(O)));
        return sb.ToString();
    }

    /// <summary>
    /// Sinh bảng vẽ tại <paramref name="goc"/> với nội dung của <see cref="Build"/>, bề rộng ô 1600.
    /// </summary>
    public static CadTable ToCadTable(PanelBoard tu, Vec2 goc)
    {
        // Rows and Cols come from the same matrix, so every SetCell below stays within them.
        var rows = Build(tu);
        var table = new CadTable
        {
            Insertion = goc,
            Rows = rows.Count,
            Cols = TieuDe.Length,
            CellWidth = 1600,
        };
        table.EnsureCellCapacity();
        for (var row = 0; row < rows.Count; row++)
            for (var col = 0; col < rows[row].Length; col++)
                table.SetCell(row, col, rows[row][col]);
        return table;
    }

    private static string MoTaPha(PanelPhase pha) => pha == PanelPhase.BaPha ? "3 pha" : "1 pha";

    /// <summary>Số dùng chung cho bảng vẽ, cửa sổ lệnh và cảnh báo: lùi về gạch khi chưa tính được.</summary>
    internal static string So(double? v) =>
        v is not { } d ? "—" : d.ToString("0.##", CultureInfo.InvariantCulture);

    private static string O(string value) => CsvGhi.O(value);
}
