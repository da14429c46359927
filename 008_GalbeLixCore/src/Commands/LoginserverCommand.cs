/*
 * Keeps a login server string for LOGINSERVER in DraftingSettings. Entered text is trimmed and run
 * through SaveAsCommand.NormalizePath, and it is saved when something non-blank remains. Finish
 * then sets LoginserverLastRun, prints the recorded value and redraws. Pressing Enter, sending
 * blank text or calling RunLoginserver with no argument just prints the current state. Reads go
 * through ResolvePath, which falls back to DefaultPath for an empty or all-space stored value.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOGINSERVER: lưu Login Server; mặc định trống.
/// </summary>
public sealed class LoginserverCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "LOGINSERVER";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = $"LOGINSERVER login server <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // The text reaching SetLoginserverPath is already trimmed and non-empty, but normalization
        // may still reduce it to blank.
        return SetLoginserverPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOGINSERVER: đã hủy.");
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
        ctx.Settings.LoginserverLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetLoginserverPath(string? rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOGINSERVER: cần máy chủ đăng nhập.");
            // Keeps the command waiting for input; the previous server value remains in settings.
            return CommandResult.Continue;
        }

        ctx.Settings.LoginserverPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunLoginserver(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunLoginserver(string? rawPath, CommandContext ctx)
    {
        // A null server is passed on as an empty string to NormalizePath before the blank check.
        return SetLoginserverPath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        string stored = (settings.LoginserverPath ?? "").Trim();
        return string.IsNullOrEmpty(stored) ? DefaultPath : stored;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Ensures the field is non-null before formatting; non-null values are not altered.
        settings.LoginserverPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty value prints as a placeholder, so an unset server is visible in the prompt and
        // status text.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        // The last-run flag is printed as lowercase true or false.
        return $"LOGINSERVER hiện tại: path={FormatPathDisplay(path)}, " +
               $"lastRun={(settings.LoginserverLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LOGINSERVER = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
