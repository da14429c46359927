using System;
using System.Windows;

using GalbeLix.Core.Commands;

namespace GalbeLix.App;

/// <summary>Hộp nhỏ tìm tên cho kiểu ô bảng — dùng chung cho tạo mới và đổi tên,
/// để hai việc cùng một nơi kiểm tên trùng (yêu cầu 16).</summary>
public partial class TableCellStyleNameWindow : Window
{
    /// <summary>
    /// Set once by the constructor; true switches the title to the rename wording, otherwise the
    /// create wording is kept.
    /// </summary>
    private readonly bool _doiTen;
    private readonly Func<string, TableStyleNameOutcome> _kiem;

    public string Ten { get; private set; } = "";

    public TableCellStyleNameWindow(bool doiTen, string goiY, Func<string, TableStyleNameOutcome> kiem)
    {
        InitializeComponent();
        _doiTen = doiTen;
        _kiem = kiem;
        DatChu();
        TenBox.Text = goiY;
        TenBox.SelectAll();
        TenBox.Focus();
    }

    /// <summary>
    /// A missing resource key, or one holding a non-string, falls back to the built-in text.
    /// </summary>
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("TbKN_TieuDeTao", "Tạo kiểu ô mới");
        if (_doiTen) Title = Chuoi("TbKN_TieuDeDoi", "Đổi tên kiểu ô");
        NhanTen.Text = Chuoi("TbKN_NhanTen", "Tên kiểu ô:");
        NutOK.Content = Chuoi("TbM_NutOK", "OK");
        NutHuy.Content = Chuoi("TbM_NutHuy", "Cancel");
    }

    /// <summary>
    /// The trimmed name is what gets checked and stored, so leading or trailing spaces never reach
    /// the style list. Any outcome other than Ok keeps the box open and shows the same message.
    /// </summary>
    internal bool ThuChapNhan()
    {
        string ten = TenBox.Text.Trim();
        TableStyleNameOutcome ketQua = _kiem(ten);
        if (ketQua != TableStyleNameOutcome.Ok)
        {
            LoiText.Text = Chuoi("TbKN_LoiTen", "Tên kiểu ô không hợp lệ hoặc đã có.");
            LoiText.Visibility = Visibility.Visible;
            TenBox.Focus();
            return false;
        }
        Ten = ten;
        return true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult stays unset on rejection, so the window stays open for another try; Cancel
        // closes it without a check because the button is IsCancel.
        if (ThuChapNhan()) DialogResult = true;
    }

    /// <summary>Hỏi tên; trả về tên đã nhận, hoặc null nếu bỏ qua.</summary>
    public static string? Hoi(Window chu, bool doiTen, string goiY,
                              Func<string, TableStyleNameOutcome> kiem)
    {
        var hop = new TableCellStyleNameWindow(doiTen, goiY, kiem) { Owner = chu };
        // Ten is read only after a true result; closing or cancelling yields null even if a name
        // was typed.
        return hop.ShowDialog() == true ? hop.Ten : null;
    }
}
