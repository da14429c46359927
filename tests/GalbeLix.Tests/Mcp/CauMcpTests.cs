/*
 * Drives the MCP bridge the way real clients do. The stdio test launches the bridge assembly with
 * dotnet and points it at a CongThu instance through an environment variable. The HTTP tests host
 * MayChuHttp on a free loopback port, with a KhachPipe forwarding calls to that CongThu. Tool
 * results arrive as JSON text in the first content block, which KetQua parses after checking the
 * call did not report an error. The tests cover the fixed tool list, forwarding of get_status,
 * get_entities and run_commands, bearer-token refusal, exit code 2 on bad flags, the message when
 * the app is not running, and the OAuth authorization-code flow with PKCE behind a public URL.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using GalbeLix.Core.Assist;
using GalbeLix.Core.TuDongHoa;
using GalbeLix.Tests.TuDongHoa;
using ZalleTia.Mcp;

namespace GalbeLix.Tests.Mcp;

public class CauMcpTests
{
    /// <summary>
    /// Listed in sorted order because it is compared with the tool names returned by the server
    /// after Order().
    /// </summary>
    private static readonly string[] CongCu =
        ["get_entities", "get_status", "get_view_image", "list_commands", "open_drawing", "run_commands", "save_drawing"];

    /// <summary>
    /// Serves as the bridge token for the HTTP server and as the token typed on the OAuth consent
    /// form.
    /// </summary>
    private const string TokenCau = "token-cua-cau-dai-hon-ba-muoi-hai-ky-tu-0123";

    private static int CongTrong()
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped right after
        // reading the port number, so the server under test can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    private static JsonElement KetQua(CallToolResult kq)
    {
        // IsError is a nullable bool; NotEqual(true) accepts both false and null.
        Assert.NotEqual(true, kq.IsError);
        // Casts the first content block to TextContentBlock; any other block type throws and fails
        // the test.
        return JsonDocument.Parse(((TextContentBlock)kq.Content[0]).Text).RootElement;
    }

    [Fact]
    public async Task Stdio_bridge_lists_one_tool_per_gateway_method_and_carries_a_call_to_the_gateway()
    {
        using var cong = new CongThu();
        await using var khach = await McpClient.CreateAsync(new StdioClientTransport(new()
        {
            Command = "dotnet",
            Arguments = [typeof(CauMcp).Assembly.Location],
            EnvironmentVariables = new Dictionary<string, string?> { [KhachPipe.BienTepPhatHien] = cong.TepPhatHien },
        }));

        Assert.Equal(CongCu, (await khach.ListToolsAsync()).Select(t => t.Name).Order());
        // The drawing is changed on CongThu's side and then read back through the bridge. A LINE
        // from 0,0 to 10,0 gives entityCount 1, total 1 and a bounds maxX of 10.
        cong.TrenLuongGiaoDien(() => AssistRunner.Run(cong.Engine, cong.Ctx, ["LINE", "0,0", "10,0", "(ENTER)"]));
        Assert.Equal(1, KetQua(await khach.CallToolAsync("get_status")).GetProperty("document").GetProperty("entityCount").GetInt32());
        var ds = KetQua(await khach.CallToolAsync("get_entities", new Dictionary<string, object?> { ["max"] = 5 }));
        Assert.Equal(1, ds.GetProperty("total").GetInt32());
        Assert.Equal(10, ds.GetProperty("entities")[0].GetProperty("bounds").GetProperty("maxX").GetDouble());
    }

    [Fact]
    public async Task Bridge_says_plainly_when_the_app_is_not_running()
    {
        // The file sits in a GUID-named folder that is never created, so the call fails. The test
        // expects an McpException whose message says the app is not running.
        var khach = new KhachPipe(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "cong.json"));
        var loi = await Assert.ThrowsAsync<McpException>(() => khach.GoiAsync("get_status", null, default));
        Assert.Contains("ZalleTia chưa chạy", loi.Message);
    }

    [Fact]
    public async Task Http_bridge_refuses_a_call_without_its_token_and_carries_one_with_it()
    {
        using var cong = new CongThu();
        var tc = new TuyChonHttp { Cong = CongTrong() };
        await using var may = new MayChuHttp(new KhachPipe(cong.TepPhatHien), TokenCau, tc);
        may.Start();
        var diaChi = new Uri($"http://127.0.0.1:{tc.Cong}/mcp");

        using var http = new HttpClient();
        // A raw JSON-RPC request with no Authorization header must be refused with 401 before any
        // tool list is produced.
        var r = await http.PostAsync(diaChi, new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);

        await using var khach = await McpClient.CreateAsync(new HttpClientTransport(new()
        {
            Endpoint = diaChi,
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + TokenCau },
        }));
        Assert.Equal(CongCu, (await khach.ListToolsAsync()).Select(t => t.Name).Order());
        // This is set before run_commands, the only call in this test that changes the drawing.
        cong.TraLoi = QuyetDinhDuyet.ChapNhan;
        var kq = KetQua(await khach.CallToolAsync("run_commands", new Dictionary<string, object?> { ["lines"] = new[] { "LINE", "0,0", "10,0", "(ENTER)" } }));
        Assert.Equal(1, kq.GetProperty("entityCountAfter").GetInt32());
        var loi = await khach.CallToolAsync("open_drawing", new Dictionary<string, object?> { ["path"] = "nha.zalletia.json" });
        Assert.True(loi.IsError);
        // -32602 is the JSON-RPC invalid-params code. A bare relative path for open_drawing is
        // expected to be rejected as a parameter error.
        Assert.Contains("-32602", ((TextContentBlock)loi.Content[0]).Text);
    }

    [Fact]
    public async Task Http_mode_exits_2_on_bad_flags()
    {
        // 70000 exceeds the largest TCP port, 65535. Like the unknown flag, it must give exit code
        // 2.
        Assert.Equal(2, await CheDoHttp.ChayAsync(["--http", "--port", "70000"]));
        Assert.Equal(2, await CheDoHttp.ChayAsync(["--http", "--no-such-flag"]));
    }

    [Fact]
    public async Task Public_url_oauth_flow_issues_a_token_after_the_bridge_token_and_pkce()
    {
        using var cong = new CongThu();
        var tc = new TuyChonHttp { Cong = CongTrong() };
        var goc = $"http://127.0.0.1:{tc.Cong}";
        // The public URL is the server's own root, so every advertised metadata URL can be
        // followed against this same listener. authorization_servers is expected without the
        // trailing slash.
        tc.DiaChiCongKhai = new Uri(goc + "/");
        await using var may = new MayChuHttp(new KhachPipe(cong.TepPhatHien), TokenCau, tc);
        may.Start();
        // Redirects are not followed, so the 302 from /authorize can be inspected and its code
        // taken from Location.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        // A 401 points at the resource metadata, which points at this server's OAuth endpoints.
        var r401 = await http.PostAsync(goc + "/mcp", new StringContent("{}"));
        Assert.Contains("resource_metadata", r401.Headers.WwwAuthenticate.ToString());
        using var tn = JsonDocument.Parse(await http.GetStringAsync(goc + "/.well-known/oauth-protected-resource"));
        Assert.Equal(goc, tn.RootElement.GetProperty("authorization_servers")[0].GetString());
        using var md = JsonDocument.Parse(await http.GetStringAsync(goc + "/.well-known/oauth-authorization-server"));
        Assert.Equal(goc + "/token", md.RootElement.GetProperty("token_endpoint").GetString());

        // This redirect target is never contacted, because redirects are not followed.
        const string veDich = "http://127.0.0.1:9/cb";
        // Dynamic client registration must answer 201 Created with a client_id, which later
        // requests must repeat.
        var dk = await http.PostAsync(goc + "/register", new StringContent($$"""{"redirect_uris":["{{veDich}}"]}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, dk.StatusCode);
        var clientId = JsonDocument.Parse(await dk.Content.ReadAsStringAsync()).RootElement.GetProperty("client_id").GetString()!;

        // The PKCE verifier is 32 random bytes in base64url without padding, which gives 43
        // characters. The challenge is base64url of the SHA-256 of the verifier's ASCII bytes,
        // matching method S256.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The consent form is posted with everything fixed except the bridge token, so the failing
        // and succeeding attempts differ only in that field.
        Task<HttpResponseMessage> DongY(string token) => http.PostAsync(goc + "/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId, ["redirect_uri"] = veDich, ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256", ["state"] = "s1", ["token"] = token, ["decision"] = "allow",
        }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await DongY("sai")).StatusCode);
        var dongY = await DongY(TokenCau);
        Assert.Equal(HttpStatusCode.Redirect, dongY.StatusCode);
        // The authorization code is read from the query of the redirect Location.
        var code = System.Web.HttpUtility.ParseQueryString(dongY.Headers.Location!.Query)["code"]!;

        Task<HttpResponseMessage> DoiMa(string v) => http.PostAsync(goc + "/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = clientId,
            ["redirect_uri"] = veDich, ["code_verifier"] = v,
        }));
        // The exchange must present the same client_id, redirect_uri and the verifier whose hash
        // was sent as the challenge.
        var tk = await DoiMa(verifier);
        Assert.Equal(HttpStatusCode.OK, tk.StatusCode);
        var access = JsonDocument.Parse(await tk.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
        Assert.Equal(HttpStatusCode.BadRequest, (await DoiMa(verifier)).StatusCode); // a code is used once

        await using var khach = await McpClient.CreateAsync(new HttpClientTransport(new()
        {
            Endpoint = new Uri(goc + "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + access },
        }));
        // The issued access token is accepted on /mcp in place of the bridge token; get_status is
        // expected to report protocol 1.
        Assert.Equal(1, KetQua(await khach.CallToolAsync("get_status")).GetProperty("protocol").GetInt32());
    }
}
