using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalbeLix.Core;

/// <summary>
/// Nguồn version duy nhất cho ZalleTia — đồng bộ UI và title bar.
/// VERSION.txt: "ZalleTia x.y.z" (một dòng).
/// </summary>
public static class ProductInfo
{
    public const string ProductName = "ZalleTia";

    /// <summary>Dự phòng khi không tìm thấy VERSION.txt.</summary>
    public const string DefaultVersion = "3.6.10";

    private static string? _version;

    /// <summary>
    /// Resolved on first read and cached; ResolveVersion never returns null, so the lookup runs
    /// once per process unless threads race on the first read.
    /// </summary>
    public static string Version => _version ??= ResolveVersion();

    public const string Copyright = "© ZalleTia — architectural drafting workflow.";

    /// <summary>Chỉ .NET đang chạy (vd: .NET 8.0.26).</summary>
    public static string Runtime => RuntimeInformation.FrameworkDescription;

    /// <summary><c>3.6.8+sha</c> → <c>3.6.8</c> (bỏ phần sau dấu <c>+</c>). Không có <c>+</c> thì giữ nguyên chuỗi đã trim.</summary>
    /// <remarks>
    /// <para>Dùng cho nhãn ngắn + tiêu đề cửa sổ.</para>
    /// <para>Chữ số <b>x.y.z</b> là nhận diện chính; hậu tố SHA có thể bỏ qua khi trình bày ngắn gọn.</para>
    /// </remarks>
    public static string RutGonPhienBan(string phienBan)
    {
        if (string.IsNullOrWhiteSpace(phienBan)) return "";
        var s = phienBan.Trim();
        var idx = s.IndexOf('+');
        // Example: " 3.6.12+abc " gives "3.6.12"; "+abc" gives an empty string.
        var before = idx >= 0 ? s[..idx] : s;
        return before.Trim();
    }

    /// <summary><c>ZalleTia x.y.z — Tên bản vẽ [Tầng]</c> — luôn đọc <see cref="Version"/>.</summary>
    public static string TieuDeCuaSo(string? tenBanVe, string? tenTang)
    {
        var gon = RutGonPhienBan(Version);
        // TrimEnd drops the trailing space when the shortened version is empty, leaving just
        // "ZalleTia".
        var phan = $"ZalleTia {gon}".TrimEnd();
        // Without a drawing name the floor name is ignored.
        if (string.IsNullOrEmpty(tenBanVe)) return phan;
        var tang = string.IsNullOrWhiteSpace(tenTang) ? "" : $" [{tenTang}]";
        return phan + " — " + tenBanVe + tang;
    }

    private static string ResolveVersion()
    {
        var asm = typeof(ProductInfo).Assembly;

        // Informational version của assembly, vd "3.6.12" hoặc "3.6.12+sha"
        var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        // The assembly attribute takes priority, so VERSION.txt is read only when it is missing or
        // blank. The value keeps any "+suffix"; callers shorten it.
        if (!string.IsNullOrWhiteSpace(attr?.InformationalVersion))
            return attr.InformationalVersion.Trim();

        // VERSION.txt ở thư mục chạy / thư mục cha
        var fromFile = TryReadVersionFile();
        if (fromFile is not null) return fromFile;

        // Last resort
        return DefaultVersion;
    }

    /// <summary>Tìm VERSION.txt ở thư mục chạy, thư mục assembly và các thư mục cha; trả null nếu không đọc được version.</summary>
    internal static string? TryReadVersionFile()
    {
        foreach (var dir in EnumerateSearchDirectories())
        {
            var file = Path.Combine(dir, "VERSION.txt");
            if (!File.Exists(file)) continue;

            // Only the first line counts. A blank first line, or one holding only the prefix,
            // skips this file and the search goes on to the next directory.
            var parsed = ParseVersionFileFirstLine(File.ReadLines(file).FirstOrDefault());
            if (parsed is not null) return parsed;
        }

        return null;
    }

    public static string? ParseVersionFileFirstLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var s = line.Trim();

        const string prefix = "ZalleTia ";
        // The prefix match ignores case, so "zalletia 3.6.10" gives "3.6.10"; a line without the
        // prefix is returned trimmed as is.
        if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            s = s[prefix.Length..].Trim();

        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static IEnumerable<string> EnumerateSearchDirectories()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var start in CandidateRoots())
        {
            // Duplicates are dropped by full path, ignoring case. The base directory and the
            // assembly directory often match, and the walk-up repeats the assembly directory.
            if (TryGetFullPath(start) is { } full && seen.Add(full))
                yield return full;
        }
    }

    private static string? TryGetFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            // A path that cannot be resolved is skipped instead of ending the search.
            return null;
        }
    }

    private static IEnumerable<string> CandidateRoots()
    {
        // Thư mục chạy
        yield return AppContext.BaseDirectory;

        // Assembly dir (installed bundle often equals BaseDirectory)
        var asmDir = Path.GetDirectoryName(typeof(ProductInfo).Assembly.Location);
        // A null here is dropped by TryGetFullPath.
        yield return asmDir!;

        // Walk up tối đa 8 cấp thư mục cha
        var current = asmDir;
        // The first pass yields the assembly directory again, so at most 7 parents are added. The
        // walk stops early at the root, where GetDirectoryName returns null.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(current); i++)
        {
            yield return current;
            current = Path.GetDirectoryName(current);
        }
    }
}
