/*
 * Builds the rows of the property inspector for the selected drawing entity. DongDoiTuong switches
 * on the entity's runtime type and lazily yields a header, editable coordinate and number rows,
 * and read-only rows from ThuocTinhHinhHoc.CacDong. Tables also get a row-number box and a
 * cell-style dropdown from DongKieuOBang. DongKieuOBang keeps the chosen table and row across
 * rebuilds in _bangKieuO and _hangKieuO. Most numeric edits are parsed with the invariant culture
 * and ignored when parsing fails. The converter at the end turns a style name into a frozen solid
 * brush for a preview swatch.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO;
using GalbeLix.Ui.Wpf;
using Microsoft.Win32;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it. Entity values are read
    /// at that moment, which means the rows must be rebuilt to show later changes.
    /// </summary>
    private IEnumerable<UIElement> DongDoiTuong(Entity? e)
    {
        switch (e)
        { // Hình học — sửa được qua số
            case CadLine line:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                // Each coordinate setter builds a new Vec2 and keeps the other axis. For example,
                // entering 5 for Start X on a start of (1,2) gives (5,2).
                yield return DongToaDo(ChuoiProp("Prop_StartX", "Điểm đầu X"), line, () => line.Start.X, v => line.Start = new Vec2(v, line.Start.Y));
                yield return DongToaDo(ChuoiProp("Prop_StartY", "Điểm đầu Y"), line, () => line.Start.Y, v => line.Start = new Vec2(line.Start.X, v));
                yield return DongToaDo(ChuoiProp("Prop_EndX", "Điểm cuối X"), line, () => line.End.X, v => line.End = new Vec2(v, line.End.Y));
                yield return DongToaDo(ChuoiProp("Prop_EndY", "Điểm cuối Y"), line, () => line.End.Y, v => line.End = new Vec2(line.End.X, v));
                // The delta rows are read-only and computed when the row is built. For example, a
                // line from (1,2) to (4,6) shows 3 and 4.
                yield return DongChu(ChuoiProp("Prop_DeltaX", "Chênh X"), So(line.End.X - line.Start.X));
                yield return DongChu(ChuoiProp("Prop_DeltaY", "Chênh Y"), So(line.End.Y - line.Start.Y));
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                break;
            case CadCircle c:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                yield return DongToaDo(ChuoiProp("Prop_CenterX", "Tâm X"), c, () => c.Center.X, v => c.Center = new Vec2(v, c.Center.Y));
                yield return DongToaDo(ChuoiProp("Prop_CenterY", "Tâm Y"), c, () => c.Center.Y, v => c.Center = new Vec2(c.Center.X, v));
                yield return DongSo(ChuoiProp("Prop_Radius", "Bán kính"), So(c.Radius), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) c.Radius = so; });
                // The diameter edit writes half the entered value into Radius, so entering 10 sets
                // Radius to 5. Both rows are backed by the same field.
                yield return DongSo(ChuoiProp("Prop_Diameter", "Đường kính"), So(c.Radius * 2.0), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) c.Radius = so / 2.0; });
                {
                    // Radius and Diameter are filtered out because the editable rows above already
                    // show them.
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles).Where(m => m.Nhan != "Radius" && m.Nhan != "Diameter"))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                break;
            case CadText t:
                yield return TieuDe(ChuoiProp("Prop_Text", "Văn bản"));
                yield return DongChuSua(ChuoiProp("Prop_Contents", "Nội dung"), t.Content, v => t.Content = v);
                yield return DongSo(ChuoiProp("Prop_TextHeight", "Cao chữ"), So(t.Height), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) t.Height = so; });
                // The frame-width row appears only for multiline text.
                if (t.IsMultiline) yield return DongSo(ChuoiProp("Prop_DefinedWidth", "Bề rộng khung"), So(t.WrapWidthMm), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) t.WrapWidthMm = so; });
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                yield return DongToaDo(ChuoiProp("Prop_PositionX", "Vị trí X"), t, () => t.Position.X, v => t.Position = new Vec2(v, t.Position.Y));
                yield return DongToaDo(ChuoiProp("Prop_PositionY", "Vị trí Y"), t, () => t.Position.Y, v => t.Position = new Vec2(t.Position.X, v));
                break;
            case CadLeader ld:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                // The dropdown lists the names of every arrow kind and preselects the name of the
                // leader's current kind.
                var oKieu = OChon(KieuDauMutDuongDan.TatCa.Select(m => m.Ten), KieuDauMutDuongDan.Ten(ld.ArrowKind));
                oKieu.SelectionChanged += (_, _) =>
                {
                    // If the selected name does not parse back to a kind, the arrow kind is left
                    // unchanged.
                    if (KieuDauMutDuongDan.TryDoc(oKieu.SelectedItem as string, out var kieu))
                        ThuocTinhHinhHoc.Dat(ld, "Mut.Kieu", kieu);
                };
                yield return Khung(ChuoiProp("Prop_Arrow", "Mũi tên"), oKieu);
                // The row shows the effective arrow size at the current leader scale. Edits are
                // passed to ThuocTinhHinhHoc.Dat under "Mut.CoDo" as invariant-culture text.
                yield return DongSo(ChuoiProp("Prop_ArrowSize", "Cỡ mũi tên"), So(ld.CoMuiTenHieuLuc(Canvas.Settings.EffectiveMLeaderScale)), v => ThuocTinhHinhHoc.Dat(ld, "Mut.CoDo", v.ToString(CultureInfo.InvariantCulture)));
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                break;
            case CadTable table:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(table, Canvas.Document.DimStyles))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                foreach (var hang in DongKieuOBang(table))
                    yield return hang;
                break;
            // ─── Kích thước: đo, sửa văn bản ghi đè ──
            case GalbeLix.Core.Entities.CadDimension dim:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                // The measurement is taken from a clone whose override is cleared. The label then
                // shows the measured value instead of the override text, and the real dimension is
                // not touched.
                var kd2 = (GalbeLix.Core.Entities.CadDimension)dim.CloneEntity();
                kd2.TextOverride = null;
                yield return DongChu(ChuoiProp("Prop_Measurement", "Số đo"), GalbeLix.Core.Geometry.DimInspectGeometry.LabelText(kd2, Canvas.Document.DimStyles, 0));
                // An empty entry stores null, which clears the override. A null override is shown
                // as an empty box.
                yield return DongChuSua(ChuoiProp("Prop_TextOverride", "Chữ đè"), dim.TextOverride ?? "", v => dim.TextOverride = string.IsNullOrEmpty(v) ? null : v);
                break;
            // ─── Khối (Block): vị trí + gốc chèn ───
            case GalbeLix.Core.Entities.CadBlockReference br:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles).Where(m => m.Nhan != "Radius" && m.Nhan != "Diameter"))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                // PI "Tỉ lệ": X..Z hiện luôn
                string tiLeMuc = ChuoiProp("Prop_Geo_Scale", "Tỉ lệ");
                // The X row displays TiLeXCoDau, but an edit writes ScaleX.
                yield return DongSo(tiLeMuc + " X", So(br.TiLeXCoDau), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) br.ScaleX = so; });
                yield return DongSo(tiLeMuc + " Y", So(br.ScaleY), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) br.ScaleY = so; });
                yield return DongSo(tiLeMuc + " Z", So(br.ScaleZ), v => { if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var so)) br.ScaleZ = so; });
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles).Where(m => m.Nhan != "Radius" && m.Nhan != "Diameter"))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                break;
            default:
                yield return TieuDe(ChuoiProp("Prop_Geometry", "Hình học"));
                {
                    foreach (var muc in ThuocTinhHinhHoc.CacDong(e, Canvas.Document.DimStyles))
                        yield return DongChu(NhanHinhHoc(muc.Nhan), muc.GiaTri);
                }
                // Hiện điểm mốc đầu tiên
                var diemMoc = e!.GetSnapPoints().Take(1).ToList();
                if (diemMoc.Count > 0)
                    yield return DongChu(ChuoiProp("Prop_StartPoint", "Điểm đầu"), So(diemMoc[0].X) + ", " + So(diemMoc[0].Y));
                break;
        }
    }

    /// <summary>Ô số hàng + dropdown kiểu ô cho hàng CHỌN.</summary>
    private IEnumerable<UIElement> DongKieuOBang(CadTable bang)
    {
        // The first list entry stands for "by row position". Choosing it stores a null style name
        // on the row.
        string mucViTri = ChuoiProp("Prop_CellStyleDefault", "Theo vị trí hàng");
        var dsMuc = new List<string> { mucViTri };
        dsMuc.AddRange(Canvas.Document.TableStyles.ResolveStyle(bang.StyleName).NamedCellNames());
        // The row index survives rebuilds and resets to 1 only when a different table is shown.
        if (!ReferenceEquals(_bangKieuO, bang)) { _bangKieuO = bang; _hangKieuO = 1; }
        // The stored row is clamped into 1..Rows. With 4 rows and a stored 7, row 4 is shown; with
        // 0 rows, the value becomes 1.
        int hang = Math.Clamp(_hangKieuO, 1, Math.Max(1, bang.Rows));
        // While dangNap is true, SelectionChanged returns early. This lets the row box set the
        // selection in code without writing a style back to the table.
        bool dangNap = false;
        ComboBox? oKieu = null;
        TextBox? oHang = null;
        // The dropdown shows the row's own style only if that style is in the list. A name not
        // found among the resolved style's named cells falls back to the position entry.
        string MucTheoHang()
        {
            if (bang.Rows <= 0) return mucViTri;
            string? goc = bang.GetRow(hang - 1).CellStyleName;
            return !string.IsNullOrWhiteSpace(goc) && dsMuc.Contains(goc) ? goc : mucViTri;
        }
        oHang = ODoi(hang.ToString(CultureInfo.InvariantCulture), v =>
        {
            // The row box is created before the dropdown, so its callback does nothing until oKieu
            // exists.
            if (dangNap || oKieu is null) return;
            // Non-numeric input becomes row 1, and the result is then clamped to the table's row
            // count.
            _hangKieuO = Math.Clamp(int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1, 1,
                Math.Max(1, bang.Rows));
            string? goc = bang.GetRow(_hangKieuO - 1).CellStyleName;
            dangNap = true;
            oKieu.SelectedItem = !string.IsNullOrWhiteSpace(goc) && dsMuc.Contains(goc) ? goc : mucViTri;
            dangNap = false;
        });
        oKieu = OChon(dsMuc, MucTheoHang());
        // The dropdown is disabled when the table has no rows.
        oKieu.IsEnabled = bang.Rows > 0;
        oKieu.SelectionChanged += (_, _) =>
        {
            if (dangNap) return;
            var runIds = new List<string>();
            // Distinct run ids are gathered in row order, only for rows that have an entry in the
            // id list. Nothing is gathered when IdTung returns null.
            if (BangGhepRuns.IdTung(bang) is { } ids)
                for (int s = 0; s < bang.Rows; s++)
                    if (s < ids.Count && !runIds.Contains(ids[s])) runIds.Add(ids[s]);
            // Có run được chọn → sửa cả run; hàng CHỌN vẫn luôn đổi đúng hàng đó (nếu hàng là 1 run, cùng tác động)
            var danhSach = runIds.Count > 0
                ? runIds.SelectMany(id => BangGhepRuns.SoDongRun(bang, id)).ToList()
                : new List<int> { _hangKieuO - 1 };
            string mucChon = oKieu.SelectedItem as string ?? mucViTri;
            // The position entry maps to null, so the row falls back to its position-based style.
            string? kieu = mucChon == mucViTri ? null : mucChon;
            // The change is applied inside Doi on the table it passes in. Out-of-range and
            // repeated indices are dropped, and each row record is replaced by a copy with the new
            // style name.
            ThuocTinhHinhHoc.Doi(bang, "CellStyle", doi: t =>
            {
                foreach (int h in danhSach.Where(h => h >= 0 && h < t.Rows).Distinct())
                    t.SetRow(h, t.GetRow(h) with { CellStyleName = kieu });
            });
        };
        yield return Khung(ChuoiProp("Prop_CellRow", "Hàng"), oHang!);
        yield return Khung(ChuoiProp("TbM_NhomKieuO", "Kiểu ô"), oKieu);
    }
}

/// <summary>Converter WPF nội bộ: ô mẫu preview trong PI Cell Style.</summary>
public sealed class MauXemTruocConverter : IValueConverter
{
    /// <summary>
    /// This is a static background colour shared by every converter instance and passed to
    /// MauXemTruoc. It defaults to white.
    /// </summary>
    public static ValueTuple<byte, byte, byte> MauLop { get; set; } = (255, 255, 255);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a string reaches MauXemTruoc as null.
        var (r, g, b) = ThuocTinhRibbon.MauXemTruoc(value as string, MauLop);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so WPF can share it across threads without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The converter is one-way; converting back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
