using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LISPPATH — LISP search path stored in '<c>LisppathPath</c>' (<c>string</c>).
/// Enter reports the current value; "." clears it. Prompt: LISPPATH (duong dan LISP) <c>&lt;path&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LisppathCommand : CadCommandBase
{
    public override string Name => "LISPPATH";

    /// <summary>
    /// An unset path is shown as the empty marker rather than as blank angle brackets.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = "LISPPATH (duong dan LISP) <" + FormatPathDisplay(cur) + ">:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current path.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty and reports the current path like a bare Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLisppathPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LISPPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    // ── public helpers ───────────────────────────────────────────────────────

    /// <summary>Write current value to the message channel.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark Lisppath as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LisppathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the path given in <paramref name="rawPath"/> ("." clears it).
    /// </summary>
    public static CommandResult SetLisppathPath(string rawPath, CommandContext ctx)
    {
        // The "." check runs on the normalized value, so it depends on what the shared SaveAs
        // normalizer returns for ".".
        var normalized = NormalizePath(rawPath);
        // "." is the only way to clear the path, because empty input never reaches this method
        // from OnText.
        if (normalized == ".")
        {
            ctx.Settings.LisppathPath = "";
            return Finish(ctx);
        }
        // Input that normalizes to whitespace is rejected and the prompt stays open; the stored
        // path is unchanged.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LISPPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.LisppathPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Report the current path (no arg).</summary>
    public static CommandResult RunLisppath(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Headless run with an explicit path.</summary>
    public static CommandResult RunLisppath(string rawPath, CommandContext ctx)
        => SetLisppathPath(rawPath, ctx);

    /// <summary>
    /// A null argument is turned into empty before it is handed to the shared normalizer.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Resolve the active path (empty when unset).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // The stored value is trimmed only for reading; EnsureDefaults never trims what is stored.
        return (settings.LisppathPath ?? "").Trim();
    }

    /// <summary>Replace a missing path with an empty one.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.LisppathPath ??= "";
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LISPPATH hiện tại: path=" + FormatPathDisplay(resolved) + ", "
             + "lastRun=" + (settings.LisppathLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolvePath(settings);
        return "LISPPATH = " + FormatPathDisplay(resolved) + ".";
    }
}
