using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalleTia.Mcp;

/// <summary>OAuth 2.1 tối thiểu (MCP authorization: metadata protected-resource + authorization-server, DCR có giới hạn, /authorize HTML dán token của cầu, PKCE S256, token &lt;base64url(32)&gt;).
/// /authorize không bao giờ tự cấp — chỉ cho phép/từ chối khi người dùng dán đúng token của cầu.</summary>
public sealed class OAuthMcp
{
    /// <summary>Số đăng ký DCR mặc định mỗi phút cho một nguồn.</summary>
    public const int DangKyMoiPhutMacDinh = 10;

    // Trần kích thước để DCR công khai không ăn hết RAM: entry hết hạn dọn ở DonHetHan (bị gọi
    // mỗi request) và trần cứng ở đây. Quá trần → 503 thay vì OutOfMemory tắt cả tiến trình.
    private const int MaToiDa = 200;        // mã cấp còn hiệu lực
    private const int SoTokenToiDa = 1000;  // truy cập + làm mới còn hiệu lực

    /// <summary>Giới hạn cơ hội đoán sai pass /authorize trên tiến trình local-only.</summary>
    public const int SaiToiDa = 5;

    /// <summary>Client DCR chỉ giữ để hoàn tất luồng: 10 phút không đổi thành token là bỏ.</summary>
    private static readonly TimeSpan HanKhachChuaDung = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HanMa = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HanTruyCap = TimeSpan.FromHours(1);
    private static readonly TimeSpan HanRefresh = TimeSpan.FromDays(30);
    private static readonly TimeSpan KhoaSai = TimeSpan.FromSeconds(60);

    private readonly string _tokenCau;
    private readonly Uri _goc;
    private readonly ConcurrentDictionary<string, KhachDk> _khach = new();
    private readonly ConcurrentDictionary<string, MaCap> _ma = new();
    private readonly ConcurrentDictionary<string, Phien> _truyCap = new(), _refresh = new();
    private readonly ConcurrentDictionary<string, ThuSai> _thuSai = new();
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _nhatKyDangKy = new();

    /// <summary>
    /// The clock can be replaced so expiry and lockout can be driven without waiting.
    /// </summary>
    internal Func<DateTimeOffset> Gio { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// This cap is checked after expired clients have been swept.
    /// </summary>
    internal int KhachToiDa { get; set; } = 2000;   // khách DCR tối đa giữ đồng thời — trần sau khi dọn hết hạn
    internal int DangKyMoiPhut { get; set; } = 10;  // đăng ký DCR mỗi phút cho một nguồn; mặc định chặn spam

    public OAuthMcp(Uri diaChiCongKhai, string tokenCau)
    {
        _goc = diaChiCongKhai;
        _tokenCau = tokenCau;
    }

    // Hết khóa thì đếm lại từ đầu; luôn trả false để dùng được trong điều kiện.
    private static bool Reset(ThuSai t)
    {
        t.DaDat = 0;
        t.KhoaDen = default;
        return false;
    }

    /// <summary>
    /// Only scheme, host and port are kept. The issuer and endpoint URLs are built from this, not
    /// from the configured path.
    /// </summary>
    private string Goc => _goc.GetLeftPart(UriPartial.Authority);

    /// <summary>Metadata tài nguyên dẫn thẳng tới authorization server của chính cổng này.</summary>
    public string DiaChiMetadataTaiEvrofen => Goc + "/.well-known/oauth-protected-resource";

    /// <summary>Chỉ endpoint OAuth của cổng này được phép đi trước auth cầu.</summary>
    public static bool LaDuongOAuth(string duong)
        => duong is "/.well-known/oauth-protected-resource"
            or "/.well-known/oauth-protected-resource/mcp"
            or "/.well-known/oauth-authorization-server"
            or "/register"
            or "/authorize"
            or "/token";

    private static string Bam(string t) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(t)));
    private static string NgauNhien(int byteN = 32)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteN)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>True nếu token là access token OAuth còn hạn; token đã hết hạn bị gỡ luôn.</summary>
    public bool HopLe(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        // Only SHA-256 hex digests of tokens are stored, so the bearer value is hashed before
        // lookup.
        if (!_truyCap.TryGetValue(Bam(token), out var p)) return false;
        if (p.Het > Gio()) return true;
        // An expired entry is removed the first time it is seen here, without waiting for the next
        // DonHetHan pass.
        _truyCap.TryRemove(Bam(token), out _);
        return false;
    }

    private void DonHetHan()
    {
        var bay = Gio();
        foreach (var k in _khach) if (k.Value.Het <= bay) _khach.TryRemove(k.Key, out _);
        foreach (var c in _ma) if (c.Value.Het <= bay) _ma.TryRemove(c.Key, out _);
        foreach (var p in _truyCap) if (p.Value.Het <= bay) _truyCap.TryRemove(p.Key, out _);
        foreach (var p in _refresh) if (p.Value.Het <= bay) _refresh.TryRemove(p.Key, out _);
    }

    // Nguồn của một lần gọi: cầu tích hợp ẩn sau proxy cục bộ (kết nối đến từ loopback) thì lấy IP
    // cuối cùng trong X-Forwarded-For — địa chỉ do chính proxy ghi, không phải phần client tự gửi;
    // còn lại dùng kết nối trực tiếp. Mọi client loopback trên cùng máy chung một nguồn — chính xác
    // với mô hình một người dùng, một máy.
    private static string Nguon(HttpListenerRequest req)
    {
        var truc = req.RemoteEndPoint?.Address;
        var qua = req.Headers["X-Forwarded-For"];
        if (truc is not null && IPAddress.IsLoopback(truc) && !string.IsNullOrWhiteSpace(qua)
            && IPAddress.TryParse(qua.Split(',')[^1].Trim(), out var ip))
            return ip.ToString();
        return truc?.ToString() ?? "?";
    }

    // Cửa sổ trượt một phút cho mỗi nguồn.
    // Quá nhiều nguồn thì dọn các nguồn đã im lặng trên một phút để RAM không tăng mãi.
    private bool VuotTocDoDangKy(string nguon)
    {
        var bay = Gio();
        var lich = _nhatKyDangKy.GetOrAdd(nguon, _ => new Queue<DateTimeOffset>());
        lock (lich)
        {
            while (lich.Count > 0 && bay - lich.Peek() >= TimeSpan.FromMinutes(1)) lich.Dequeue();
            // A rejected request is not enqueued, so retrying while blocked does not push the
            // window further out.
            if (lich.Count >= DangKyMoiPhut) return true;
            lich.Enqueue(bay);
        }
        // Sources whose last entry is older than a minute are dropped only after the table passes
        // 10 000 sources.
        if (_nhatKyDangKy.Count > 10_000)
            foreach (var (ip, n) in _nhatKyDangKy)
                lock (n) { if (n.Count == 0 || bay - n.Peek() >= TimeSpan.FromMinutes(1)) _nhatKyDangKy.TryRemove(ip, out _); }
        return false;
    }

    private static bool RedirectHopLe(string s)
    {
        // A redirect is rejected if it has a fragment, or if it is not https or loopback http.
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Fragment.Length > 0) return false;
        return u.Scheme == "https" || (u.Scheme == "http" && u.IsLoopback);
    }

    private static async Task GhiAsync(HttpListenerResponse r, int ma, string kieu, string than, params (string, string)[] tieuDe)
    {
        var b = Encoding.UTF8.GetBytes(than);
        r.StatusCode = ma;
        r.ContentType = kieu;
        r.Headers["Cache-Control"] = "no-store";
        foreach (var (k, v) in tieuDe) r.Headers[k] = v;
        r.ContentLength64 = b.Length;
        await r.OutputStream.WriteAsync(b);
    }

    private static Task JsonAsync(HttpListenerResponse r, int ma, object doiTuong, params (string, string)[] th)
        => GhiAsync(r, ma, "application/json", JsonSerializer.Serialize(doiTuong), th);

    private static Task LoiOAuthAsync(HttpListenerResponse r, string loi, string? moTa = null, int ma = 400)
        => JsonAsync(r, ma, new Dictionary<string, string> { ["error"] = loi, ["error_description"] = moTa! });

    private static async Task<IReadOnlyDictionary<string, string>?> DocFormAsync(HttpListenerRequest req)
    {
        using var ms = new MemoryStream();
        var dem = new byte[8192];
        int n;
        while ((n = await req.InputStream.ReadAsync(dem)) > 0)
        {
            // The body is capped at 64 KiB. Going over returns null, which callers answer with 413
            // or invalid_request.
            if (ms.Length + n > 64 * 1024) return null;
            ms.Write(dem, 0, n);
        }
        var q = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ms.ToArray()));
        return q.AllKeys.Where(k => k is not null).ToDictionary(k => k!, k => q[k!] ?? "");
    }

    public async Task XuLyAsync(HttpListenerContext ctx, string duong)
    {
        var req = ctx.Request; var res = ctx.Response;
        // Every request sweeps expired clients, codes and tokens first, so the size caps count
        // only live entries.
        DonHetHan();
        var method = req.HttpMethod;
        var path = duong;

        if ((path == "/.well-known/oauth-protected-resource" || path == "/.well-known/oauth-protected-resource/mcp") && method == "GET")
        {
            await JsonAsync(res, 200, new
            {
                resource = $"{Goc}/mcp",
                authorization_servers = new[] { Goc },
                bearer_methods_supported = new[] { "header" },
                scopes_supported = new[] { "mcp" }
            });
            return;
        }

        if (path == "/.well-known/oauth-authorization-server" && method == "GET")
        {
            await JsonAsync(res, 200, new
            {
                issuer = Goc,
                authorization_endpoint = $"{Goc}/authorize",
                token_endpoint = $"{Goc}/token",
                registration_endpoint = $"{Goc}/register",
                response_types_supported = new[] { "code" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                code_challenge_methods_supported = new[] { "S256" },
                token_endpoint_auth_methods_supported = new[] { "none" },
                scopes_supported = new[] { "mcp" }
            });
            return;
        }

        if (path == "/register" && method == "POST") { await DangKyAsync(req, res); return; }
        if (path == "/authorize" && method == "GET") { await TrangDongYAsync(req, res); return; }
        if (path == "/authorize" && method == "POST") { await XuLyDongYAsync(req, res); return; }
        if (path == "/token" && method == "POST") { await CapTokenAsync(req, res); return; }

        // The Allow header lists the methods this path does accept.
        await JsonAsync(res, 405, new { error = "method not allowed" },
            ("Allow", path is "/register" or "/token" ? "POST"
                : path == "/authorize" ? "GET, POST" : "GET"));
    }

    // ---------- đăng ký client (DCR, public client) ----------
    private async Task DangKyAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        if (VuotTocDoDangKy(Nguon(req)))
        {
            res.Headers["Retry-After"] = "60";
            await LoiOAuthAsync(res, "temporarily_unavailable", "đăng ký quá nhanh, thử lại sau 1 phút", 429);
            return;
        }

        var doc = await DocJsonAsync(req);
        if (doc is not { } d || !d.TryGetProperty("redirect_uris", out var uris) || uris.ValueKind != JsonValueKind.Array
            || uris.GetArrayLength() is var n && (n > 5 || n == 0))
        { await LoiOAuthAsync(res, "invalid_client_metadata", "redirect_uris bắt buộc (1–5)"); return; }

        var diaChi = new List<string>();
        foreach (var u in uris.EnumerateArray())
        {
            var s = u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            if (s is null || !RedirectHopLe(s)) { await LoiOAuthAsync(res, "invalid_redirect_uri", "redirect_uri phải là https hoặc http loopback"); return; }
            diaChi.Add(s);
        }
        // 18 random bytes give a 24-character base64url client_id. The 32-byte values below give
        // 43 characters.
        var id = NgauNhien(18);
        var bay = Gio();
        // Đầy trần thì bỏ client chưa dùng cũ nhất; client đã dùng (đang giữ mã/token) không bị xóa.
        // Vẫn đầy thì trả 503.
        lock (_khach)
        {
            if (_khach.Count >= KhachToiDa)
            {
                // When the table is full, the oldest client that has not been used is evicted.
                // Clients holding codes or tokens are never evicted here.
                var cu = _khach.Values.Where(k => !k.DaDung).OrderBy(k => k.Tao).FirstOrDefault();
                if (cu is not null) _khach.TryRemove(cu.Id, out _);
                // If every stored client is already used, eviction frees nothing and registration
                // returns an empty 503.
                if (_khach.Count >= KhachToiDa) { res.StatusCode = 503; res.ContentLength64 = 0; return; }
            }
            // A new client expires after HanKhachChuaDung unless it finishes authorization first.
            _khach[id] = new KhachDk { Id = id, Redirect = diaChi.ToArray(), Tao = bay, Het = bay + HanKhachChuaDung };
        }
        await JsonAsync(res, 201, new
        {
            client_id = id, redirect_uris = diaChi, token_endpoint_auth_method = "none",
            grant_types = new[] { "authorization_code", "refresh_token" }, response_types = new[] { "code" }
        });
    }

    private static async Task<JsonElement?> DocJsonAsync(HttpListenerRequest req)
    {
        using var ms = new MemoryStream();
        var dem = new byte[8192];
        int n;
        while ((n = await req.InputStream.ReadAsync(dem)) > 0)
        {
            // The same 64 KiB cap applies to JSON. Oversized or malformed JSON both produce null.
            if (ms.Length + n > 64 * 1024) return null;
            ms.Write(dem, 0, n);
        }
        // Clone lets the element outlive the disposed JsonDocument.
        try { using var doc = JsonDocument.Parse(ms.ToArray()); return doc.RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    private string? KiemThamSo(IReadOnlyDictionary<string, string> p, out KhachDk? khach)
    {
        khach = null;
        p.TryGetValue("client_id", out var id);
        // A client past Het is rejected here even if DonHetHan has not removed it yet.
        if (id is null || !_khach.TryGetValue(id, out khach) || khach.Het <= Gio())
            return "client_id không rõ";
        // redirect_uri must match one registered entry exactly, using ordinal comparison.
        if (!p.TryGetValue("redirect_uri", out var redirect) || !khach.Redirect.Contains(redirect, StringComparer.Ordinal))
            return "redirect_uri không khớp lúc đăng ký";
        // 43–128 is the allowed length range for a PKCE challenge.
        if (!p.TryGetValue("code_challenge", out var thach) || thach.Length is < 43 or > 128) return "thiếu code_challenge";
        if (!p.TryGetValue("code_challenge_method", out var phuong) || phuong != "S256") return "chỉ nhận PKCE S256";
        return null;
    }

    // ---------- /authorize: dán token, chấp thuận ----------
    private static string Html(string than)
        => "<!doctype html><html lang=\"vi\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
           "<title>ZalleTia</title><style>body{font:16px system-ui,sans-serif;max-width:32rem;margin:3rem auto;padding:0 1rem}" +
           "input[type=password]{width:100%;padding:.5rem;margin:.5rem 0}button{padding:.5rem 1rem;margin-right:.5rem}.e{color:#b00020}</style></head><body>" + than + "</body></html>";

    private static string Hn(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Form chấp thuận: giữ lại tham số OAuth trong trường ẩn, hỏi token của cầu và hiện lỗi nếu có.</summary>
    private string Form(KhachDk k, IReadOnlyDictionary<string, string> p, string? loi)
    {
        var hidden = new StringBuilder();
        foreach (var f in new[] { "client_id", "redirect_uri", "code_challenge", "code_challenge_method", "state" })
            hidden.Append($"<input type=\"hidden\" name=\"{f}\" value=\"{Hn(p.GetValueOrDefault(f, ""))}\">");
        return Html(
            "<h1>ZalleTia</h1><p>Một ứng dụng AI xin quyền điều khiển ZalleTia trên máy này (đọc bản vẽ, gửi lệnh vẽ). Mọi lệnh đổi bản vẽ vẫn phải được bạn bấm Chạy/Có trong ZalleTia. / An AI app requests access to ZalleTia on this machine; every change still needs your approval inside ZalleTia.</p>" +
            $"<p>Chuyển về / Redirect: <code>{Hn(p.GetValueOrDefault("redirect_uri", ""))}</code></p>" +
            (loi is null ? "" : $"<p class=\"e\">{Hn(loi)}</p>") +
            $"<form method=\"post\" action=\"/authorize\">{hidden}" +
            "<label>Token của cầu (trong tệp mcp-token.txt) / Bridge token:<input type=\"password\" name=\"token\" autocomplete=\"off\" required></label>" +
            "<button type=\"submit\" name=\"decision\" value=\"allow\">Cho phép / Allow</button>" +
            "<button type=\"submit\" name=\"decision\" value=\"deny\" formnovalidate>Từ chối / Deny</button></form>");
    }

    private static (string, string)[] TieuDeTrang(string redirectDaKiem)
    {
        // Chỉ form-action 'self' thì trình duyệt có thể chặn chuyển hướng sau POST về redirect_uri:
        // cho phép thêm origin của chính redirect_uri đã kiểm.
        var dich = Uri.TryCreate(redirectDaKiem, UriKind.Absolute, out var ru) ? " " + ru.GetLeftPart(UriPartial.Authority) : "";
        return new[]
        {
            ("Content-Security-Policy", $"default-src 'none'; style-src 'unsafe-inline'; form-action 'self'{dich}; frame-ancestors 'none'"),
            ("X-Frame-Options", "DENY"),
            ("Referrer-Policy", "no-referrer")   // bảo hộ state/code trên URL phía client
        };
    }

    private static IReadOnlyDictionary<string, string> TuQuery(HttpListenerRequest req)
    {
        var q = req.QueryString;
        return q.AllKeys.Where(k => k is not null).ToDictionary(k => k!, k => q[k!] ?? "");
    }

    private async Task TrangDongYAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        var p = TuQuery(req);
        if (p.GetValueOrDefault("response_type") != "code")
        { await GhiAsync(res, 400, "text/plain; charset=utf-8", "response_type phải là code"); return; }
        var sai = KiemThamSo(p, out var k);
        if (sai is not null) { await GhiAsync(res, 400, "text/plain; charset=utf-8", sai); return; }
        await GhiAsync(res, 200, "text/html; charset=utf-8", Form(k!, p, null), TieuDeTrang(p["redirect_uri"]));
    }

    private async Task XuLyDongYAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        var p = await DocFormAsync(req);
        if (p is null) { await GhiAsync(res, 413, "text/plain; charset=utf-8", "quá lớn"); return; }
        var sai = KiemThamSo(p, out var k);
        if (sai is not null) { await GhiAsync(res, 400, "text/plain; charset=utf-8", sai); return; }
        var redirect = p["redirect_uri"];
        var state = p.GetValueOrDefault("state", "");

        if (p.GetValueOrDefault("decision") == "deny")
        {
            res.StatusCode = 302;
            res.Headers["Location"] = Bao(redirect, "error=access_denied", state);
            res.Headers["Cache-Control"] = "no-store"; res.ContentLength64 = 0; return;
        }

        // Failed attempts are counted per client and request source together.
        var nguon = k!.Id + "|" + Nguon(req);
        var bay = Gio();
        var thuSai = _thuSai.GetOrAdd(nguon, _ => new ThuSai()); // khóa theo client và nguồn
        lock (thuSai)
        {
            // Reset only runs when a lockout has already passed. It clears the count and returns
            // false, so the check then moves on to DaDat. A source that served its 60 s lockout
            // gets a fresh set of SaiToiDa tries.
            if (thuSai.KhoaDen > bay || (thuSai.KhoaDen != default && thuSai.KhoaDen <= bay && Reset(thuSai)) || thuSai.DaDat >= SaiToiDa)
            { res.StatusCode = 429; res.Headers["Retry-After"] = "60"; res.ContentLength64 = 0; return; }
            // The attempt is counted before the token is compared, while the lock is held.
            // Parallel POSTs from one client and source each use up a try, so they cannot run more
            // than SaiToiDa comparisons at the same time.
            thuSai.DaDat++;
        }
        var khop = TokenMcp.Khop(p.GetValueOrDefault("token"), _tokenCau);
        lock (thuSai)
        {
            // A correct token clears the counter. The wrong guess that reaches SaiToiDa starts a
            // KhoaSai lockout, so with 5 tries the sixth POST gets 429 for 60 s.
            if (khop) thuSai.DaDat = 0; else if (thuSai.DaDat >= SaiToiDa) thuSai.KhoaDen = Gio() + KhoaSai;
        }
        // Entries are pruned only after more than 10 000 client|source keys exist. Only entries
        // with no count and no active lock are dropped, so a source cannot reset its own count
        // this way.
        if (_thuSai.Count > 10_000)
            foreach (var (thuNguon, s) in _thuSai)
                lock (s)
                {
                    if (s.KhoaDen <= bay && s.DaDat == 0) _thuSai.TryRemove(thuNguon, out _);
                }
        if (!khop)
        { await GhiAsync(res, 401, "text/html; charset=utf-8", Form(k, p, "Token sai. / Wrong token."), TieuDeTrang(p["redirect_uri"])); return; }
        // Code issuance stops at MaToiDa live codes. Expired ones are swept at the start of every
        // request.
        if (_ma.Count >= MaToiDa) { await GhiAsync(res, 503, "text/plain; charset=utf-8", "quá tải"); return; }

        var code = NgauNhien(32);
        // Once a client holds a code, it counts as used and lives as long as a refresh token.
        // DonHetHan will not drop it while its tokens can still be refreshed, and eviction in
        // DangKyAsync skips it.
        k.DaDung = true; k.Het = Gio() + HanRefresh;
        // The code is stored with the client, the exact redirect_uri and the challenge. /token
        // must present the same client_id and redirect_uri.
        _ma[code] = new MaCap(k.Id, redirect, p["code_challenge"], Gio() + HanMa);
        res.StatusCode = 302;
        res.Headers["Location"] = Bao(redirect, "code=" + Uri.EscapeDataString(code), state);
        res.Headers["Cache-Control"] = "no-store"; res.ContentLength64 = 0;
    }

    private async Task CapTokenAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        var p = await DocFormAsync(req);
        if (p is null) { await LoiOAuthAsync(res, "invalid_request", "thân quá lớn"); return; }
        var kieu = p.GetValueOrDefault("grant_type");
        var dangKy = p.GetValueOrDefault("client_id");
        if (kieu == "authorization_code")
        {
            var code = p.GetValueOrDefault("code") ?? "";
            // TryRemove runs first, so the code is used up even when a later check fails. A code
            // can never be redeemed twice, even with a wrong verifier.
            if (!_ma.TryRemove(code, out var cap) || cap.Het <= Gio()          // một lần, còn hạn
                || dangKy != cap.ClientId || p.GetValueOrDefault("redirect_uri") != cap.Redirect)
            { await LoiOAuthAsync(res, "invalid_grant"); return; }
            // This is PKCE S256: the base64url form of SHA-256 over the verifier, without padding,
            // must equal the stored code_challenge. A 32-byte hash always gives 43 characters.
            var thach = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(p.GetValueOrDefault("code_verifier") ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // FixedTimeEquals returns false when the lengths differ. A stored challenge longer
            // than 43 characters therefore never matches.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(thach), Encoding.ASCII.GetBytes(cap.Thach)))
            { await LoiOAuthAsync(res, "invalid_grant", "PKCE không khớp"); return; }
            await PhatTokenAsync(res, cap.ClientId);
        }
        else if (kieu == "refresh_token")
        {
            var rt = p.GetValueOrDefault("refresh_token") ?? "";
            // The refresh token is removed before its expiry and client are checked, so every
            // refresh token works once. Each success issues a new access and refresh pair.
            if (!_refresh.TryRemove(Bam(rt), out var ph) || ph.Het <= Gio() || ph.ClientId != dangKy)
            { await LoiOAuthAsync(res, "invalid_grant"); return; }
            await PhatTokenAsync(res, ph.ClientId);
        }
        else await LoiOAuthAsync(res, "unsupported_grant_type");
    }

    private async Task PhatTokenAsync(HttpListenerResponse res, string clientId)
    {
        // Both token tables are checked before anything is inserted, so a refused request adds
        // neither token.
        if (_truyCap.Count >= SoTokenToiDa || _refresh.Count >= SoTokenToiDa)
        { await LoiOAuthAsync(res, "temporarily_unavailable", ma: 503); return; }
        var truyCap = NgauNhien(32);
        var lamMoi = NgauNhien(32);
        var bay = Gio();
        // Only hashes are stored, so the plain tokens exist only in this response.
        _truyCap[Bam(truyCap)] = new Phien(clientId, bay + HanTruyCap);
        _refresh[Bam(lamMoi)] = new Phien(clientId, bay + HanRefresh);
        await JsonAsync(res, 200, new
        {
            access_token = truyCap, token_type = "Bearer", expires_in = (int)HanTruyCap.TotalSeconds,
            refresh_token = lamMoi, scope = "mcp"
        });
    }

    // Nếu redirect_uri đã có "?" thì nối bằng "&", không thêm "?" lần nữa; state chỉ gửi lại
    // khi client có gửi.
    private static string Bao(string redirect, string phanSau, string state)
        => redirect + (redirect.Contains('?') ? "&" : "?") + phanSau + (state.Length > 0 ? "&state=" + Uri.EscapeDataString(state) : "");

    private sealed class KhachDk
    {
        public required string Id { get; init; }
        public required string[] Redirect { get; init; }
        public DateTimeOffset Tao { get; init; }
        public DateTimeOffset Het { get; set; }
        public bool DaDung { get; set; }
    }

    private sealed record MaCap(string ClientId, string Redirect, string Thach, DateTimeOffset Het);

    private sealed record Phien(string ClientId, DateTimeOffset Het);

    private sealed class ThuSai
    {
        public int DaDat;
        public DateTimeOffset KhoaDen;
    }
}
