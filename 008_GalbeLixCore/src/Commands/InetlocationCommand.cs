/*
 * Stores and reports the INETLOCATION text setting and a last-run flag; the value is only saved.
 * Typed text is normalised with the save-as path helper, and if the result is not blank it is
 * stored and passed to Finish, which fills a null setting with the empty default, sets the flag,
 * reports and redraws. Enter or empty text only reports the value and completes. Displays go
 * through ResolvePath and FormatPathDisplay, so both a null and an empty value show as "(trống)".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// INETLOCATION system variable: vị trí Internet (URL/thư mục) của drawing.
/// Lệnh chỉ lưu giá trị, không upload.
/// </summary>
public sealed class InetlocationCommand : CadCommandBase
{
    /// <summary>
    /// An empty string is the default: EnsureDefaults only replaces null with it, and the display
    /// turns empty into a placeholder.
    /// </summary>
    public const string DefaultPath = "";

    public override string Name => "INETLOCATION";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        // The prompt shows the trimmed current value, or the placeholder when it is empty.
        Prompt = "INETLOCATION internet location <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);
        // Non-empty input always goes through normalisation; a result that is blank after
        // normalising keeps the prompt open.
        return SetInetlocationPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INETLOCATION: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is set only through Finish; reporting the value alone leaves it unchanged.
        ctx.Settings.InetlocationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetInetlocationPath(string rawPath, CommandContext ctx)
    {
        // Null raw input is turned into empty before the save-as normaliser runs.
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("INETLOCATION: cần vị trí Internet.");
            return CommandResult.Continue;
        }

        // The normalised value is stored as it is; only display goes through the trimming in
        // ResolvePath.
        ctx.Settings.InetlocationPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// The overload without a path reports and completes; the one with a path sets the value.
    /// </summary>
    public static CommandResult RunInetlocation(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunInetlocation(string rawPath, CommandContext ctx)
        => SetInetlocationPath(rawPath, ctx);

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null setting is treated as empty, so reading never throws and never writes back.
        var t = (settings.InetlocationPath ?? "").Trim();
        return string.IsNullOrEmpty(t) ? "" : t;
    }

    /// <summary>Khôi phục mặc định khi chưa có giá trị.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only value stays as stored.
        settings.InetlocationPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "INETLOCATION hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.InetlocationLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "INETLOCATION = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
