/*
 * Keeps a text value in DraftingSettings.RefeditnamePath. Start shows the stored value, and Enter
 * or blank input only reports it. Any other input is normalized through
 * SaveAsCommand.NormalizePath and saved, and Finish then sets RefeditnameLastRun and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REFEDITNAME — lưu tên refedit vào settings.
/// Lệnh chỉ lưu settings cục bộ, không dựng UI, không ghi xref.
/// </summary>
public sealed class RefeditnameCommand : CadCommandBase
{
    /// <summary>
    /// Because the default is empty, an unset setting resolves to "" and is shown as "(trống)".
    /// </summary>
    public const string DefaultPath = "";
    public override string Name => "REFEDITNAME";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"REFEDITNAME refedit name <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmedText = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmedText))
        {
            // Blank input completes without changing anything, just like Enter.
            return OnEnter(ctx);
        }

        return SetRefeditnamePath(trimmedText, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REFEDITNAME: đã hủy.");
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
        ctx.Settings.RefeditnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetRefeditnamePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // If normalization leaves nothing or only whitespace, the prompt stays open and the
        // setting is left as it was.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("REFEDITNAME: cần tên refedit.");
            return CommandResult.Continue;
        }

        ctx.Settings.RefeditnamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunRefeditname(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunRefeditname(string rawPath, CommandContext ctx) =>
        SetRefeditnamePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null or whitespace-only value falls back to the default; a stored value comes back
        // trimmed but is not written back trimmed.
        var value = (settings.RefeditnamePath ?? "").Trim();
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an empty or whitespace value is left as it is.
        settings.RefeditnamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"REFEDITNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.RefeditnameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"REFEDITNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
