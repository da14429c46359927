/*
 * Reads a command name and hands it to the command engine to be repeated. Start only sets the
 * prompt. OnText keeps the first word of the input and refuses MULTIPLE itself. When no engine is
 * available, it stores the upper-cased name in settings. Otherwise it checks that the name is
 * registered, canonicalises it, records it with SetMultipleCommand, then calls CompleteAndChain
 * and returns Chained. Pressing Enter without a name ends the command.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>MULTIPLE — repeat following command until Esc</summary>
public sealed class MultipleCommand : CadCommandBase
{
    public override string Name => "MULTIPLE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "MULTIPLE — tên lệnh cần lặp:";
        ctx.Msg("MULTIPLE: nhập tên lệnh để lặp cho đến khi Esc.");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("MULTIPLE: đã hủy (không có tên lệnh).");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        var space = trimmed.IndexOf(' ');
        if (space >= 0)
            trimmed = trimmed.Substring(0, space).Trim();

        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Asking MULTIPLE to repeat itself is refused with a message, and the prompt stays open.
        if (trimmed.Equals("MULTIPLE", System.StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("MULTIPLE: không thể lặp chính MULTIPLE.");
            return CommandResult.Continue;
        }

        var engine = ctx.Commands;
        // Without an engine, the name cannot be checked against the registered commands. It is
        // stored upper-cased in settings.MultipleCommand, and the command completes.
        if (engine == null)
        {
            var fallback = trimmed.ToUpperInvariant();
            ctx.Settings.MultipleCommand = fallback;
            ctx.Msg("MULTIPLE: đã đặt lặp '" + fallback + "' (engine chưa wire — re-Start sau Complete).");
            return CommandResult.Completed;
        }

        if (!engine.IsRegistered(trimmed))
        {
            ctx.Msg("MULTIPLE: lệnh chưa biết '" + trimmed + "'.");
            return CommandResult.Continue;
        }

        // The repeat target is recorded on the engine before the chain call. The result is Chained
        // rather than Completed.
        var canonical = CanonicalName(engine, trimmed);
        engine.SetMultipleCommand(canonical, ctx);
        ctx.Msg("MULTIPLE: lặp lệnh " + canonical + " đến khi Esc hoặc lệnh khác.");
        engine.CompleteAndChain(canonical, ctx);
        return CommandResult.Chained;
    }

    /// <summary>
    /// Matches the input against RegisteredNames ignoring case and returns the match upper-cased.
    /// An unregistered name falls through and is returned trimmed and upper-cased.
    /// </summary>
    public static string CanonicalName(CommandEngine engine, string name)
    {
        var input = name.Trim();
        foreach (var registered in engine.RegisteredNames)
        {
            if (string.Equals(registered, input, System.StringComparison.OrdinalIgnoreCase))
                return registered.ToUpperInvariant();
        }

        return input.ToUpperInvariant();
    }
}
