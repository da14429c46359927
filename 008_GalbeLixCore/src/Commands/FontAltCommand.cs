/*
 * Reads and sets the substitute font name kept in DraftingSettings.FontAlt, with an undo step for
 * each real change. Typed text goes through SetFontAlt. ResolveFontAlt supplies simplex.shx
 * whenever the stored value is null or blank, and that resolved name is what prompts show and what
 * new names are compared against.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

public sealed class FontAltCommand : CadCommandBase
{
    public const string DefaultFontAlt = "simplex.shx";

    public override string Name => "FONTALT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveFontAlt(ctx.Settings);
        Prompt = $"FONTALT (font thay thế khi thiếu) <{current}>:";
        ctx.Msg($"FONTALT hiện tại: {current}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank input keeps the command open instead of finishing; only Enter ends it without a
        // change.
        if (string.IsNullOrEmpty(raw))
            return CommandResult.Continue;

        return SetFontAlt(raw, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult SetFontAlt(string fontName, CommandContext ctx)
    {
        var name = (fontName ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("FONTALT: cần tên font (ví dụ simplex.shx hoặc Arial).");
            return CommandResult.Continue;
        }

        var settings = ctx.Settings;
        var before = ResolveFontAlt(settings);
        // Ordinal comparison is case-sensitive, so typing SIMPLEX.SHX over simplex.shx counts as a
        // change and gets its own undo step.
        if (string.Equals(before, name, StringComparison.Ordinal))
        {
            ctx.Msg($"FONTALT: {name}");
            return CommandResult.Completed;
        }

        settings.FontAlt = name;
        ctx.Undo.Push(new LambdaUndo("FONTALT",
            () =>
            {
                // Undo writes back the resolved name, so a setting that was unset before the
                // change holds simplex.shx after undo.
                settings.FontAlt = before;
                ctx.Redraw();
            },
            () =>
            {
                settings.FontAlt = name;
                ctx.Redraw();
            }));

        ctx.Msg($"FONTALT: {name}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>FONTALT hiện tại (mặc định <c>simplex</c> khi chưa set).</summary>
    public static string ResolveFontAlt(DraftingSettings settings)
    {
        var raw = (settings.FontAlt ?? "").Trim();
        return string.IsNullOrEmpty(raw) ? DefaultFontAlt : raw;
    }
}
