using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GalbeLix.Tests.Mcp;

/// <summary>
/// Stands in for the app's gateway in the bridge tests: a named-pipe server on this machine that
/// writes its own cong.json, answers each JSON-RPC line carrying its token with the method's name
/// and params echoed back, and refuses any other token.
/// </summary>
internal sealed class CongGia : IAsyncDisposable
{
    public const string Token = "ma-thu-cua-cong-gia";
    private readonly string _pipe = "zalletia-test-" + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _huy = new();
    private readonly Task _vong;

    public string TepPhatHien { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-cong.json");

    public CongGia()
    {
        File.WriteAllText(TepPhatHien, JsonSerializer.Serialize(new { token = Token, pipe = _pipe, version = "test" }));
        _vong = Task.Run(VongAsync);
    }

    private async Task VongAsync()
    {
        while (!_huy.IsCancellationRequested)
        {
            await using var may = new NamedPipeServerStream(_pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await may.WaitForConnectionAsync(_huy.Token); } catch (OperationCanceledException) { return; }
            using var doc = new StreamReader(may, new UTF8Encoding(false), false, 4096, true);
            using var yc = JsonDocument.Parse(await doc.ReadLineAsync() ?? "{}");
            var goc = yc.RootElement;
            var traLoi = goc.GetProperty("token").GetString() != Token
                ? JsonSerializer.Serialize(new { jsonrpc = "2.0", id = goc.GetProperty("id"), error = new { code = -32000, message = "Token không đúng" } })
                : JsonSerializer.Serialize(new
                {
                    jsonrpc = "2.0", id = goc.GetProperty("id"),
                    result = new { method = goc.GetProperty("method").GetString(), @params = goc.TryGetProperty("params", out var p) ? p : default(JsonElement?) }
                });
            await may.WriteAsync(Encoding.UTF8.GetBytes(traLoi + "\n"));
            await may.FlushAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _huy.Cancel();
        await _vong;
        File.Delete(TepPhatHien);
    }
}
