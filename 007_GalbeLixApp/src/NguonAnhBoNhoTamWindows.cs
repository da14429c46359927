using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GalbeLix.App;

/// <summary>
/// Ảnh trong bộ nhớ tạm của Windows cho PASTECLIP: có ảnh không, số thứ tự bộ nhớ tạm (đổi
/// mỗi lần có gì mới được chép) và ghi ảnh ra tệp PNG để chèn như ảnh tham chiếu.
/// </summary>
internal sealed class NguonAnhBoNhoTamWindows : GalbeLix.Core.Drafting.INguonAnhBoNhoTam
{
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    public bool CoAnh
    {
        get
        {
            try { return Clipboard.ContainsImage(); }
            catch (COMException) { return false; }
        }
    }

    public long SoThuTu => GetClipboardSequenceNumber();

    /// <summary>Ghi ảnh vào <paramref name="thuMuc"/>; không có ảnh hoặc ghi lỗi thì trả null.</summary>
    public string? LuuAnh(string thuMuc)
    {
        try
        {
            var anh = Clipboard.GetImage();
            if (anh is null) return null;
            Directory.CreateDirectory(thuMuc);
            var duong = Path.Combine(thuMuc, $"anh-dan-{SoThuTu}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(anh));
            using (var tep = File.Create(duong)) png.Save(tep);
            return duong;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            return null;
        }
    }
}
