/*
 * Rebuilds the dock palette's tool buttons from the current architecture catalog, filtered by the
 * selected category and the search box text. The category list is filled on the first call. A
 * non-blank query may switch the library language, and a hint line reports how many tools match.
 * Each call clears the host and bumps a generation counter shared with the asynchronous thumbnail
 * callbacks. It then adds at most 120 buttons wired to the palette click, double-click and drag
 * handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using GalbeLix.Aec;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core;
using Microsoft.Win32;

namespace GalbeLix.App
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------------------
        //  Thư viện dock (bấm để vẽ / mặc định đặt theo QuickInsert*): lọc theo mục và từ tìm kiếm;
        //  nhận diện ngôn ngữ thư viện theo từ tìm kiếm.
        // ---------------------------------------------------------------------

        private void SyncDockPaletteTools()
        {
            if (DockPaletteCategoryList == null || DockPaletteToolsHost == null) return;

            // Categories are filled only while ItemsSource is still null, and index 0 is selected
            // so later calls can read a selected item.
            if (DockPaletteCategoryList.ItemsSource == null)
            {
                var cats = NhomXepTheoBoMon();
                DockPaletteCategoryList.ItemsSource = NhomTheoDauMuc(cats);
                DockPaletteCategoryList.SelectedIndex = 0;
            }

            var q = DockPaletteSearchBox?.Text;
            var trimmed = !string.IsNullOrWhiteSpace(q);
            if (trimmed)
            {
                // A recognized language switches the library labels before the captions below are
                // built; a null result leaves the language unchanged.
                var ngonNgu = CatalogLabelLocalizer.DetectLanguage(q!);
                if (ngonNgu != null) ApplyLibraryLanguage(ngonNgu, 0);
            }

            // "*" means all categories and stays in effect when the selection is not a
            // PaletteCategoryChoice.
            var cid = "*";
            if (DockPaletteCategoryList.SelectedItem is PaletteCategoryChoice pcHit)
                cid = pcHit.Id;
            if (DockPaletteSearchWatermark != null)
                DockPaletteSearchWatermark.Visibility =
                    string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;

            // Showcase mode applies only with the "*" category and a blank query; typing "door"
            // under "*" switches to Search instead.
            var gioiThieu =
                string.Equals(cid, "*", StringComparison.Ordinal) &&
                !trimmed;

            var hits = gioiThieu
                ? ArchitectureCatalogSearch.Showcase(ArchitectureContent.Current, 120)
                : ArchitectureCatalogSearch.Search(ArchitectureContent.Current, q, cid);

            // Dòng trạng thái thư viện: đếm số kết quả đang khớp.
            if (DockPaletteSearchHint != null)
            {
                if (gioiThieu)
                {
                    DockPaletteSearchHint.Text = string.Format(
                        ChuoiGiaoDien("Hint_LibShowcaseFmt"),
                        ArchitectureContent.Current.Categories?.Count ?? 0);
                }
                else
                {
                    var q0 = trimmed ? q!.Trim() : null;
                    var baseMsg = q0 == null
                        ? string.Format(ChuoiGiaoDien("Hint_LibCountInCategoryFmt"), hits.Count)
                        : string.Format(ChuoiGiaoDien("Hint_LibCountForQueryFmt"), hits.Count, q0);
                    // The hint mentions the render cap only when there are more than 120 hits,
                    // because the loop below draws just the first 120.
                    DockPaletteSearchHint.Text = hits.Count > 120
                        ? string.Format(ChuoiGiaoDien("Hint_LibRenderCapFmt"), baseMsg, 120)
                        : baseMsg;
                }
            }

            DockPaletteToolsHost.Children.Clear();
            // Each rebuild takes a new generation number. A thumbnail callback compares it with
            // the field, so an image that finishes after a later rebuild is dropped instead of
            // landing on a button that is gone.
            var theHe = ++_dockPaletteTheHe;
            var smallStyle = (Style)FindResource("PaletteToolSmall");

            foreach (var hit in hits.Take(120))
            {
                var t = hit.Tool;
                var cap = CatalogLabelLocalizer.ToolCaption(t, ArchitectureContent.Current, null);
                var btn = new Button
                {
                    Style = smallStyle,
                    Tag = t.Tag,
                    ToolTip = cap + "\n" + hit.CategoryTitle,
                    Focusable = false
                };
                RibbonAtt.SetCaption(btn, cap);
                var btnRef = btn; // local cho callback
                RibbonAtt.SetIcon(btn, SymbolPreview.ForToolAsync(t, ArchitectureContent.Current,
                    () => theHe == _dockPaletteTheHe,          // còn đúng thế hệ? nếu không thì bỏ qua ảnh cũ
                    img => RibbonAtt.SetIcon(btnRef, img)));   // vẽ thumbnail vào đúng nút này
                btn.Click += PaletteTool_Click;
                btn.MouseDoubleClick += PaletteTool_DoubleClick;
                btn.PreviewMouseLeftButtonDown += PaletteTool_PreviewMouseDown;
                btn.PreviewMouseMove += PaletteTool_PreviewMouseMove;
                btn.PreviewMouseLeftButtonUp += PaletteTool_PreviewMouseUp;
                // What goes into the host is the element returned by AttachQuickInsertBadge for
                // this button and tag, not the bare button.
                DockPaletteToolsHost.Children.Add(AttachQuickInsertBadge(btn, t.Tag));
            }
        }
    }
}
