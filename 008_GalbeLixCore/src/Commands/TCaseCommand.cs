/*
 * Changes the letter case of CadText entities in two steps: the user first builds a selection of
 * texts by clicking, or arrives with one already made, then picks a case mode by typing a letter
 * or word, where Enter means upper case. TransformContent and its helpers build the new strings
 * with Vietnamese culture rules. ApplyCase writes them only to texts whose content really changes,
 * and records before and after clones as one undo entry. The public static helpers do not read the
 * command's step state.
 */
using System.Globalization;
using System.Text;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TCASE: đổi hoa/thường nội dung CadText.
/// </summary>
public sealed class TCaseCommand : CadCommandBase
{
    public enum CaseMode
    {
        Upper = 0,
        Lower = 1,
        Sentence = 2,
        Title = 3
    }

    /// <summary>
    /// Culture used for every upper and lower conversion below, so casing follows vi-VN rules
    /// instead of the process culture.
    /// </summary>
    public static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");

    private enum Step
    {
        Select,
        Option
    }

    public override string Name => "TCASE";

    /// <summary>
    /// Start resets this to Select, and only BeginOption moves it to Option, after which clicks are
    /// ignored.
    /// </summary>
    private Step _step;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        // A selection that already holds at least one CadText skips picking and goes straight to
        // the mode prompt.
        if (GetSelectedTexts(ctx).Count >= 1)
        {
            BeginOption(ctx);
            return;
        }

        Prompt = "Chọn TEXT/MTEXT (Enter khi xong, ≥1):";
        ctx.Msg("TCASE — đổi hoa/thường text (U/L/S/T)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select) return CommandResult.Continue;
        var e = TryPickTextEntity(point, ctx, out _);
        if (e == null) return CommandResult.Continue;
        // Clicking toggles, so a second click on the same text deselects it; a click on nothing or
        // on a non-text entity changes nothing.
        e.IsSelected = !e.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("TCASE: chọn ít nhất 1 CadText.");
                    return CommandResult.Cancelled;
                }

                BeginOption(ctx);
                return CommandResult.Continue;

            case Step.Option:
                // Enter at the mode prompt takes the default choice, upper case.
                return ApplyCase(ctx, GetSelectedTexts(ctx), CaseMode.Upper);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Option) return CommandResult.Continue;

        string trimmed = text.Trim();
        // Blank or whitespace-only input acts like Enter and applies upper case.
        if (trimmed.Length == 0)
            return ApplyCase(ctx, GetSelectedTexts(ctx), CaseMode.Upper);

        if (!TryParseMode(trimmed, out CaseMode mode))
        {
            ctx.Msg("TCASE: nhập U (UPPER), L (lower), S (Sentence), hoặc T (Title).");
            // An unrecognised answer keeps the command at the prompt rather than cancelling, so
            // the user can retry.
            return CommandResult.Continue;
        }

        return ApplyCase(ctx, GetSelectedTexts(ctx), mode);
    }

    private void BeginOption(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "Kiểu [U=UPPER/L=lower/S=Sentence/T=Title] <U>:";
        ctx.Msg($"TCASE — {GetSelectedTexts(ctx).Count} text; Enter = UPPER");
    }

    public static List<CadText> GetSelectedTexts(CommandContext ctx)
    {
        // Selected entities of other kinds are dropped, so the counts in messages refer to texts
        // only.
        return ctx.Document.SelectedEntities().OfType<CadText>().ToList();
    }

    public static bool IsCaseableText(Entity? entity) => entity is CadText;

    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance is eight times ctx.Camera.Scale, so it changes in step with that scale.
        double tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(
            ctx.Document,
            point,
            tol,
            ctx.Settings,
            false,
            false,
            false);
        if (hit == null)
            return null;
        if (hit is CadText)
            return hit;

        // Setting rejected lets callers tell a hit on a non-text entity apart from a click that
        // hit nothing.
        ctx.Msg("TCASE: chọn CadText (TEXT/MTEXT).");
        rejected = true;
        return null;
    }

    public static bool TryParseMode(string? input, out CaseMode mode)
    {
        // mode is Upper even when parsing fails, so callers must check the return value.
        mode = CaseMode.Upper;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Input is trimmed and upper-cased before matching, so ' t ' becomes 'T' and selects
        // Title, and 'hoa' matches HOA; no accent folding is done, which is why accented and
        // unaccented spellings are listed separately.
        string s = input.Trim().ToUpperInvariant();
        switch (s)
        {
            case "U":
            case "UPPER":
            case "HOA":
            case "CHUHOA":
            case "CHỮHOA":
            case "CHỮ HOA":
            case "CHU HOA":
                mode = CaseMode.Upper;
                return true;
            case "L":
            case "LOWER":
            case "THUONG":
            case "THƯỜNG":
            case "CHUTHUONG":
            case "CHỮTHƯỜNG":
            case "CHU THUONG":
                mode = CaseMode.Lower;
                return true;
            case "S":
            case "SENTENCE":
            case "CAU":
            case "CÂU":
                mode = CaseMode.Sentence;
                return true;
            case "T":
            case "TITLE":
            case "TIEUDE":
            case "TIÊUĐỀ":
            case "TIEU DE":
            case "TIÊU ĐỀ":
                mode = CaseMode.Title;
                return true;
        }

        return false;
    }

    public static string FormatMode(CaseMode mode)
    {
        return mode switch
        {
            CaseMode.Lower => "lower",
            CaseMode.Sentence => "Sentence",
            CaseMode.Title => "Title",
            _ => "UPPER"
        };
    }

    public static string TransformContent(string? content, CaseMode mode)
    {
        // Null becomes an empty string and empty stays empty, so the result is never null.
        if (string.IsNullOrEmpty(content)) return content ?? "";

        return mode switch
        {
            CaseMode.Upper => content.ToUpper(Vietnamese),
            CaseMode.Lower => content.ToLower(Vietnamese),
            CaseMode.Sentence => ToSentenceCase(content),
            CaseMode.Title => ToTitleCase(content),
            _ => content
        };
    }

    public static string ToTitleCase(string? content)
    {
        if (string.IsNullOrEmpty(content)) return content ?? "";
        var culture = Vietnamese.TextInfo;
        // Lowering first matters because TextInfo.ToTitleCase leaves all-upper-case words as they
        // are; without it "HELLO WORLD" would not become "Hello World".
        return culture.ToTitleCase(content.ToLower(Vietnamese));
    }

    /// <summary>
    /// Chữ đầu câu hoa; sau . ! ? chữ cái kế tiếp được viết hoa.
    /// </summary>
    public static string ToSentenceCase(string? content)
    {
        if (string.IsNullOrEmpty(content)) return content ?? "";

        string lower = content.ToLower(Vietnamese);
        var sb = new StringBuilder(lower.Length);
        bool capitalizeNext = true;

        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            // Non-letters such as spaces and digits pass through without clearing the flag, so the
            // capital lands on the next letter: "hi. there" gives "Hi. There" and "2nd" gives
            // "2Nd".
            if (capitalizeNext && char.IsLetter(c))
            {
                sb.Append(char.ToUpper(c, Vietnamese));
                capitalizeNext = false;
                continue;
            }

            sb.Append(c);
            // Only . ! and ? end a sentence; other punctuation leaves the following letters lower
            // case.
            if (c is '.' or '!' or '?')
                capitalizeNext = true;
        }

        return sb.ToString();
    }

    public static void ApplyCaseToTexts(IReadOnlyList<CadText> texts, CaseMode mode)
    {
        // Writes directly, with no change check and no undo record, unlike ApplyCase.
        foreach (var t in texts)
            t.Content = TransformContent(t.Content, mode);
    }

    public static CommandResult ApplyCase(
        CommandContext ctx,
        IReadOnlyList<CadText> texts,
        CaseMode mode)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("TCASE: cần ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }

        var changing = new List<CadText>();
        var newContents = new List<string>();
        foreach (var t in texts)
        {
            string next = TransformContent(t.Content, mode);
            // Ordinal comparison keeps texts that are already in the target form out of the change
            // and undo lists.
            if (string.Equals(t.Content, next, StringComparison.Ordinal))
                continue;
            changing.Add(t);
            newContents.Add(next);
        }

        // When nothing would change, the command still completes and reports the mode, but pushes
        // no undo entry.
        if (changing.Count == 0)
        {
            ctx.Msg($"TCASE: {texts.Count} text — đã {FormatMode(mode)}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Clones are taken before and after the writes; the undo and redo closures pass these
        // snapshots, with the same live entity list, to EntityGeometry.CopyAll.
        var before = changing.Select(t => t.CloneEntity()).ToList();

        for (int i = 0; i < changing.Count; i++)
            changing[i].Content = newContents[i];

        var after = changing.Select(t => t.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo(
            "TCASE",
            () =>
            {
                EntityGeometry.CopyAll(before, changing);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, changing);
                ctx.Redraw();
            }));

        ctx.Msg($"TCASE: {texts.Count} text — {FormatMode(mode)} ({changing.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
