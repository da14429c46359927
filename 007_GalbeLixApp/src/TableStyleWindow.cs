/*
 * Runs the table-style manager over a TableStyleDraft. The window lists the draft's names through
 * the "List" filter, previews the selected style, and sends create, modify, delete and
 * make-current actions to the draft. NapDanhSach reloads the list and CapNhat syncs the labels,
 * buttons and preview to the selection. The _dangNap flag stops selection events from re-entering
 * that reload. New styles are named in TableStyleNewWindow and edited in TableStyleModifyWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.App
{
    /// <summary>
    /// Quản lý kiểu bảng. Bấm một kiểu là xem trước; nút "Đặt hiện tại" đặt kiểu
    /// đang chọn làm kiểu hiện tại.
    /// </summary>
    public partial class TableStyleWindow : Window
    {
        /// <summary>
        /// Optional source of a sample table, passed unchanged to the modify dialog.
        /// </summary>
        private readonly Func<CadTable?>? _bangMau;
        private string? _dangChon;

        /// <summary>Bản nháp đã sửa; <b>huỷ thì bỏ đi</b>.</summary>
        public TableStyleDraft Draft { get; }

        /// <summary>True nếu đã bấm Đóng (bản nháp cần ghi); false nếu bấm ✕ (bỏ đi).</summary>
        public bool DaDong { get; private set; }

        /// <param name="draft">Bản nháp.</param>
        /// <param name="bangMau">Lấy bảng mẫu để xem trước khi sửa kiểu; có thể null.</param>
        public TableStyleWindow(TableStyleDraft draft, Func<CadTable?>? bangMau = null)
        {
            InitializeComponent();
            Draft = draft;
            _bangMau = bangMau;
            DatChu();

            // Index 0 is "all styles" and index 1 is "in use"; BoLoc depends on this order.
            LietKeBox.Items.Add(Chuoi("TbS_LietKeTatCa", "Tất cả kiểu"));
            LietKeBox.Items.Add(Chuoi("TbS_LietKeDangDung", "Kiểu đang dùng"));
            LietKeBox.SelectedIndex = 0;

            // The field starts true, so the change events raised by InitializeComponent and by
            // SelectedIndex = 0 are ignored until here.
            _dangNap = false;
            NapDanhSach(draft.CurrentName);
        }

        /// <summary>
        /// While true, Style_Changed and LietKe_Changed return at once.
        /// </summary>
        private bool _dangNap = true;

        private string Chuoi(string khoa, string macDinh)
        {
            // Looks up a localized string resource and falls back to the built-in text when the
            // key is missing or not a string.
            return TryFindResource(khoa) as string ?? macDinh;
        }

        private void DatChu()
        {
            Title = Chuoi("TbS_TieuDe", "Kiểu bảng");
            NhanDanhSach.Text = Chuoi("TbS_NhanDanhSach", "Kiểu:");
            NhanLietKe.Text = Chuoi("TbS_NhanLietKe", "Liệt kê:");
            NutDatHienTai.Content = Chuoi("TbS_NutDatHienTai", "Đặt hiện tại");
            NutTaoMoi.Content = Chuoi("TbS_NutTaoMoi", "Tạo mới...");
            NutSua.Content = Chuoi("TbS_NutSua", "Sửa...");
            NutXoa.Content = Chuoi("TbS_NutXoa", "Xoá");
            NutDong.Content = Chuoi("TbS_NutDong", "Đóng");
        }

        private TableStyleListFilter BoLoc
        {
            get
            {
                // Any index other than 1, including -1, means no filter.
                return LietKeBox.SelectedIndex == 1
                    ? TableStyleListFilter.InUse
                    : TableStyleListFilter.All;
            }
        }

        private void NapDanhSach(string? chon)
        {
            // Blocks Style_Changed while items are cleared and added, so CapNhat does not run for
            // each step.
            _dangNap = true;
            StyleList.Items.Clear();
            foreach (var ten in Draft.Visible(BoLoc))
            {
                StyleList.Items.Add(ten);
            }

            // Cleared before selecting, so the selection change below is handled. The explicit
            // CapNhat still runs when the selection does not change, for example null to null on
            // an empty list.
            _dangNap = false;
            // Matches ignoring case, so "standard" selects "Standard". If there is no match it
            // takes the first item, and null if the list is empty.
            StyleList.SelectedItem = StyleList.Items.Cast<string>().FirstOrDefault(
                                         x => x.Equals(chon ?? "", StringComparison.OrdinalIgnoreCase))
                                     ?? StyleList.Items.Cast<string>().FirstOrDefault();
            CapNhat();
        }

        /// <summary>Đồng bộ nhãn, nút bấm với kiểu đang chọn.</summary>
        private void CapNhat()
        {
            _dangChon = StyleList.SelectedItem as string;
            NhanHienTai.Text = Chuoi("TbS_HienTai", "Kiểu bảng hiện tại:") + " " + Draft.CurrentName;

            NhanXemTruoc.Text = Chuoi("TbS_XemTruoc", "Xem trước của:") + " " + _dangChon;
            // The draft decides which styles are deletable; a null selection is passed as is.
            NutXoa.IsEnabled = Draft.CanDelete(_dangChon);
            NutSua.IsEnabled = _dangChon != null;
            NutDatHienTai.IsEnabled = _dangChon != null;

            VeXemTruoc();
        }

        private void VeXemTruoc()
        {
            // Draft.Get receives _dangChon even when it is null; the three strings are the sample
            // row labels.
            TablePreview.VeBang(PreviewCanvas, Draft.Get(_dangChon),
                                Chuoi("TbS_ChuTieuDe", "Tiêu đề"),
                                Chuoi("TbS_ChuDauCot", "Đầu cột"),
                                Chuoi("TbS_ChuDuLieu", "Dữ liệu"));
        }

        private void Style_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap)
            {
                return;
            }

            CapNhat();
        }

        private void LietKe_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap)
            {
                return;
            }

            // Rebuilds under the new filter and keeps the current style if it is still listed;
            // otherwise the first one is selected.
            NapDanhSach(_dangChon);
        }

        private void Preview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws so the preview follows the canvas size.
            VeXemTruoc();
        }

        private void MakeCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (_dangChon == null)
            {
                return;
            }

            Draft.SetCurrent(_dangChon);
            // Reloads instead of only calling CapNhat, since the in-use filter's list can change
            // along with the current style.
            NapDanhSach(_dangChon);
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var hop = new TableStyleNewWindow(Draft.Names, _dangChon ?? Draft.CurrentName)
            {
                Owner = this
            };
            if (hop.ShowDialog() != true)
            {
                return;
            }

            if (Draft.Create(hop.TenMoi, hop.BatDauTu, out var kieuDung) != TableStyleNameOutcome.Ok
                || kieuDung == null)
            {
                return;
            }

            // Switches to the unfiltered list so the new name is listed and can be selected.
            LietKeBox.SelectedIndex = 0;
            NapDanhSach(kieuDung.Name);
            // Opens the editor right away on the new style.
            SuaKieu(kieuDung.Name);
        }

        private void Modify_Click(object sender, RoutedEventArgs e)
        {
            if (_dangChon != null)
            {
                SuaKieu(_dangChon);
            }
        }

        private void SuaKieu(string ten)
        {
            var goc = Draft.Get(ten);
            if (goc == null)
            {
                return;
            }

            // The dialog edits a clone, so the draft stays unchanged unless the result is
            // accepted. The callback counts uses of a cell style within this table style.
            var hop = new TableStyleModifyWindow(goc.Clone(), _bangMau,
                                                 kieuO => Draft.CountTablesUsingCellStyle(ten, kieuO))
            {
                Owner = this
            };
            if (hop.ShowDialog() == true)
            {
                Draft.Replace(ten, hop.Ket);
            }

            // Runs after either outcome so the preview shows the stored style.
            CapNhat();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_dangChon == null || !Draft.Delete(_dangChon))
            {
                return;
            }

            // The deleted name is gone, so selection falls back to the current style.
            NapDanhSach(Draft.CurrentName);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Marks the draft as to be saved; closing with ✕ leaves this false.
            DaDong = true;
        }
    }
}
