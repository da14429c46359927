using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ACTRECPATH</c>: chọn Action Recorder path ghi lại vào <see cref="DraftingSettings.ActrecpathPath"/>.</summary>
public sealed class ActrecpathCommand : CadCommandBase
{
    public override string Name => "ACTRECPATH";

    /// <summary>
    /// The empty default means "no path set". The status line shows it as "(trống)" and never as a
    /// blank.
    /// </summary>
    public const string DefaultPath = "";

    /// <summary>
    /// The dot is compared after normalization, so this only works if SaveAsCommand.NormalizePath
    /// leaves a lone "." unchanged.
    /// </summary>
    public const string ClearToken = ".";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"ACTRECPATH Action Recorder path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetActrecpathPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTRECPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo Action Recorder path hiện tại, không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Lưu dấu vết lần chạy + lời nhắc in ra đối tượng.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActrecpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt đường dẫn qua <see cref="SaveAsCommand.NormalizePath"/> — cùng cách chuẩn hoá với
    /// SAVEAS để giá trị cài sẵn và đường dẫn gõ tại prompt luôn giống nhau. Riêng
    /// <c>"."</c> xoá đường dẫn về mặc định.
    /// </summary>
    public static CommandResult SetActrecpathPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);

        // Clearing is checked before the emptiness test, so "." takes the clear path even though
        // it is not a usable path.
        if (path == ClearToken)
        {
            ctx.Settings.ActrecpathPath = "";
            return Finish(ctx);
        }

        // Input that normalization reduces to blank is rejected and the prompt stays open. The
        // stored path is left untouched.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ACTRECPATH: cần Action Recorder path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.ActrecpathPath = path;
        return Finish(ctx);
    }

    /// <summary>Đường dẫn nội bộ: báo Action Recorder path đang dùng.</summary>
    public static CommandResult RunActrecpath(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Đường dẫn nội bộ: đặt Action Recorder path.</summary>
    public static CommandResult RunActrecpath(string rawPath, CommandContext ctx)
        => SetActrecpathPath(rawPath, ctx);

    /// <summary>Chuẩn hoá đường dẫn theo đúng cách của <c>SAVEAS</c>.</summary>
    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Whitespace-only stored values count as unset, so a path of spaces displays as "(trống)".
        string p = (settings.ActrecpathPath ?? "").Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is repaired here. A whitespace value is kept as is and only hidden by
        // ResolvePath.
        settings.ActrecpathPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = FormatPathDisplay(ResolvePath(settings));
        string last = settings.ActrecpathLastRun ? "true" : "false";
        return $"ACTRECPATH hiện tại: path={path}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        string path = FormatPathDisplay(ResolvePath(settings));
        return $"ACTRECPATH = {path}.";
    }
}
