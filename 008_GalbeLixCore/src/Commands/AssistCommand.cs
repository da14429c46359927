/*
 * Toggles the assistant panel flag in the drafting settings between 0 (closed) and 1 (open). Start
 * shows the current state. Enter flips it, and typed 0, 1, ON or OFF set it directly. Every
 * accepted value goes through Apply, which stores it, sets the last-run flag, reports and redraws.
 * When the flag is read, any stored value other than 0 or 1 counts as DefaultEnabled.
 */
namespace GalbeLix.Core.Commands;

/// <summary>CHAT — bat/tat panel tro ly (0=dong, 1=mo).</summary>
public sealed class AssistCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "CHAT";

    public override void Start(CommandContext ctx)
    {
        // Writes DefaultEnabled back over a stored value other than 0 or 1 before the prompt shows
        // the state.
        EnsureDefaults(ctx.Settings);
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"CHAT — panel trợ lý (0=đóng, 1=mở, ON/OFF, Enter=đảo) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        // Flips the resolved value, not the raw one. A stored 5 reads as 0, so Enter sets it to 1.
        return Apply(current == 1 ? 0 : 1, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Empty or whitespace-only text acts like Enter, so it toggles the panel.
        if (input.Length == 0)
            return OnEnter(ctx);

        if (!TryParseInput(input, out var enabled))
        {
            ctx.Msg("CHAT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        return Apply(enabled, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CHAT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult Apply(int enabled, CommandContext ctx)
    {
        // Apply is public, so any int can arrive here. Values other than 0 or 1 leave settings
        // untouched and return Continue, which keeps the prompt open.
        if (enabled is not (0 or 1))
        {
            ctx.Msg("CHAT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AssistPanelEnabled = enabled;
        ctx.Settings.AssistLastRun = true;
        ctx.Msg(FormatStatus(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (settings.AssistPanelEnabled is not (0 or 1))
            settings.AssistPanelEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings)
    {
        if (settings.AssistPanelEnabled is not (0 or 1))
            return DefaultEnabled;
        return settings.AssistPanelEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        var t = (input ?? "").Trim();
        if (t.Length == 0)
            return false;
        // Only an exact "1" or "0", or ON/OFF in any letter case, matches after trimming. Inputs
        // such as "01" or "yes" return false.
        if (t == "1" || t.Equals("ON", StringComparison.OrdinalIgnoreCase))
        {
            enabled = 1;
            return true;
        }

        if (t == "0" || t.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            enabled = 0;
            return true;
        }

        return false;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"CHAT: panel trợ lý {(ResolveEnabled(settings) == 1 ? "đang mở" : "đang đóng")}.";
}
