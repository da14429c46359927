/*
 * Builds the property palette's colour picker and its small shared controls, and applies edits
 * typed into palette fields to the selected entities with undo support. Each Doi* handler parses
 * the raw text first; on bad input it writes a message, refreshes the UI and returns. Otherwise
 * most handlers pass the value to DoiThuocTinh, which snapshots the old values, writes the new one
 * and pushes a LambdaUndo. Colour goes through ChPropCommand.ApplyColor instead, transparency
 * keeps its own snapshot of mode and value, and coordinate rows from DongToaDo also invalidate the
 * document's spatial index. Every successful edit ends in SauKhiDoi.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Phần palette thuộc tính: bảng chọn màu, đổi thuộc tính của các đối tượng được chọn (có undo)
/// và các ô giao diện nhỏ dùng chung.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The picker is stacked in three parts: the ByLayer (256) and ByBlock (0) buttons, then ACI
    /// 1–9 in one row, then ACI 10–255 in a scrolling 17-column grid; the chosen index is passed to
    /// chon.
    /// </summary>
    internal static Border BangChonMau(System.Action<int> chon)
    {
        var khung = new StackPanel { Margin = new Thickness(6) };

        var theCot = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        theCot.Children.Add(NutChonMau(256, "ByLayer", chon, 70));
        theCot.Children.Add(NutChonMau(0, "ByBlock", chon, 70));
        khung.Children.Add(theCot);

        var bangCoBan = new UniformGrid { Rows = 1, Columns = 9 };
        for (int aci = 1; aci <= 9; aci++)
            bangCoBan.Children.Add(NutChonMau(aci, null, chon, 20));
        khung.Children.Add(bangCoBan);

        var cuon = new ScrollViewer { MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) };
        // 246 indices over 17 columns give 14 full rows plus a final row of 8, so the grid is
        // taller than the 200-pixel cap and scrolls.
        var bangMo = new UniformGrid { Columns = 17 };
        for (int aci = 10; aci <= 255; aci++)
            bangMo.Children.Add(NutChonMau(aci, null, chon, 16));
        cuon.Content = bangMo;
        khung.Children.Add(cuon);

        return new Border { Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)), BorderThickness = new Thickness(1), Child = khung };
    }

    private static System.Windows.Controls.Button NutChonMau(int aci, string? nhan, System.Action<int> chon, double rong)
    {
        // ByBlock (0) shows as black and ByLayer (256) as grey, because neither is a fixed RGB
        // colour; all other indices go through RgbCuaAci.
        Color mau = aci switch
        {
            0 => Colors.Black,
            256 => Color.FromRgb(0x88, 0x88, 0x88),
            _ => RgbCuaAci(aci)
        };
        var nut = new Button
        {
            Width = rong, Height = 16, Margin = new Thickness(1), Padding = new Thickness(0),
            Background = new SolidColorBrush(mau), BorderBrush = new SolidColorBrush(Color.FromRgb(68, 68, 68)), BorderThickness = new Thickness(1),
            ToolTip = nhan ?? $"ACI {aci}", Cursor = System.Windows.Input.Cursors.Hand
        };
        if (nhan != null)
            nut.Content = new TextBlock { Text = nhan, FontSize = 9, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // aci is this call's own parameter, so each button reports its own index rather than the
        // last value of the caller's loop.
        nut.Click += (_, _) => chon(aci);
        return nut;
    }

    // ====== Palette QP: đổi thuộc tính của mọi đối tượng được chọn (có thể undo) ======
    private void DoiMau(IReadOnlyList<Entity> sel, string raw)
    {
        // The text is trimmed and parsed as an invariant-culture integer; 0 through 256 inclusive
        // are accepted, so "7" passes and "257" or "1.5" are rejected.
        if (!int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int aci) || aci < 0 || aci > 256)
        {
            WriteMsg("Thuộc tính: chỉ số màu phải trong khoảng 0–256.");
            RefreshUi();
            return;
        }
        // The index is turned back into invariant text and handed to ChPropCommand.ApplyColor
        // together with the shared context.
        ChPropCommand.ApplyColor(_ctx, aci.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SauKhiDoi();
    }

    private void DoiBeDay(IReadOnlyList<Entity> sel, string raw)
    {
        // Zero is accepted here and only negative widths are refused.
        if (!NumberInput.TryParse(raw, out double bd) || bd < 0)
        {
            WriteMsg("Thuộc tính: bề dày nét phải là số không âm.");
            RefreshUi();
            return;
        }
        DoiThuocTinh(sel, "Bề dày nét", e => e.LineweightMm, (e, v) => e.LineweightMm = v, bd);
    }

    private void DoiTiLeKieuNet(IReadOnlyList<Entity> sel, string raw)
    {
        // The scale must be finite and strictly positive, so 0 and infinities are refused.
        if (!NumberInput.TryParse(raw, out double ts) || !double.IsFinite(ts) || ts <= 0)
        {
            WriteMsg("Thuộc tính: tỉ lệ kiểu nét phải là số dương.");
            RefreshUi();
            return;
        }
        DoiThuocTinh(sel, "Tỉ lệ kiểu nét", e => e.LinetypeScale, (e, v) => e.LinetypeScale = v, ts);
    }

    private void DoiLienKet(IReadOnlyList<Entity> sel, string raw)
    {
        // Blank or whitespace-only input becomes null, which clears the hyperlink; anything else
        // is stored trimmed.
        string? lk = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        DoiThuocTinh(sel, "Liên kết", e => e.Hyperlink, (e, v) => e.Hyperlink = v, lk);
    }

    private void DoiDoTrong(IReadOnlyList<Entity> sel, string raw)
    {
        if (!EntityTransparency.TryParseNhapBang(raw, out TransparencyMode kieu, out int gia))
        {
            WriteMsg("Thuộc tính: độ trong phải là ByLayer, ByBlock hoặc số trong khoảng 0–90.");
            RefreshUi();
            return;
        }
        // Mode and value are captured as a pair so undo restores both exactly, whatever GanKieu
        // wrote.
        var truoc = sel.Select(e => (e, e.TransparencyMode, e.Transparency)).ToList();
        foreach (Entity e in sel) EntityTransparency.GanKieu(e, kieu, gia);
        // Unlike DoiThuocTinh, both undo and redo here call SauKhiDoi, so the UI is refreshed as
        // well as the canvas.
        _ctx.Undo.Push(new LambdaUndo("Độ trong", () =>
        {
            foreach (var (e, k, gt) in truoc) { e.TransparencyMode = k; e.Transparency = gt; }
            SauKhiDoi();
        }, () =>
        {
            foreach (var (e, _, _) in truoc) EntityTransparency.GanKieu(e, kieu, gia);
            SauKhiDoi();
        }));
        WriteMsg($"Độ trong: đổi trên {sel.Count} đối tượng.");
        SauKhiDoi();
    }

    /// <summary>
    /// Áp một thuộc tính cho mọi đối tượng được chọn, đẩy undo dạng lambda;
    /// undo/redo đặt lại giá trị cũ/mới.
    /// </summary>
    private void DoiThuocTinh<T>(IReadOnlyList<Entity> sel, string ten,
        System.Func<Entity, T> doc, System.Action<Entity, T> ghi, T moi)
    {
        // Old values are captured per entity before anything is written, so undo can restore mixed
        // selections, for example a width of 0.25 on one entity and 0.5 on another.
        var truoc = sel.Select(e => (e, doc(e))).ToList();
        foreach (Entity e in sel) ghi(e, moi);
        // The undo and redo lambdas only redraw the canvas and do not call RefreshUi.
        _ctx.Undo.Push(new LambdaUndo(ten, () =>
        {
            foreach (var (e, gia) in truoc) ghi(e, gia);
            Canvas.InvalidateCad();
        }, () =>
        {
            foreach (var (e, _) in truoc) ghi(e, moi);
            Canvas.InvalidateCad();
        }));
        WriteMsg($"{ten}: đổi trên {sel.Count} đối tượng.");
        SauKhiDoi();
    }

    /// <summary>
    /// Redraws the canvas, then refreshes the UI.
    /// </summary>
    private void SauKhiDoi()
    {
        Canvas.InvalidateCad();
        RefreshUi();
    }

    private DockPanel DongToaDo(string nhan, Entity chu, System.Func<double> doc, System.Action<double> ghi)
    {
        return Khung(nhan, ODoi(So(doc()), raw =>
        {
            if (!NumberInput.TryParse(raw, out double moi) || !double.IsFinite(moi))
            {
                WriteMsg("Thuộc tính: toạ độ phải là một số hữu hạn.");
                RefreshUi();
                return;
            }
            // The old value is read just before writing: if x was 10 and the user types 12.5, cu
            // is 10, the entity gets 12.5, and undo writes 10 back.
            double cu = doc();
            ghi(moi);
            _ctx.Undo.Push(new LambdaUndo(nhan, () =>
            {
                ghi(cu);
                // The entity's position changes, so the spatial index is invalidated on undo, on
                // redo and after the first edit.
                Canvas.Document.InvalidateSpatialIndex();
                Canvas.InvalidateCad();
            }, () =>
            {
                ghi(moi);
                Canvas.Document.InvalidateSpatialIndex();
                Canvas.InvalidateCad();
            }));
            Canvas.Document.InvalidateSpatialIndex();
            WriteMsg(nhan + ": " + So(moi));
            SauKhiDoi();
        }));
    }

    /// <summary>
    /// Falls back to macDinh when the resource key is missing or its value is not a string.
    /// </summary>
    private string Tip(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>
    /// Takes an ARGB hex string such as "#FF2F3640" and returns the matching brush.
    /// </summary>
    private static Brush Nen(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    private Button NutNoi(object noiDung, string tip, RoutedEventHandler bam, double rong = 24)
    {
        var nut = new Button
        {
            Content = noiDung, Width = rong, Height = 22,
            Margin = new Thickness(1, 0, 1, 0), Padding = new Thickness(0),
            Focusable = false, Cursor = Cursors.Hand, ToolTip = tip, FontSize = 12,
            Background = Nen("#FF2F3640"), Foreground = Nen("#FFE8E8E8"),
            BorderBrush = Nen("#FF4A5360"), BorderThickness = new Thickness(1)
        };
        nut.Click += bam;
        return nut;
    }

    /// <summary>
    /// A null gach leaves the text without decorations.
    /// </summary>
    private static TextBlock Chu(string s, bool dam = false, bool nghieng = false, TextDecorationCollection? gach = null) =>
        new TextBlock
        {
            Text = s,
            FontWeight = dam ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = nghieng ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = gach,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

    private ComboBox OXo(double rong, string tip, bool choGoChu = false)
    {
        var c = new ComboBox
        {
            Width = rong, Height = 22, Margin = new Thickness(1, 0, 1, 0),
            FontSize = 11, Focusable = false, ToolTip = tip,
            IsEditable = choGoChu, IsReadOnly = choGoChu
        };
        // The shared "PaletteCombo" style is applied only when the lookup finds a Style; otherwise
        // the default look stays.
        if (c.TryFindResource("PaletteCombo") is Style kieu) c.Style = kieu;
        return c;
    }
}
