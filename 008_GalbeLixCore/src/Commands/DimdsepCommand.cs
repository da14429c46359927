using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// R8: DIMDSEP — dấu thập phân của chữ kích thước trên kiểu kích thước
/// hiện hành. Chuỗi trống resolve về ".". Chỉ tác động hiển thị chữ kích
/// thước, không đổi giá trị công trình (kích thước số luôn lưu bằng '.').
/// </summary>
public sealed class DimdsepCommand : CadCommandBase
{
    public override string Name => "DIMDSEP";

    /// <summary>
    /// Giá trị mặc định khi chuỗi trống: dấu thập phân ".".
    /// </summary>
    public const string DefaultPath = ".";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"DIMDSEP decimal separator <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // An empty or null entry reports the current value instead of changing it.
        var raw = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetDimdsepPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Ghi nhận dấu thập phân của chữ kích thước: cập nhật <see cref="DraftingSettings.DimdsepPath"/>
    /// + <see cref="DraftingSettings.DimdsepLastRun"/>. Chỉ tác động hiển thị,
    /// không đổi giá trị công trình (kích thước số luôn lưu bằng '.').
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimdsepLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Áp dấu thập phân vào DecimalSeparator của kiểu kích thước hiện hành (Undo-able).
    /// </summary>
    public static CommandResult SetDimdsepPath(string rawPath, CommandContext ctx)
    {
        // Surrounding quotes are stripped so "," typed with quotes is taken as the single comma.
        var input = (rawPath ?? string.Empty).Trim().Trim('"');
        if (input.Length == 0)
        {
            ctx.Msg("DIMDSEP: cần dấu thập phân.");
            return CommandResult.Continue;
        }

        if (input.Length != 1)
        {
            ctx.Msg("DIMDSEP: dấu thập phân phải là đúng một ký tự, ví dụ . hoặc ,");
            return CommandResult.Continue;
        }

        var moi = input[0];
        var kieu = ctx.Document.DimStyles.EnsureCurrent();
        var cu = kieu.DecimalSeparator;
        // The settings string is updated even when the style already holds this character, so the
        // settings and the style agree afterwards.
        ctx.Settings.DimdsepPath = input;

        // No undo entry is pushed when nothing changes on the style.
        if (cu == moi)
            return Finish(ctx);

        kieu.DecimalSeparator = moi;
        // The undo and redo closures capture this style object, the old and new characters, and
        // the input text, so they restore this style even if the current style changes later.
        ctx.Undo.Push(new LambdaUndo(
            "DIMDSEP",
            () =>
            {
                kieu.DecimalSeparator = cu;
                // Undo writes the old character back as a one-character string, so the setting
                // always mirrors the style's separator.
                ctx.Settings.DimdsepPath = cu.ToString();
                ctx.Redraw();
            },
            () =>
            {
                kieu.DecimalSeparator = moi;
                ctx.Settings.DimdsepPath = input;
                ctx.Redraw();
            }));

        return Finish(ctx);
    }

    /// <summary>Không có tham số: chỉ báo giá trị hiện tại.</summary>
    public static CommandResult RunDimdsep(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Có tham số: chuẩn hóa chuỗi và ghi lại.</summary>
    public static CommandResult RunDimdsep(string rawPath, CommandContext ctx) =>
        SetDimdsepPath(rawPath, ctx);

    /// <summary>Chuẩn hóa như SaveAsCommand.NormalizePath.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? string.Empty);

    /// <summary>
    /// Resolve path: default <see cref="DefaultPath"/> khi chuỗi trống/whitespace (R8).
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A null setting and a whitespace-only setting both resolve to ".".
        var raw = (settings.DimdsepPath ?? DefaultPath).Trim();
        return raw.Length > 0 ? raw : DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Fills in only a null value; an empty string is left as it is and is resolved to "."
        // later on read.
        settings.DimdsepPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string? path) => string.IsNullOrEmpty(path)
        ? "(trống)"
        : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMDSEP hiện tại: dấu={FormatPathDisplay(ResolvePath(settings))}," +
        $" lastRun={(settings.DimdsepLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMDSEP: đã ghi nhận dấu thập phân của chữ kích thước, dấu={FormatPathDisplay(ResolvePath(settings))} — áp cho kiểu kích thước hiện hành (liên quan: DIMDEC, DIMLUNIT, DIMANNO, DIMAZIN).";
}
