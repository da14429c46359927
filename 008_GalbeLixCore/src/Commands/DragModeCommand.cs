using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAGMODE — cấu hình Drag Mode (bật/tắt/tự động cho mọi drag).
///
/// DRAGMODE là cấu hình tức thời — không vẽ mà chỉ ghi giá trị
/// <see cref="DraftingSettings.DragMode"/>.
///
/// Các chế độ:
///   - OFF (nhập 0).
///   - ON (nhập 1).
///   - AUTO (nhập 2).
///
/// Prompt AutoCAD:
///   DRAGMODE [OFF/ON/AUTO] <AUTO>:
///
/// Ví dụ:
///   DRAGMODE 0             -> set OFF
///   DRAGMODE 1             -> set ON
///   DRAGMODE 2             -> set AUTO
///   DRAGMODE OFF           -> set OFF by name
///   DRAGMODE ON            -> set ON by name
///   DRAGMODE AUTO          -> set AUTO by name
///   DRAGMODE Auto          -> set AUTO (case-insensitive)
///   DRAGMODE auto          -> set AUTO (case-insensitive)
///   DRAGMODE                 (Enter trống) -> completed (no-op)
/// </summary>
public sealed class DragModeCommand : CadCommandBase
{
    public override string Name => "DRAGMODE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "DRAGMODE [OFF/ON/AUTO] <AUTO>:";
        ctx.Msg($"DRAGMODE hiện tại: {FormatDragMode(ctx.Settings.DragMode)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Assumes non-null text, unlike the other commands, which guard with ?? "".
        string t = text.Trim();
        // Empty text keeps the prompt open (Continue), whereas OnEnter completes without changing
        // anything.
        if (t.Length == 0) return CommandResult.Continue;

        if (!TryParseInput(t, out var dragMode))
        {
            ctx.Msg("DRAGMODE: dùng OFF, ON, AUTO, hoặc 0/1/2.");
            return CommandResult.Continue;
        }

        return SetDragMode(dragMode, ctx);
    }

    /// <summary>
    /// Áp dụng chế độ drag mode mới.
    /// </summary>
    public static CommandResult SetDragMode(DragMode dragMode, CommandContext ctx)
    {
        // No validation is done here. Any DragMode value is stored, including one outside the
        // named cases.
        ctx.Settings.DragMode = dragMode;
        ctx.Msg($"DRAGMODE: {FormatDragMode(dragMode)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The caller passes text that is already trimmed. Names match in any case, but digits must be
    /// exact: " 1" or "01" is rejected.
    /// </summary>
    public static bool TryParseInput(string input, out DragMode dragMode)
    {
        // The out value defaults to Auto, so on a false return it still reads as Auto. Callers
        // must check the result.
        dragMode = DragMode.Auto;
        if (input.Length == 0) return false;
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dragMode = DragMode.Off;
            return true;
        }
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dragMode = DragMode.On;
            return true;
        }
        if (input.Equals("AUTO", StringComparison.OrdinalIgnoreCase) || input == "2")
        {
            dragMode = DragMode.Auto;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Any value other than Off or On, including undefined numeric values, is shown as "AUTO".
    /// </summary>
    public static string FormatDragMode(DragMode dragMode)
        => dragMode switch
        {
            DragMode.Off => "OFF",
            DragMode.On => "ON",
            _ => "AUTO",
        };

    /// <summary>
    /// Enter completes with no change and no report, unlike the numeric commands, which print their
    /// status.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
