using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace GalbeLix.App;

/// <summary>
/// Vết đo thời gian khởi động — CHỈ bật khi đặt biến môi trường
/// ZALLETIA_TRACE_KHOIDONG. Mỗi mốc ghi mili-giây trôi qua và thời gian CPU —
/// để phân biệt đang ĐỢI (Thức tỉnh Unikey, kiểm tra bản cập nhật) với đang
/// TỐN CPU (dựng CAViệt, dán thẻ, cắm công cụ). Số trình động, hai lần chạy
/// khác nhau: đo một lần là sai lầm cổ điển — chạy lại mới tin.
/// </summary>
internal static class KhoiDongTrace
{
    /// <summary>
    /// Read once when the class is first used, so setting the variable after startup has no effect.
    /// Any non-empty value turns tracing on.
    /// </summary>
    private static readonly bool Bat = !string.IsNullOrEmpty(
        Environment.GetEnvironmentVariable("ZALLETIA_TRACE_KHOIDONG"));
    /// <summary>
    /// Started on first use of the class, so the first milestone's elapsed time is measured from
    /// then, not from process start.
    /// </summary>
    private static readonly Stopwatch DongHo = Stopwatch.StartNew();
    private static readonly Process TienTrinh = Process.GetCurrentProcess();
    private static double _msTruoc;
    private static TimeSpan _cpuTruoc = TimeSpan.Zero;
    private static readonly List<string> Dong = new();

    public static void Moc(string ten, string? chiTiet = null)
    {
        if (!Bat) return;
        var ms = DongHo.Elapsed.TotalMilliseconds;
        TienTrinh.Refresh();
        // TotalProcessorTime is cumulative for the process, so the CPU delta is the difference
        // from the previous milestone. For example, 120 ms then 150 ms shows +30 CPU.
        var cpu = TienTrinh.TotalProcessorTime;
        var dong = string.Format(CultureInfo.InvariantCulture,
            "{0,8:0} ms  (+{1,7:0} trôi, +{2,7:0} CPU)  {3}{4}",
            ms, ms - _msTruoc, (cpu - _cpuTruoc).TotalMilliseconds, ten,
            chiTiet is null ? "" : "  [" + chiTiet + "]");
        _msTruoc = ms;
        _cpuTruoc = cpu;
        Dong.Add(dong);
        Console.Error.WriteLine($"[khởi động] {dong}");
    }

    public static void Ghi()
    {
        if (!Bat) return;
        // Only IO and access errors are swallowed, so a read-only install folder does not stop
        // startup.
        try
        {
            var duong = Path.Combine(AppContext.BaseDirectory, "khoi-dong-trace.txt");
            var tong = string.Format(CultureInfo.InvariantCulture,
                "# pid {0}  bắt đầu {1:yyyy-MM-dd HH:mm:ss}  tổng CPU {2:0} ms",
                TienTrinh.Id, TienTrinh.StartTime, TienTrinh.TotalProcessorTime.TotalMilliseconds);
            // The process summary line comes first, then the milestones in call order. Each run
            // overwrites the file.
            File.WriteAllLines(duong, new[] { tong }.Concat(Dong));
            Console.Error.WriteLine($"[khởi động] đã ghi {duong}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
