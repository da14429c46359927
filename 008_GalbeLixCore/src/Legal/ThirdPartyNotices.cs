namespace GalbeLix.Core.Legal;

/// <summary>Thông báo bản quyền của các thư viện bên thứ ba mà ZalleTia dùng (lệnh NOTICES).</summary>
public static class ThirdPartyNotices
{
    private static readonly (string Ten, string GiayPhep, string BanQuyen)[] ThuVien =
    [
        ("SkiaSharp", "MIT", "Copyright (c) 2015-2016 Xamarin, Inc.; Copyright (c) 2017-2018 Microsoft Corporation"),
        ("Microsoft.ML.OnnxRuntime", "MIT", "Copyright (c) Microsoft Corporation"),
        ("Microsoft.ML.Tokenizers", "MIT", "Copyright (c) .NET Foundation and Contributors"),
        ("ModelContextProtocol", "Apache-2.0", "Copyright (c) Anthropic and Contributors"),
        ("Microsoft.Extensions.Hosting", "MIT", "Copyright (c) .NET Foundation and Contributors"),
    ];

    /// <summary>Toàn văn thông báo, mỗi thư viện một đoạn.</summary>
    public static string Render()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ZalleTia dùng các thư viện bên thứ ba sau:");
        foreach (var (ten, giayPhep, banQuyen) in ThuVien)
        {
            sb.AppendLine();
            sb.AppendLine($"{ten} — giấy phép {giayPhep}");
            sb.AppendLine(banQuyen);
        }
        return sb.ToString();
    }
}
