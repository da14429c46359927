/*
 * Records a share name in DraftingSettings without doing any sharing. Typed text is normalized by
 * SaveAsCommand.NormalizePath and stored in ShareName. ShareLastRun is then set, followed by a
 * confirmation message and a redraw. Enter or blank input only reports the current name and
 * lastRun flag. The static Run, Set and Report helpers follow the same paths without the
 * interactive prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>BACKLOG-011G: SHARE — ghi nhớ tên chia sẻ (autocad2026.html L-11/L-12). MVP không chạy DWS thật.</summary>
public sealed class ShareCommand : CadCommandBase
{
    public override string Name => "SHARE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolveName(ctx.Settings);
        // The prompt default shows the stored name, or "(trống)" when it is null or blank.
        Prompt = $"SHARE name <{FormatNameDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Blank input reports the current name instead of clearing it, so this prompt cannot erase
        // a stored name.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);
        return SetShareName(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHARE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A null ShareName is replaced by "" before the status is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful name change and never cleared by this command.
        ctx.Settings.ShareLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetShareName(string rawName, CommandContext ctx)
    {
        string normalized = NormalizeName(rawName);
        // A name that normalizes to blank is rejected and the prompt continues, leaving settings
        // untouched.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("SHARE: cần tên chia sẻ.");
            return CommandResult.Continue;
        }

        ctx.Settings.ShareName = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunShare(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunShare(string? rawName, CommandContext ctx) => SetShareName(rawName ?? "", ctx);

    public static string NormalizeName(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null is read as empty, and surrounding whitespace is dropped before display.
    /// </summary>
    public static string ResolveName(DraftingSettings settings) => (settings.ShareName ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ShareName ??= "";
    }

    public static string FormatNameDisplay(string name) => string.IsNullOrEmpty(name) ? "(trống)" : name;

    public static string FormatStatus(DraftingSettings settings)
        => "SHARE hiện tại: name=" + FormatNameDisplay(ResolveName(settings))
           + ", lastRun=" + (settings.ShareLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "SHARE = " + FormatNameDisplay(ResolveName(settings)) + " (chưa chia sẻ).";
}
