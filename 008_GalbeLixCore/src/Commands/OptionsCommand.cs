/*
 * Prints a read-only snapshot of drafting toggles, numeric drafting settings, display settings and
 * hotkey help to the command line. None of it changes settings. Start writes all of it, and Enter
 * just completes the command.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Legacy command-line fallback for preferences. Reports current drafting/view settings and hotkeys.
/// </summary>
public sealed class OptionsCommand : CadCommandBase
{
    public override string Name => "OPTIONS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "OPTIONS — cài đặt hiện tại (dùng nút Options để chỉnh)";
        ctx.Msg("OPTIONS");
        EchoDraftingSettings(ctx);

        // DescribeDisplaySettings is an optional callback on the context. When it is not attached,
        // a fixed placeholder line is printed instead.
        if (ctx.DescribeDisplaySettings != null)
        {
            ctx.Msg(ctx.DescribeDisplaySettings());
        }
        else
        {
            ctx.Msg("Display: (chưa gắn DisplayManager — chạy trong ZalleTia.exe)");
        }

        EchoHelpKeys(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Internal and static, so it can be called with only a CommandContext and no OptionsCommand
    /// instance.
    /// </summary>
    internal static void EchoDraftingSettings(CommandContext ctx)
    {
        DraftingSettings s = ctx.Settings;
        ctx.Msg($"  GRID={OnOff(s.ShowGrid)}  SNAP={OnOff(s.SnapToGrid)}  ORTHO={OnOff(s.Ortho)}");
        ctx.Msg($"  OSNAP={OnOff(s.OsnapEnabled)}  POLAR={OnOff(s.Polar)}  OTRACK={OnOff(s.Otrack)}  DYN={OnOff(s.Dyn)}  LWT={OnOff(s.Lineweight)}");
        // Format "0" drops decimals with rounding, for example 12.4 mm prints as 12. OsnapModes
        // prints through its own ToString.
        ctx.Msg($"  GridSpacing={s.GridSpacingMm:0} mm  SnapAperture={s.SnapApertureMm:0} px  PolarInc={s.PolarIncrementDeg:0}°  OsnapModes={s.OsnapModes}");
        ctx.Msg("  RightClick=" + s.RightClickMode);
        // The phase filter line appears only when the filter is non-blank, and it is shown trimmed
        // inside quotes.
        if (!string.IsNullOrWhiteSpace(s.ActivePhaseFilter))
        {
            ctx.Msg("  PHFILTER=\"" + s.ActivePhaseFilter.Trim() + "\"");
        }
    }

    private static string OnOff(bool v)
    {
        return v ? "on" : "off";
    }

    internal static void EchoHelpKeys(CommandContext ctx)
    {
        ctx.Msg("  Hotkeys: F1 Help · F2 History · F3 OSNAP · F7 GRID · F8 ORTHO · F9 SNAP · F10 POLAR · F11 OTRACK · F12 DYN");
        ctx.Msg("  Ctrl+N/O/S · Ctrl+Z/Y · Ctrl+A · Ctrl+1 Properties · Ctrl+3 Palettes · Ctrl+0 Clean · Esc Cancel · Space/Enter Confirm");
    }
}
