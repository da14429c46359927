/*
 * Serves the same MCP bridge either over stdio or, when "--http" is among the arguments, over
 * HTTP. In stdio mode it sends console output and all logging to standard error, registers
 * services through DangKy with a new KhachPipe plus the stdio transport, and runs the host until
 * it stops. In HTTP mode CheDoHttp parses the flags into a KetQuaPhanTich, gets a token from a
 * file, starts MayChuHttp with the parsed options, prints connection guidance to stdout, and waits
 * for Ctrl+C before disposing the server. Exit codes are 2 for bad flags, 3 for a token-file
 * failure, 4 when the port cannot be opened, and 0 otherwise.
 */
using ZalleTia.Mcp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The check runs before stdout is redirected, so HTTP mode keeps stdout for human-readable output.
if (CheDoHttp.CoCo(args))
    return await CheDoHttp.ChayAsync(args);

// stdout là ĐƯỜNG CÁP MCP — không in gì ra đó; mọi thứ in ra Console đi sang Console.Error.
Console.SetOut(Console.Error);

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
// A threshold of Trace sends every log level to standard error, so no log line lands on stdout.
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

builder.Services.DangKy(new KhachPipe())
    .WithStdioServerTransport();

await builder.Build().RunAsync();
return 0;

namespace ZalleTia.Mcp
{
    /// <summary>
    /// Chế độ HTTP: cùng cầu MCP, phát ra mạng thay vì stdio. Tách ra khỏi
    /// Program để kiểm thử được việc đọc cờ.
    /// </summary>
    public static class CheDoHttp
    {
        /// <summary>
        /// The comparison is ordinal and exact, so "--HTTP" does not match and the program falls
        /// through to stdio mode.
        /// </summary>
        public static bool CoCo(string[] args) =>
            args.Contains("--http", StringComparer.Ordinal);

        /// <summary>Đọc cờ. Trả Loi khác rỗng nếu cờ vô nghĩa — không đoán bừa, nói rõ rồi thoát.</summary>
        public static KetQuaPhanTich PhanTich(string[] args)
        {
            var tuyChon = new TuyChonHttp();
            string? tep = null;
            bool hien = false;

            // Every argument must be a known flag. A flag that takes a value advances i past that
            // value with ++i, so the value is never read as a flag. The first bad input returns at
            // once with the options gathered so far and an error message.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--http":
                        break;

                    case "--port":
                        // "--port 0", "--port abc", or "--port" as the last argument all fail.
                        // "--port 8080" sets Cong to 8080.
                        if (i + 1 >= args.Length || !int.TryParse(args[++i], out var cong) || cong is < 1 or > 65535)
                            return new(tuyChon, tep, hien, "--port cần số từ 1 đến 65535.");
                        tuyChon.Cong = cong;
                        break;

                    case "--token-file":
                        if (i + 1 >= args.Length) return new(tuyChon, tep, hien, "--token-file cần đường dẫn.");
                        tep = args[++i]; break;

                    case "--allow-origin":
                        if (i + 1 >= args.Length) return new(tuyChon, tep, hien, "--allow-origin cần một Origin.");
                        tuyChon.OriginChoPhep.Add(args[++i].TrimEnd('/')); break;

                    case "--allow-host":
                        if (i + 1 >= args.Length) return new(tuyChon, tep, hien, "--allow-host cần một tên host.");
                        tuyChon.HostChoPhep.Add(args[++i]); break;

                    case "--public-url":
                        if (i + 1 >= args.Length) return new(tuyChon, tep, hien, "--public-url cần địa chỉ công khai, ví dụ https://ten-cua-ban.example.");
                        if (!Uri.TryCreate(args[++i], UriKind.Absolute, out var cong2) ||
                            (cong2.Scheme != "https" && !(cong2.Scheme == "http" && cong2.IsLoopback)) ||
                            cong2.AbsolutePath != "/" || cong2.Query.Length > 0 || cong2.Fragment.Length > 0)
                            return new(tuyChon, tep, hien, "--public-url phải là https://máy[:cổng] (không đường dẫn); http chỉ cho loopback.");
                        tuyChon.DiaChiCongKhai = cong2; break;

                    case "--show-token":
                        hien = true; break;

                    case "--listen-all-i-understand-the-risk":
                        tuyChon.NgheMoiDiaChi = true; break;

                    default:
                        return new(tuyChon, tep, hien, $"Cờ không hiểu: {args[i]}");
                }
            }
            // A null Loi means success. A repeated --port or --public-url keeps the last value,
            // while --allow-origin and --allow-host accumulate.
            return new(tuyChon, tep, hien, null);
        }

        public static async Task<int> ChayAsync(string[] args)
        {
            var kq = PhanTich(args);
            if (kq.Loi is not null)
            {
                Console.Error.WriteLine("Lỗi: " + kq.Loi);
                return 2;
            }

            // Without --token-file, the path comes from TokenMcp.TepMacDinh.
            var tepToken = kq.TepToken ?? TokenMcp.TepMacDinh();
            string token;
            try { token = TokenMcp.LayHoacTao(tepToken); }
            catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Tệp token có thể bị khoá hoặc không ghi được — không để ngoại lệ lọt, thoát mã 3.
                Console.Error.WriteLine("Không khởi động: " + e.Message);
                return 3;
            }

            MayChuHttp may;
            try
            {
                may = new MayChuHttp(new KhachPipe(), token, kq.TuyChon);
                // Only HttpListenerException and InvalidOperationException become exit code 4. Any
                // other exception from construction or Start propagates.
                may.Start();
            }
            catch (Exception e) when (e is System.Net.HttpListenerException or InvalidOperationException)
            {
                Console.Error.WriteLine($"Không mở được cổng {kq.TuyChon.Cong}: {e.Message}");
                return 4;
            }

            // Ở chế độ HTTP stdout dành cho người đọc — in tiếng Việt bằng UTF-8.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }

            var ra = Console.Out;
            ra.WriteLine($"Cầu MCP (HTTP) đang chạy: http://127.0.0.1:{kq.TuyChon.Cong}/mcp");
            ra.WriteLine("Token Bearer nằm ở: " + tepToken + (kq.HienToken ? "" : "  (thêm --show-token để in ra đây)"));
            if (kq.HienToken) ra.WriteLine("Token: " + token);
            ra.WriteLine("Gửi kèm tiêu đề:  Authorization: Bearer <token>   — thiếu/sai token → 401.");
            ra.WriteLine("ZalleTia phải đang mở; các ô duyệt Chạy/Bỏ và Có/Không vẫn hiện trong ZalleTia như cũ.");
            var chieu = kq.TuyChon.DiaChiCongKhai;
            if (chieu is not null)
            {
                var goc = chieu.GetLeftPart(UriPartial.Authority);
                ra.WriteLine("OAuth BẬT. URL nhập cho khách MCP từ xa: " + goc + "/mcp");
                ra.WriteLine("Đường hầm của bạn phải chuyển " + goc + " về http://127.0.0.1:" + kq.TuyChon.Cong + " và ghi lại tiêu đề Host về localhost.");
                ra.WriteLine("Khi khách xin quyền, trang đồng ý hỏi token ở trên (tệp mcp-token.txt) — chỉ chủ máy có.");
                ra.WriteLine("CẢNH BÁO: cổng đi qua dịch vụ đường hầm bên thứ ba; mọi lệnh đổi bản vẽ vẫn hiện ô duyệt trong ZalleTia — đừng bật \"tin cậy phiên này\".");
            }
            if (kq.TuyChon.NgheMoiDiaChi)
            {
                ra.WriteLine("CẢNH BÁO: đang nghe MỌI địa chỉ mạng — ai tới được máy này và có token đều điều khiển được bản vẽ.");
                ra.WriteLine("         Chỉ dùng trong mạng tin cậy; không đưa cổng này ra Internet khi chưa có lớp bảo vệ riêng.");
            }
            ra.WriteLine("Nhấn Ctrl+C để dừng.");

            using var dung = new CancellationTokenSource();
            // Setting e.Cancel stops Ctrl+C from killing the process, so the delay below is
            // cancelled, the server is disposed, and the method returns 0.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; dung.Cancel(); };
            try { await Task.Delay(Timeout.Infinite, dung.Token); } catch (OperationCanceledException) { }
            await may.DisposeAsync();
            return 0;
        }

        /// <summary>Kết quả phân tích cờ; Loi khác null nếu cờ không hợp lệ.</summary>
        public sealed record KetQuaPhanTich(TuyChonHttp TuyChon, string? TepToken, bool HienToken, string? Loi);
    }
}
