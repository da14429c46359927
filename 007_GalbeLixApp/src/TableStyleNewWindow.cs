using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;

namespace GalbeLix.App
{
    /// <summary>
    /// Tạo kiểu bảng mới: tên mới + dựa trên kiểu nào. Gợi ý sẵn tên bản sao
    /// như AutoCAD. Đóng bằng Enter (<c>IsDefault</c>) hoặc Esc (<c>IsCancel</c>).
    /// </summary>
    public partial class TableStyleNewWindow : Window
    {
        private readonly IReadOnlyList<string> _daCo;

        /// <summary>Tên kiểu bảng mới đã nhập; rỗng nếu huỷ.</summary>
        public string TenMoi { get; private set; } = "";

        /// <summary>Kiểu bảng nguồn đã chọn; rỗng nếu huỷ.</summary>
        public string BatDauTu { get; private set; } = "";

        /// <param name="tenDaCo">Tên mọi kiểu đã có, để kiểm tra trùng và sinh chữ mặc định.</param>
        /// <param name="batDauMacDinh">Kiểu được chọn sẵn ở ô "Bắt đầu từ".</param>
        public TableStyleNewWindow(IReadOnlyList<string> tenDaCo, string batDauMacDinh)
        {
            InitializeComponent();
            _daCo = tenDaCo;
            DatChu();

            foreach (var ten in tenDaCo)
            {
                BatDauBox.Items.Add(ten);
            }

            // Picks the style matching the default name case-insensitively, else the first one.
            // The selection stays null when the list is empty.
            BatDauBox.SelectedItem = tenDaCo.FirstOrDefault(t =>
                                         t.Equals(batDauMacDinh, StringComparison.OrdinalIgnoreCase))
                                     ?? tenDaCo.FirstOrDefault();

            // Falls back to the given default name when nothing could be selected, so a copy name
            // is still suggested.
            TenBox.Text = TableStyleDialogEngine.SuggestCopyName(BatDauBox.SelectedItem as string
                                                                  ?? batDauMacDinh, tenDaCo);
            // Selecting the whole suggestion lets typing replace it at once.
            TenBox.SelectAll();
            TenBox.Focus();
        }

        private string Chuoi(string khoa, string macDinh)
        {
            // A missing resource key, or a resource that is not a string, falls back to the
            // built-in text.
            return TryFindResource(khoa) as string ?? macDinh;
        }

        private void DatChu()
        {
            Title = Chuoi("TbN_TieuDe", "Tạo kiểu bảng mới");
            NhanTen.Text = Chuoi("TbN_NhanTen", "Tên kiểu mới:");
            NhanBatDau.Text = Chuoi("TbN_NhanBatDau", "Bắt đầu từ:");
            NutTiepTuc.Content = Chuoi("TbN_NutTiepTuc", "Tiếp tục");
            NutHuy.Content = Chuoi("TbN_NutHuy", "Huỷ");
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The raw text is validated, but only the trimmed text is stored on success.
            switch (TableStyleDialogEngine.ValidateNewName(TenBox.Text, _daCo))
            {
                case TableStyleNameOutcome.Ok:
                    TenMoi = TenBox.Text.Trim();
                    // This stays empty when the combo box has no selection.
                    BatDauTu = BatDauBox.SelectedItem as string ?? "";
                    // Setting DialogResult closes the dialog. Cancelling with Esc leaves both
                    // properties empty.
                    DialogResult = true;
                    return;
                case TableStyleNameOutcome.Duplicate:
                    LoiText.Text = Chuoi("TbN_LoiTrung", "Đã có kiểu bảng mang tên này.");
                    LoiText.Visibility = Visibility.Visible;
                    TenBox.Focus();
                    return;
                // Every other outcome gets the generic message, and the dialog stays open for
                // another try.
                default:
                    LoiText.Text = Chuoi("TbN_LoiTen", "Tên kiểu bảng không hợp lệ.");
                    LoiText.Visibility = Visibility.Visible;
                    TenBox.Focus();
                    return;
            }
        }
    }
}
