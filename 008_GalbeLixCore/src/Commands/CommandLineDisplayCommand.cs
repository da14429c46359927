using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// COMMANDLINE / COMMANDLINEHIDE (AutoCAD R24): store-only parity cho
/// biến CLISTATE và COMMANDWINDOWSTATE. These commands only set the
/// AutoCAD-style variables so scripts / SETVAR round-trips see consistent
/// state: both are 1 when visible, 0 when hidden, and the matching
/// LastRun markers are set by every toggle.
/// </summary>
public sealed class CommandLineDisplayCommand : CadCommandBase
{
    private readonly bool _visible;

    public CommandLineDisplayCommand(bool visible) { _visible = visible; }

    public override string Name => _visible ? "COMMANDLINE" : "COMMANDLINEHIDE";

    public override void Start(CommandContext ctx)
    {
        Prompt = $"{Name} (Enter để đóng):";
        SetVisible(ctx, _visible);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    /// <summary>
    /// Any typed text ends the command, the same as pressing Enter, since the value was already
    /// applied in Start.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx) => CommandResult.Completed;

    public static CommandResult SetVisible(CommandContext ctx, bool visible)
    {
        // Both variables always receive the same value, and both LastRun flags are set on every
        // call, whether the value changed or not.
        var v = visible ? 1 : 0;
        var s = ctx.Settings;
        s.ClistateCount = v;
        s.CommandwindowstateCount = v;
        s.ClistateLastRun = true;
        s.CommandwindowstateLastRun = true;
        ctx.Msg(FormatStatus(visible));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatStatus(bool visible)
    {
        if (!visible)
            return "COMMANDLINEHIDE: ẩn cửa sổ dòng lệnh (CLISTATE=0, COMMANDWINDOWSTATE=0) — store-only, panel WPF vẫn bật/tắt bằng Ctrl+9.";
        return "COMMANDLINE: hiện cửa sổ dòng lệnh (CLISTATE=1, COMMANDWINDOWSTATE=1) — store-only, panel WPF vẫn bật/tắt bằng Ctrl+9.";
    }
}
