using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ZalleTia.Mcp;

/// <summary>
/// Cầu MCP: đăng ký khách pipe và máy chủ MCP, mỗi phương thức của cổng tự động hoá là một
/// công cụ cùng tên. Công cụ chỉ chuyển lời gọi tới cổng; mọi kiểm tra và ô duyệt nằm trong ZalleTia.
/// </summary>
[McpServerToolType]
public static class CauMcp
{
    /// <summary>Thêm <paramref name="khach"/> và máy chủ MCP có các công cụ của cổng vào <paramref name="services"/>.</summary>
    public static IMcpServerBuilder DangKy(this IServiceCollection services, KhachPipe khach)
    {
        // Registered as a singleton so each tool method can take this one client as a parameter
        // resolved from the services.
        services.AddSingleton(khach);
        // Only the tools declared on this class are exposed.
        return services.AddMcpServer().WithTools([typeof(CauMcp)]);
    }

    /// <summary>
    /// The result goes back as raw JSON text, passed to the MCP client unchanged.
    /// </summary>
    private static async Task<string> GoiAsync(KhachPipe khach, string phuongThuc, object? thamSo, CancellationToken huy)
        => (await khach.GoiAsync(phuongThuc, thamSo, huy).ConfigureAwait(false)).GetRawText();

    /// <summary>
    /// ReadOnly and OpenWorld=false are hints to the client: the tool changes nothing and talks
    /// only to the local app.
    /// </summary>
    [McpServerTool(Name = "list_commands", ReadOnly = true, OpenWorld = false)]
    [Description("Lists the command names that the running ZalleTia accepts in run_commands, and the script tokens (ENTER)/(ESC). Runs nothing.")]
    public static Task<string> ListCommands(KhachPipe khach, CancellationToken huy)
        => GoiAsync(khach, "list_commands", null, huy);

    /// <summary>
    /// Not marked ReadOnly, because the lines run as real commands. The approval step happens
    /// inside ZalleTia, not here.
    /// </summary>
    [McpServerTool(Name = "run_commands", OpenWorld = false)]
    [Description("Runs command-line lines in ZalleTia, one line = one Enter, e.g. [\"LINE\", \"0,0\", \"1000,0\", \"(ENTER)\"]. The user must approve them in ZalleTia first; a refusal or timeout comes back as an error.")]
    public static Task<string> RunCommands(
        KhachPipe khach,
        [Description("Lines as typed at the command line; coordinates as strings (\"1000,0\"); \"(ENTER)\" for Enter, \"(ESC)\" for Esc.")] string[] lines,
        [Description("One sentence shown to the user on the approval card.")] string? summary = null,
        CancellationToken huy = default)
        => GoiAsync(khach, "run_commands", new { lines, summary }, huy);

    [McpServerTool(Name = "get_status", ReadOnly = true, OpenWorld = false)]
    [Description("Status of ZalleTia and its open drawing: version, active command and prompt, document name, path, unsaved changes, entity and layer counts, current layer.")]
    public static Task<string> GetStatus(KhachPipe khach, CancellationToken huy)
        => GoiAsync(khach, "get_status", null, huy);

    /// <summary>
    /// Omitted arguments are sent as null. The default and the cap in the description are left to
    /// ZalleTia.
    /// </summary>
    [McpServerTool(Name = "get_entities", ReadOnly = true, OpenWorld = false)]
    [Description("Lists the visible entities of the open drawing with their layer and geometry summary.")]
    public static Task<string> GetEntities(
        KhachPipe khach,
        [Description("Only entities on this layer (name, case-insensitive).")] string? layer = null,
        [Description("At most this many entities (default 1000, cap 20000).")] int? max = null,
        CancellationToken huy = default)
        => GoiAsync(khach, "get_entities", new { layer, max }, huy);

    /// <summary>
    /// Returns image content instead of text, so the client receives the PNG itself.
    /// </summary>
    [McpServerTool(Name = "get_view_image", ReadOnly = true, OpenWorld = false)]
    [Description("PNG picture of ZalleTia's current view.")]
    public static async Task<ContentBlock> GetViewImage(
        KhachPipe khach,
        [Description("Width in pixels (16-4096, default 1280).")] int? width = null,
        [Description("Height in pixels (16-4096, default 800).")] int? height = null,
        CancellationToken huy = default)
    {
        // Width and height go as null when omitted, which leaves the defaults and the 16-4096
        // range to ZalleTia.
        var kq = await khach.GoiAsync("get_view_image", new { width, height }, huy).ConfigureAwait(false);
        // Invalid base64 throws FormatException. A result without a base64 property throws from
        // GetProperty.
        return ImageContentBlock.FromBytes(Convert.FromBase64String(kq.GetProperty("base64").GetString() ?? ""), "image/png");
    }

    /// <summary>
    /// Marked Destructive because opening replaces the drawing currently in the app.
    /// </summary>
    [McpServerTool(Name = "open_drawing", Destructive = true, OpenWorld = false)]
    [Description("Opens a local ZalleTia project file (absolute path with a drive letter). If the current drawing has unsaved changes the user is asked first.")]
    public static Task<string> OpenDrawing(
        KhachPipe khach,
        [Description("Absolute local path, e.g. C:\\BanVe\\nha.zalletia.json.")] string path,
        CancellationToken huy = default)
        => GoiAsync(khach, "open_drawing", new { path }, huy);

    /// <summary>
    /// Marked Destructive because it can replace a file. Overwrite defaults to false, so an
    /// existing file is kept unless asked.
    /// </summary>
    [McpServerTool(Name = "save_drawing", Destructive = true, OpenWorld = false)]
    [Description("Saves the drawing to a local .zalletia.json file in an existing folder, after the user approves. An existing file is overwritten only with overwrite=true.")]
    public static Task<string> SaveDrawing(
        KhachPipe khach,
        [Description("Absolute local path ending in .zalletia.json.")] string path,
        [Description("Replace the file if it exists.")] bool overwrite = false,
        CancellationToken huy = default)
        => GoiAsync(khach, "save_drawing", new { path, overwrite }, huy);
}
