using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Tên máy tính (%COMPUTERNAME%): lưu giá trị nhập vào thiết lập (GalbeLix không đổi tên máy Windows).</summary>
public sealed class ComputernameCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định (trống).</summary>
    public const string DefaultPath = "";

    public override string Name => "COMPUTERNAME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "COMPUTERNAME computer name <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Surrounding blanks are trimmed before the value is stored, so " PC1 " is saved as "PC1".
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        return SetComputernamePath(normalized, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COMPUTERNAME: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái COMPUTERNAME hiện tại (lệnh COMPUTERNAME không tham số hoặc Enter khi không chờ nhập).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ComputernameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đặt tên máy tính (nhập trực tiếp sau prompt).</summary>
    public static CommandResult SetComputernamePath(string rawPath, CommandContext ctx)
    {
        // NormalizePath is shared with SaveAsCommand, so whatever rules it applies to file paths
        // are also applied to the computer name.
        var path = NormalizePath(rawPath);
        // The check runs after normalising, because normalising can leave an empty name; a blank
        // name is refused and the prompt stays open.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("COMPUTERNAME: cần tên máy tính.");
            return CommandResult.Continue;
        }

        ctx.Settings.ComputernamePath = path;
        return Finish(ctx);
    }

    /// <summary>Báo giá trị hiện tại trong <see cref="DraftingSettings.ComputernamePath"/> (lệnh không tham số).</summary>
    public static CommandResult RunComputername(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Đặt tên máy tính mới.</summary>
    public static CommandResult RunComputername(string rawPath, CommandContext ctx) =>
        SetComputernamePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Reads only: null or blank resolves to an empty string, which the display shows as "(trống)".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.ComputernamePath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced here; a stored blank string is kept as it is.
        settings.ComputernamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        "COMPUTERNAME hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
        + ", lastRun=" + (settings.ComputernameLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "COMPUTERNAME = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
