/*
 * Prints the names in the command registry, optionally filtered by a case-insensitive prefix. HELP
 * finishes after one text entry or one Enter. HELPKEYS prints the key help through OptionsCommand
 * when it starts and then waits for Enter to complete.
 */
namespace GalbeLix.Core.Commands;

public sealed class HelpCommand : CadCommandBase
{
    public override string Name => "HELP";

    public override void Start(CommandContext ctx)
    {
        Prompt = "HELP [prefix]:";
        ctx.Msg("HELP");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The trimmed text becomes the prefix. Whitespace-only input trims to empty, and
        // EchoCommandList then skips filtering and lists every name.
        EchoCommandList(ctx, text.Trim());
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        EchoCommandList(ctx, prefix: null);
        return CommandResult.Completed;
    }

    internal static void EchoCommandList(CommandContext ctx, string? prefix)
    {
        // Without a registry only an explanatory message is printed and nothing is listed.
        if (ctx.Commands == null)
        {
            ctx.Msg("HELP: không có command registry.");
            return;
        }

        IReadOnlyList<string> names = ctx.Commands.RegisteredNames;
        if (!string.IsNullOrEmpty(prefix))
        {
            // Filtering keeps registry order, and the header count reflects the filtered list. For
            // example, prefix "hi" over HELP and HIDEOBJECTS prints "Commands (1):".
            names = names
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        ctx.Msg($"Commands ({names.Count}):");
        foreach (var cmd in names)
            ctx.Msg("  " + cmd);
    }
}

public sealed class HelpKeysCommand : CadCommandBase
{
    public override string Name => "HELPKEYS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "HELPKEYS — phím chức năng F1–F12 và tổ hợp Ctrl";
        ctx.Msg("HELPKEYS");
        // The key list is printed at Start, before any input, so Enter only has to end the
        // command.
        OptionsCommand.EchoHelpKeys(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
