/*
 * Reports or changes the current text style name. Typed text is normalized and passed to
 * TextStyleCurrent.Set, with the dot token mapped to Standard; empty input or Enter only reports
 * the state. After a change, Finish marks TextstyleLastRun, repairs a missing stored name and
 * prints the recorded name. The two FormatStatus overloads differ: one asks TextStyleCurrent for
 * the document's effective style, the other reads TextstylePath from settings.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Text;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTSTYLE — chọn text style hiện hành (AutoCAD <c>TEXTSTYLE</c> / <c>STYLE</c>).
/// Enter trống → báo text style hiện tại; <c>.</c> → dùng <c>Standard</c>.
/// Chỉ ảnh hưởng chữ viết <b>sau</b> lệnh; <see cref="DraftingSettings.TextstyleLastRun"/> đánh dấu đã ghi nhận.
/// </summary>
public sealed class TextstyleCommand : CadCommandBase
{
    public const string DefaultPath = "Standard";
    public const string ClearToken = ".";

    public override string Name => "TEXTSTYLE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolveEffective(ctx);
        Prompt = "TEXTSTYLE text style <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so it reports the state instead of failing.
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetTextstylePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTSTYLE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx));
        return CommandResult.Completed;
    }

    public static string FormatStatus(CommandContext ctx)
    {
        string effective = ResolveEffective(ctx);
        return "TEXTSTYLE hiện tại: path=" + FormatPathDisplay(effective) +
               ", lastRun=" + (ctx.Settings.TextstyleLastRun ? "true" : "false");
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.TextstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTextstylePath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // The dot check runs on the normalized text, so any change NormalizePath makes applies
        // before the comparison.
        if (normalized == ClearToken) {
            TextStyleCurrent.Set(ctx.Document, ctx.Settings, DefaultPath);
            return Finish(ctx);
        }
        // Reached when normalization leaves nothing usable; Continue keeps the prompt open.
        if (string.IsNullOrWhiteSpace(normalized)) {
            ctx.Msg("TEXTSTYLE: cần tên text style (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        TextStyleCurrent.Set(ctx.Document, ctx.Settings, normalized);
        return Finish(ctx);
    }

    public static string ResolveEffective(CommandContext ctx) => TextStyleCurrent.Effective(ctx.Document, ctx.Settings);

    /// <summary>
    /// Overloads for callers outside the prompt: with no argument it reports, with a name it sets
    /// the style.
    /// </summary>
    public static CommandResult RunTextstyle(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunTextstyle(string rawPath, CommandContext ctx) => SetTextstylePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null, empty or whitespace-only TextstylePath all resolve to Standard; any other name is
    /// returned trimmed.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        string p = (settings.TextstylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    /// <summary>
    /// Unlike ResolvePath, this writes the fallback back into settings, so later reads see Standard
    /// instead of null or blanks.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.TextstylePath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.TextstylePath))
            settings.TextstylePath = DefaultPath;
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        "TEXTSTYLE hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
        ", lastRun=" + (settings.TextstyleLastRun ? "true" : "false");

    /// <summary>
    /// Reads TextstylePath rather than the effective style, so the confirmation shows whatever name
    /// Set left stored.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        "TEXTSTYLE = " + FormatPathDisplay(ResolvePath(settings)) + " (chữ tạo mới mang kiểu này / chữ đã vẽ giữ nguyên).";
}
