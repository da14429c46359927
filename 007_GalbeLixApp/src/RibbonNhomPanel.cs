using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace GalbeLix.App;

/// <summary>
/// Panel xếp các nhóm ribbon thành một hàng. Khi bề rộng khả dụng thiếu,
/// co dần từng phần tử tính từ cuối hàng qua ba bước:
/// 1) GonChu, 2) GonLon, 3) thu nhóm vào nút xổ (RibbonNhomThuGon).
/// Bề rộng đo được ở mỗi bước được ghi lại để biết khi nào nới lại được.
/// </summary>
public sealed class RibbonNhomPanel : Panel
{
    private int _buoc;
    /// <summary>
    /// Weak tables keyed by element, so recorded widths do not keep removed children alive.
    /// </summary>
    private readonly ConditionalWeakTable<UIElement, object> _rongDay = new();
    private readonly ConditionalWeakTable<UIElement, object> _rongGonChu = new();
    private readonly ConditionalWeakTable<UIElement, object> _rongGonLon = new();

    /// <summary>
    /// _buoc counts shrink steps from 0 to 3n: steps 1..n drop captions from the end of the row,
    /// n+1..2n shrink buttons, 2n+1..3n fold groups. Example, n = 4, _buoc = 6: all four lose
    /// captions, the last two are shrunk, none folded.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var nut = InternalChildren;
        int n = nut.Count;
        var choDo = new Size(double.PositiveInfinity, availableSize.Height);

        // Bề rộng vô hạn: đo ở trạng thái đầy đủ, không thu gọn.
        if (double.IsInfinity(availableSize.Width))
        {
            _buoc = 0;
        }
        // Re-clamp because the child count may have dropped since the last pass.
        _buoc = Math.Clamp(_buoc, 0, 3 * n);

        bool doiThuGon = false;
        double rongHang = 0;
        double caoHang = 0;
        // Mỗi vòng đo lại với _buoc hiện hành: tăng khi thiếu chỗ,
        // giảm khi nới lại một bước vẫn vừa.
        for (int t = 0; t < 6 * n + 2; t++)
        {
            rongHang = 0;
            caoHang = 0;
            // Số phần tử (tính từ cuối hàng) ở mỗi bước thu gọn.
            int soGiuTen = Math.Min(_buoc, n);
            int soGonChu = Math.Clamp(_buoc - n, 0, n);
            int soGonLon = Math.Max(0, _buoc - 2 * n);
            for (int i = 0; i < n; i++)
            {
                UIElement phanTu = nut[i];
                bool huyen = i >= n - soGonLon;
                // A folded element takes neither flag, since its body has moved into the popup.
                bool gonChu = !huyen && (i >= n - soGonChu || (soGiuTen > 0 && i >= n - soGiuTen));
                bool gonLon = !huyen && i >= n - soGonChu;
                RibbonAtt.SetGonChu(phanTu, gonChu);
                RibbonAtt.SetGonLon(phanTu, gonLon);
                if (phanTu is HeaderedContentControl nhom)
                {
                    RibbonNhomThuGon.DatThuGon(nhom, huyen);
                }
                phanTu.Measure(choDo);
                // Widths of folded groups are not recorded, so the tables hold only the unfolded
                // width of each state.
                if (!RibbonNhomThuGon.DangThuGon(phanTu))
                {
                    (gonLon ? _rongGonLon : gonChu ? _rongGonChu : _rongDay)
                        .AddOrUpdate(phanTu, phanTu.DesiredSize.Width);
                }
                rongHang += phanTu.DesiredSize.Width;
                caoHang = Math.Max(caoHang, phanTu.DesiredSize.Height);
            }

            if (double.IsInfinity(availableSize.Width))
            {
                // Không giới hạn bề rộng: không cần thu gọn.
                break;
            }

            // The 0.5 tolerance absorbs rounding so a fractional overshoot does not trigger a
            // shrink.
            if (rongHang > availableSize.Width + 0.5
                && _buoc < 3 * n)
            {
                // Chưa hết cách co: thu thêm một bước và đo lại.
                _buoc += 1;
                // Once shrinking happened this call, loosening is skipped, so the loop cannot step
                // back and forth between two states.
                doiThuGon = true;
                continue;
            }

            // Đủ chỗ và chưa vừa co trong lượt này: thử nới lại một bước
            // nếu bề rộng đã ghi của phần tử ở bước trước vẫn vừa.
            if (!doiThuGon && _buoc > 0)
            {
                // Index of the element most recently shrunk at the current step, the one loosening
                // would restore. Example, n = 4, _buoc = 6: step 6 - 4 = 2 in the button stage, so
                // index 4 - 2 = 2.
                int nutCo = _buoc <= n
                    ? n - _buoc
                    : _buoc <= 2 * n ? n - (_buoc - n) : n - (_buoc - 2 * n);
                double rongHienTai =
                    nut[nutCo].DesiredSize.Width;
                var bang = _buoc <= n ? _rongDay : _buoc <= 2 * n ? _rongGonChu : _rongGonLon;
                // Predicted width is the row width with this element's current width swapped for
                // its recorded width one step back. If no width was recorded, the step is released
                // untested and the next pass grows it again if needed.
                if (bang.TryGetValue(nut[nutCo], out object? rongNho)
                    && rongHang - rongHienTai + (double)rongNho! > availableSize.Width + 0.5)
                {
                    break;
                }
                _buoc -= 1;
                continue;
            }
            break;
        }

        // Returns the row width measured, which may exceed the available width once every step is
        // used.
        return new Size(rongHang, caoHang);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Xếp các phần tử thành một hàng, mỗi phần tử nhận đúng bề rộng Desired.
        double x = 0;
        foreach (UIElement phanTu in InternalChildren)
        {
            double rong = phanTu.DesiredSize.Width;
            // Each child takes the full panel height whatever its own desired height.
            phanTu.Arrange(new Rect(x, 0, rong, finalSize.Height));
            x += rong;
        }
        return finalSize;
    }
}
