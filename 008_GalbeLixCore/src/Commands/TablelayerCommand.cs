/*
 * Stores a text value in DraftingSettings.TablelayerPath and changes no entity. Input is first
 * passed through SaveAsCommand.NormalizePath. A normalized "." clears the value, any other
 * non-blank result is stored, and Finish sets TablelayerLastRun, prints and redraws. An empty path
 * is shown as "(trống)".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLELAYER — đường dẫn / tên layer dùng khi tạo bảng.
/// Chỉ lưu <see cref="DraftingSettings.TablelayerPath"/>.
/// </summary>
public sealed class TablelayerCommand : CadCommandBase
{
    public override string Name => "TABLELAYER";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = "TABLELAYER (tablelayer) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input only reports; it never clears the path. Clearing needs ".".
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        return SetTablelayerPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TABLELAYER: đã hủy.");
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
        ctx.Settings.TablelayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTablelayerPath(string rawPath, CommandContext ctx)
    {
        string value = NormalizePath(rawPath);
        // The check runs on the normalized text, so the path is cleared only when NormalizePath
        // returns exactly ".".
        if (value == ".")
        {
            ctx.Settings.TablelayerPath = "";
            return Finish(ctx);
        }
        // A blank normalized value stores nothing and returns Continue.
        if (string.IsNullOrWhiteSpace(value))
        {
            ctx.Msg("TABLELAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.TablelayerPath = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike the count commands' parameterless overloads, this one only reports and writes
    /// nothing.
    /// </summary>
    public static CommandResult RunTablelayer(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunTablelayer(string rawPath, CommandContext ctx)
        => SetTablelayerPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A null path reads as "". The value is trimmed for display and the prompt default.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.TablelayerPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; any other stored value, blank included, is left as it is.
        settings.TablelayerPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "TABLELAYER hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
         + ", lastRun=" + (settings.TablelayerLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "TABLELAYER = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
