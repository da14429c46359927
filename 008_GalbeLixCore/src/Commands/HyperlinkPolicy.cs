namespace GalbeLix.Core.Commands;

/// <summary>
/// A hyperlink URL is metadata the drawing carries; it came with the document, not from this
/// machine's user. A .td2 opened from elsewhere must not be able to start a program by accident,
/// so the scheme allowlist is closed: only http, https and mailto are opened automatically.
/// </summary>
public static class HyperlinkPolicy
{
    /// <summary>
    /// The only schemes the program itself will open from a document hyperlink.
    /// file: and other schemes are excluded on purpose.
    /// </summary>
    public static readonly string[] LuocDoChoPhep = { "http", "https", "mailto" };

    /// <summary>
    /// Empty, relative or unparsable URLs and any scheme outside the list return false with
    /// chuanHoa left empty.
    /// </summary>
    public static bool DuocMoTuDong(string? url, out string chuanHoa)
    {
        chuanHoa = "";
        var s = (url ?? "").Trim();
        if (s.Length == 0) return false;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return false;
        // Scheme comparison ignores case, so "HTTP:" is accepted.
        if (!LuocDoChoPhep.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase)) return false;
        // The Uri's absolute form is returned, so callers should open chuanHoa rather than the raw
        // text.
        chuanHoa = uri.AbsoluteUri;
        return true;
    }

    public static string LyDoTuChoi(string? url)
        => $"Không mở tự động: {url} — chỉ mở {string.Join("/", LuocDoChoPhep)}. " +
           "Siêu liên kết đi theo bản vẽ của người khác nên không giao thẳng cho hệ thống; chép đường dẫn ra nếu bạn tin nguồn.";
}
