/*
 * Stores a SEEK query string in the shared DraftingSettings without searching for any objects.
 * Non-blank text is normalized through SaveAsCommand.NormalizePath and saved, then Finish sets the
 * last-run flag, prints the query and redraws. Enter or an empty line only reports the stored
 * query. A null query reads as empty, and an empty query appears as a placeholder in the prompt
 * and status.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Quản lý SEEK: lưu tiêu chí kiểu/lớp, chưa tìm kiếm đối tượng thực.</summary>
public sealed class SeekCommand : CadCommandBase
{
    public override string Name => "SEEK";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveQuery(ctx.Settings);
        Prompt = "SEEK query <" + FormatQueryDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetSeekQuery(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SEEK: đã hủy.");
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
        // Set on every recorded query; nothing in this class resets it.
        ctx.Settings.SeekLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSeekQuery(string rawQuery, CommandContext ctx)
    {
        var query = NormalizeQuery(rawQuery);
        // If normalization leaves only blanks, nothing is stored and the command keeps waiting for
        // input.
        if (string.IsNullOrWhiteSpace(query))
        {
            ctx.Msg("SEEK: cần query.");
            return CommandResult.Continue;
        }

        ctx.Settings.SeekQuery = query;
        return Finish(ctx);
    }

    /// <summary>
    /// The overload without text only reports; only the overload taking text changes the stored
    /// query.
    /// </summary>
    public static CommandResult RunSeek(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunSeek(string rawQuery, CommandContext ctx) => SetSeekQuery(rawQuery, ctx);

    public static string NormalizeQuery(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Reads without writing back, trimming the stored text and treating null as empty;
    /// EnsureDefaults is what replaces a null in settings.
    /// </summary>
    public static string ResolveQuery(DraftingSettings settings) => (settings.SeekQuery ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SeekQuery ??= "";
    }

    public static string FormatQueryDisplay(string query) =>
        string.IsNullOrEmpty(query) ? "(trống)" : query;

    public static string FormatStatus(DraftingSettings settings) =>
        "SEEK hiện tại: query=" + FormatQueryDisplay(ResolveQuery(settings)) + ", lastRun=" + (settings.SeekLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "SEEK = " + FormatQueryDisplay(ResolveQuery(settings)) + " (chưa tìm Seek).";
}
