/*
 * Serves MCP JSON-RPC over HTTP behind a bearer token stored in a local file. TokenMcp reads or
 * creates that token and compares presented values against it. MayChuHttp takes the token,
 * registers listener prefixes, and once started runs a background accept loop that hands each
 * request to its own task. Each request passes, in order, the loopback, Host, Origin,
 * OAuth-routing, path, bearer, method, concurrency and body-size checks before DieuPhoiAsync
 * builds a throwaway stateless MCP server for that single message. The semaphore, cancellation
 * source and service provider are shared by all requests and released in DisposeAsync.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ZalleTia.Mcp;

/// <summary>
/// Token Bearer cho cầu HTTP: 32 byte ngẫu nhiên, base64url, lưu một tệp riêng trên
/// máy; tạo nếu chưa có.
/// </summary>
public static class TokenMcp
{
    /// <summary>Số ký tự tối thiểu của phần Bearer để được chấp nhận (≈ 192 bit).</summary>
    public const int DoDaiToiThieu = 32;

    /// <summary>Đường dẫn tệp token mặc định: %LOCALAPPDATA%\ZalleTia\mcp-token.txt.</summary>
    public static string TepMacDinh()
    {
        string thuMuc = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return System.IO.Path.Combine(thuMuc, "ZalleTia", "mcp-token.txt");
    }

    /// <summary>
    /// Trả token hiện có trong <paramref name="tep"/>; nếu thiếu thì tạo 32 byte ngẫu
    /// nhiên (RNG mật mã), ghi dạng base64url không dấu chèn. Ném nếu tệp rỗng/ngắn.
    /// </summary>
    public static string LayHoacTao(string tep)
    {
        // An existing file is trusted as-is after trimming, so a hand-pasted token of any format
        // works if it has at least 32 characters; short or blank content throws instead of being
        // overwritten.
        if (System.IO.File.Exists(tep))
        {
            var c = System.IO.File.ReadAllText(tep, System.Text.Encoding.UTF8).Trim();
            if (c.Length < DoDaiToiThieu)
            {
                throw new InvalidOperationException(
                    $"Tệp token '{tep}' rỗng hoặc ngắn hơn {DoDaiToiThieu} ký tự — xoá tệp để tạo token mới, hoặc dán token dài hơn.");
            }

            return c;
        }
        // GetDirectoryName gives an empty string for a bare file name, and then no folder is
        // created and the file is written relative to the current directory.
        var thu = System.IO.Path.GetDirectoryName(tep);
        if (!string.IsNullOrEmpty(thu))
        {
            System.IO.Directory.CreateDirectory(thu);
        }

        // 32 bytes encode to 44 base64 characters ending in one '='; dropping the pad and swapping
        // '+' and '/' leaves a 43-character URL-safe token, above the 32-character minimum.
        byte[] ngauNhien = System.Security.Cryptography.RandomNumberGenerator.GetBytes(DoDaiToiThieu);
        var chuoi = Convert.ToBase64String(ngauNhien)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // UTF8Encoding(false) writes no byte order mark, so the file holds only the token
        // characters.
        System.IO.File.WriteAllText(tep, chuoi, new System.Text.UTF8Encoding(false));
        return chuoi;
    }

    /// <summary>So khớp token cố định thời gian (không rò qua thời gian phản hồi).</summary>
    public static bool Khop(string? thu, string that)
    {
        // Hashing both sides yields two 32-byte arrays, so FixedTimeEquals always compares equal
        // lengths whatever the input lengths; a null input is hashed as empty text, and the null
        // check comes after the comparison so the comparison still runs.
        var b1 = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(thu ?? ""));
        var b2 = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(that));
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(b1, b2) && thu is not null;
    }
}

/// <summary>
/// Cầu Streamable HTTP MCP — HttpListener lắng một đầu mối <c>/mcp</c>, mỗi POST gửi tới
/// một <c>McpServer</c> tạm xử lý rồi giải phóng.
/// </summary>
public sealed class MayChuHttp : IAsyncDisposable
{
    private readonly string _token;
    private readonly TuyChonHttp _tc;
    private readonly Microsoft.Extensions.DependencyInjection.ServiceProvider _dichVu;
    private readonly ModelContextProtocol.Server.McpServerOptions _tuyChonMay;
    /// <summary>
    /// Caps how many /mcp requests are processed at once; XuLyAsync takes a slot without waiting
    /// and releases it in its finally block.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _cho;
    /// <summary>Nhà cung cấp OAuth (null khi không bật địa chỉ công khai).</summary>
    private readonly OAuthMcp? _oauth;
    private readonly System.Net.HttpListener _nghe = new();
    private readonly System.Threading.CancellationTokenSource _huy = new();
    private System.Threading.Tasks.Task? _vong;

    /// <summary>Cổng đang nghe.</summary>
    public int Cong => _tc.Cong;

    /// <summary>Nhà cung cấp OAuth (null nếu tắt).</summary>
    internal OAuthMcp? OAuth => _oauth;

    public MayChuHttp(KhachPipe khach, string token, TuyChonHttp tc)
    {
        ArgumentNullException.ThrowIfNull(khach);
        ArgumentNullException.ThrowIfNull(tc);
        if (string.IsNullOrEmpty(token) || token.Length < TokenMcp.DoDaiToiThieu)
        {
            throw new InvalidOperationException(
                $"Cầu HTTP bắt buộc có token Bearer (≥ {TokenMcp.DoDaiToiThieu} ký tự).");
        }

        _token = token;
        _tc = tc;
        // Math.Max keeps at least one slot when KetNoiToiDa is zero or negative.
        _cho = new System.Threading.SemaphoreSlim(Math.Max(1, tc.KetNoiToiDa));
        // A public address turns on OAuth and widens the Host and Origin allow-lists in the
        // caller's TuyChonHttp; an IPv6 IdnHost comes without brackets, so it is wrapped before
        // the loopback test.
        if (tc.DiaChiCongKhai is { } cong)
        {
            _oauth = new OAuthMcp(cong, token);
            // Tên loopback vẫn luôn chấp nhận; tên công khai được thêm vào danh sách HostChoPhep (header Host, không cổng).
            if (!LaTenLoopback(cong.IdnHost.Contains(':') ? "[" + cong.IdnHost.Trim('[', ']') + "]" : cong.IdnHost))
            {
                tc.HostChoPhep.Add(cong.IdnHost);
            }

            // GetLeftPart(Authority) keeps scheme, host and any non-default port, which is the
            // form a browser sends in Origin.
            tc.OriginChoPhep.Add(cong.GetLeftPart(System.UriPartial.Authority));
        }

        // One container is built here and shared by every per-request server; the MCP options are
        // resolved once and reused.
        var tt = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
        Microsoft.Extensions.DependencyInjection.LoggingServiceCollectionExtensions.AddLogging(tt);
        CauMcp.DangKy(tt, khach);
        _dichVu = Microsoft.Extensions.DependencyInjection.ServiceCollectionContainerBuilderExtensions.BuildServiceProvider(tt);
        _tuyChonMay = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Options.IOptions<ModelContextProtocol.Server.McpServerOptions>>(_dichVu).Value;

        // The "+" prefix binds every interface; otherwise only the two loopback names are
        // registered on the port.
        if (tc.NgheMoiDiaChi)
        {
            _nghe.Prefixes.Add($"http://+:{tc.Cong}/");
        }
        else
        {
            _nghe.Prefixes.Add($"http://127.0.0.1:{tc.Cong}/");
            _nghe.Prefixes.Add($"http://localhost:{tc.Cong}/");
        }
    }

    /// <summary>Bắt đầu lắng (vòng nhận nền). Không chặn; trả ngay.</summary>
    public void Start()
    {
        _nghe.Start();
        // The loop runs on the thread pool so Start returns at once; the task is kept so
        // DisposeAsync can await it.
        _vong = System.Threading.Tasks.Task.Run(VongNgheAsync);
    }

    private async System.Threading.Tasks.Task VongNgheAsync()
    {
        while (!_huy.IsCancellationRequested)
        {
            System.Net.HttpListenerContext ctx;
            try
            {
                // When cancellation is requested or the listener is closed, any exception ends the
                // loop; other HttpListenerExceptions only skip that accept.
                ctx = await _nghe.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_huy.IsCancellationRequested || !_nghe.IsListening)
            {
                break;
            }
            catch (System.Net.HttpListenerException)
            {
                continue;
            }

            // Each request runs unawaited on its own task so a slow request never blocks further
            // accepts; the concurrency cap is applied later through _cho.
            _ = System.Threading.Tasks.Task.Run(() => XuLyAsync(ctx));
        }
    }

    /// <summary>Tên host có phải loopback thuần hay không.</summary>
    private static bool LaTenLoopback(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || host == "127.0.0.1" || host == "[::1]" || host == "::1";

    /// <summary>Tách tên host (bỏ cổng). IPv6 dạng <c>[::1]:5320</c>.</summary>
    private static string TachHost(string hostCoCong)
    {
        // For example "[::1]:5320" gives "[::1]", "localhost:5320" gives "localhost", and a host
        // without a colon is returned whole.
        if (hostCoCong.StartsWith('['))
        {
            var ngoac = hostCoCong.IndexOf(']');
            return ngoac > 0 ? hostCoCong[..(ngoac + 1)] : hostCoCong;
        }

        var d = hostCoCong.LastIndexOf(':');
        return d >= 0 ? hostCoCong[..d] : hostCoCong;
    }

    private bool HostChapNhan(string? hostCoCong)
    {
        // Listening on all addresses with an empty allow-list disables Host checking entirely.
        if (_tc.NgheMoiDiaChi && _tc.HostChoPhep.Count == 0)
        {
            return true; // mở ra ngoài mà không cấu hình danh sách → chấp nhận tất cả (chính sách người dùng tự chịu)
        }

        if (string.IsNullOrEmpty(hostCoCong))
        {
            return false;
        }

        var tenHost = TachHost(hostCoCong);
        // Loopback names pass even when an allow-list exists; other names must match it
        // case-insensitively.
        return LaTenLoopback(tenHost)
               || _tc.HostChoPhep.Contains(tenHost, StringComparer.OrdinalIgnoreCase);
    }

    private bool OriginChapNhan(string? origin)
    {
        if (origin is null)
        {
            return true; // khách không phải trình duyệt (script server-to-server) không gửi Origin
        }

        if (_tc.OriginChoPhep.Contains(origin, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // An Origin not listed still passes when it parses as an absolute URI with a loopback
        // host, whatever its scheme or port.
        return System.Uri.TryCreate(origin, System.UriKind.Absolute, out var u)
               && LaTenLoopback(u.IdnHost.Contains(':') ? "[" + u.IdnHost.Trim('[', ']') + "]" : u.IdnHost);
    }

    /// <summary>
    /// Sends an error response with no-store caching and a JSON body {"error": message}, or an
    /// empty body when no message is given; tieuDeThem is one "Name: value" header split at its
    /// first colon, and every failure is swallowed so error paths never throw.
    /// </summary>
    private static async System.Threading.Tasks.Task TraLoiAsync(
        System.Net.HttpListenerResponse r, int ma, string? thongDiep = null,
        string? tieuDeThem = null)
    {
        try
        {
            r.StatusCode = ma;
            r.Headers["Cache-Control"] = "no-store";
            if (tieuDeThem is not null)
            {
                var hang = tieuDeThem.IndexOf(':');
                // For example "Retry-After: 1" sets header Retry-After to "1".
                r.Headers[tieuDeThem[..hang]] = tieuDeThem[(hang + 1)..].Trim();
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(
                thongDiep is null ? "" : System.Text.Json.JsonSerializer.Serialize(new { error = thongDiep }));
            r.ContentType = "application/json";
            r.ContentLength64 = bytes.Length;
            await r.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            try
            {
                r.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// daNhanCho records whether a semaphore slot was taken, so the finally block releases only
    /// slots this request actually holds.
    /// </summary>
    private async System.Threading.Tasks.Task XuLyAsync(System.Net.HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        var daNhanCho = false;
        try
        {
            // The remote-address check applies only in loopback mode; in all-address mode Host,
            // Origin and the bearer token remain the gates.
            if (!_tc.NgheMoiDiaChi)
            {
                // Khi không mở ra mạng, chỉ chấp nhận kết nối đến từ địa chỉ loopback.
                var nguongKet = req.RemoteEndPoint;
                if (nguongKet == null || !System.Net.IPAddress.IsLoopback(nguongKet.Address))
                {
                    await TraLoiAsync(res, 403, "forbidden");
                    return;
                }
            }

            if (!HostChapNhan(req.Headers["Host"]))
            {
                await TraLoiAsync(res, 403, "host not allowed");
                return;
            }

            if (!OriginChapNhan(req.Headers["Origin"]))
            {
                await TraLoiAsync(res, 403, "origin not allowed");
                return;
            }

            var duong = req.Url?.AbsolutePath ?? "";
            // OAuth paths are handled before the path and bearer checks, so those endpoints are
            // reachable without a token.
            if (_oauth is not null && OAuthMcp.LaDuongOAuth(duong))
            {
                await _oauth.XuLyAsync(ctx, duong);
                return;
            }

            if (duong != "/mcp" && duong != "/mcp/")
            {
                await TraLoiAsync(res, 404, "not found");
                return;
            }

            string? bearer = null;
            var xacThuc = req.Headers["Authorization"];
            if (xacThuc is not null
                && xacThuc.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // The offset 7 skips the length of "Bearer ".
                bearer = xacThuc[7..].Trim();
            }

            // The static token or a token accepted by OAuth both pass; the 401 advertises the
            // resource metadata address only when OAuth is on.
            if (!TokenMcp.Khop(bearer, _token)
                && !(_oauth?.HopLe(bearer) ?? false))
            {
                await TraLoiAsync(res, 401, "unauthorized",
                    _oauth is null ? "WWW-Authenticate: Bearer" : $"WWW-Authenticate: Bearer resource_metadata=\"{_oauth.DiaChiMetadataTaiEvrofen}\"");
                return;
            }

            // The method is checked after authentication, so an unauthenticated GET gets 401
            // rather than 405.
            if (!req.HttpMethod.Equals("POST", StringComparison.Ordinal))
            {
                await TraLoiAsync(res, 405, "method not allowed", "Allow: POST");
                return;
            }

            // Wait(0) never blocks: when every slot is busy the client gets 503 with Retry-After
            // at once.
            if (!_cho.Wait(0))
            {
                await TraLoiAsync(res, 503, "too many concurrent requests", "Retry-After: 1");
                return;
            }

            daNhanCho = true;
            // A declared length is rejected up front; bodies with no declared length report -1
            // here and are bounded by DocThanAsync instead.
            if (req.ContentLength64 > _tc.ThanToiDa)
            {
                await TraLoiAsync(res, 413, "request body too large");
                return;
            }

            var body = await DocThanAsync(req.InputStream, _tc.ThanToiDa).ConfigureAwait(false);
            if (body is null)
            {
                await TraLoiAsync(res, 413, "request body too large");
                return;
            }

            ModelContextProtocol.Protocol.JsonRpcMessage? tin;
            try
            {
                tin = System.Text.Json.JsonSerializer.Deserialize<ModelContextProtocol.Protocol.JsonRpcMessage>(
                    body,
                    ModelContextProtocol.McpJsonUtilities.DefaultOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                tin = null;
            }

            if (tin is null)
            {
                await TraLoiAsync(res, 400, "invalid JSON-RPC message");
                return;
            }

            await DieuPhoiAsync(tin, res).ConfigureAwait(false);
        }
        catch (Exception ngoai)
        {
            // Only the exception type name is logged, not its message.
            Console.Error.WriteLine("[http] lỗi xử lý: " + ngoai.GetType().Name);
            await TraLoiAsync(res, 500, "internal error");
        }
        finally
        {
            if (daNhanCho)
            {
                _cho.Release();
            }

            // The response is closed again here because not every path closes it; a second Close
            // is swallowed.
            try
            {
                res.Close();
            }
            catch
            {
            }
        }
    }

    private static async System.Threading.Tasks.Task<byte[]?> DocThanAsync(
        System.IO.Stream luong, int tran)
    {
        // Reads in 16 KiB chunks and returns null as soon as the total would exceed tran; with
        // tran 20000, a 16384-byte read fits, but a following 4000-byte read makes 20384 and
        // aborts, while exactly tran bytes are accepted.
        using var bo = new System.IO.MemoryStream();
        var dem = new byte[16384];
        int doc;
        while ((doc = await luong.ReadAsync(dem).ConfigureAwait(false)) > 0)
        {
            if (bo.Length + doc > tran)
            {
                return null;
            }

            bo.Write(dem, 0, doc);
        }

        return bo.ToArray();
    }

    private async System.Threading.Tasks.Task DieuPhoiAsync(
        ModelContextProtocol.Protocol.JsonRpcMessage tin, System.Net.HttpListenerResponse res)
    {
        // Stateless: mỗi POST là một phiên máy chủ — phù hợp tác vụ ngắn; không giữ SSE mở.
        await using var transport = new ModelContextProtocol.Server.StreamableHttpServerTransport(null)
        {
            Stateless = true
        };
        await using var may = ModelContextProtocol.Server.McpServer.Create(
            transport, _tuyChonMay, Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILoggerFactory>(_dichVu), _dichVu);
        using var huy = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_huy.Token);
        // The server loop must be running before the message is posted, since the transport hands
        // the message to it and streams its reply into the response.
        var chay = may.RunAsync(huy.Token);
        res.StatusCode = 200;
        res.ContentType = "text/event-stream";
        res.Headers["Cache-Control"] = "no-store";
        res.SendChunked = true;
        var co = await transport.HandlePostRequestAsync(tin, res.OutputStream, huy.Token).ConfigureAwait(false);
        // False means the transport wrote nothing, so the status is switched to 202 with an empty,
        // unchunked body while headers are still unsent.
        if (!co)
        {
            res.StatusCode = 202;
            res.ContentType = null;
            res.SendChunked = false;
            res.ContentLength64 = 0;
        }

        // Cancelling the linked token stops this one-message server; it is linked to _huy so
        // disposal also stops in-flight servers, and the resulting cancellation is expected and
        // ignored.
        huy.Cancel();
        try
        {
            await chay.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // dừng có chủ ý
        }
    }

    /// <summary>Ngừng nghe và giải phóng (chờ vòng nền kết thúc).</summary>
    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Cancelling first lets the accept loop's exception filter treat the listener closing
        // below as a stop rather than a retry.
        _huy.Cancel();
        try
        {
            _nghe.Close();
        }
        catch
        {
        }

        if (_vong is not null)
        {
            try
            {
                await _vong.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // The provider, semaphore and cancellation source are disposed only after the accept loop
        // has ended.
        await _dichVu.DisposeAsync();
        _cho.Dispose();
        _huy.Dispose();
    }
}
