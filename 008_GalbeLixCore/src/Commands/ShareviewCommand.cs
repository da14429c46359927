/*
 * Stores a view name for sharing in DraftingSettings; no view is actually shared. Typed text is
 * normalized by SaveAsCommand.NormalizePath and saved in ShareviewName. ShareviewLastRun is then
 * set, followed by a confirmation message and a redraw. Enter or blank input only prints the
 * current name and lastRun flag. The static RunShareview overloads give the same report and set
 * paths without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>BACKLOG-011G: SHAREVIEW — ghi nhớ tên view để mở qua DWS (autocad2026.html L-12). MVP chỉ là trạng thái.</summary>
public sealed class ShareviewCommand : CadCommandBase
{
    public override string Name => "SHAREVIEW";

    public override void Start(CommandContext ctx)
    {
        string current = ResolveName(ctx.Settings);
        // The prompt default shows the stored view name, or "(trống)" when it is null or blank.
        Prompt = $"SHAREVIEW name <{FormatNameDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Blank input only reports, so an existing view name is kept rather than cleared.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);
        return SetShareviewName(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHAREVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A null ShareviewName is replaced by "" so that later reads see a string.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Becomes true after any accepted name and is not reset by this command.
        ctx.Settings.ShareviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetShareviewName(string rawName, CommandContext ctx)
    {
        string normalized = NormalizeName(rawName);
        // A name that normalizes to blank is refused, and the command keeps prompting without
        // changing settings.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("SHAREVIEW: cần tên chia sẻ.");
            return CommandResult.Continue;
        }

        ctx.Settings.ShareviewName = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunShareview(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunShareview(string? rawName, CommandContext ctx)
        => SetShareviewName(rawName ?? "", ctx);

    public static string NormalizeName(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null counts as empty, and the name is trimmed before it is shown.
    /// </summary>
    public static string ResolveName(DraftingSettings settings) => (settings.ShareviewName ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ShareviewName ??= "";
    }

    public static string FormatNameDisplay(string name) => string.IsNullOrEmpty(name) ? "(trống)" : name;

    public static string FormatStatus(DraftingSettings settings)
        => "SHAREVIEW hiện tại: name=" + FormatNameDisplay(ResolveName(settings))
           + ", lastRun=" + (settings.ShareviewLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "SHAREVIEW = " + FormatNameDisplay(ResolveName(settings)) + " (chưa chia sẻ view).";
}
