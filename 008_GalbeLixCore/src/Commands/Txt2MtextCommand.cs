/*
 * Converts selected single-line text entities (a CadText whose IsMultiline is false) into
 * multiline ones, either one per source or merged into one. Start looks at what is already
 * selected: one text converts at once, two or more go straight to the mode question, and none
 * leaves the command in pick mode. In pick mode clicks toggle selection. Enter or typed input then
 * reaches ApplyConvert, which adds the new entities, removes the sources and pushes one undo entry
 * that swaps the two lists. The _step and _finished fields carry state between Start, OnPoint,
 * OnEnter and OnText.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TXT2MTXT command (legacy <c>txt2mtxt.LSP</c>).
/// <para>
/// Upstream source: <c>com_txt2mtxt</c> / <c>txt2mtxtcmd</c>;
/// <c>(ads_converttext 1)</c> &lt;-&gt; C=&gt;combine,
/// <c>(ads_converttext 2)</c> &lt;-&gt; R=&gt; individual.
/// </para>
/// <para>
/// Converts single-line <b>TEXT</b> → <b>MTEXT</b>. GalbeLix's DXF-only model uses
/// <see cref="CadText.IsMultiline"/>: single-line TEXT is <c>false</c>, MTEXT is <c>true</c>.
/// </para>
/// </summary>
public sealed class Txt2MtextCommand : CadCommandBase
{
    /// <summary>
    /// Individual makes one multiline text per source and Combine merges them all into one.
    /// ApplyConvert treats Combine with fewer than two texts the same as Individual.
    /// </summary>
    public enum ConvertMode { Individual, Combine }

    private Step _step;
    /// <summary>
    /// Set when Start has already converted a lone preselected text, so the next Enter only
    /// completes and does not convert a second time.
    /// </summary>
    private bool _finished;

    private enum Step { Select, Option }

    public override string Name => "TXT2MTXT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _finished = false;

        var selected = GetConvertibleSelected(ctx);
        if (selected.Count == 1)
        {
            ApplyConvert(ctx, selected, ConvertMode.Individual);
            _finished = true;
            return;
        }

        // With two or more preselected texts, picking is skipped and the mode is asked directly.
        if (selected.Count >= 2)
        {
            BeginOption(ctx);
            return;
        }

        // Nothing convertible is preselected, so the command stays in the Select step and waits
        // for clicks.
        Prompt = "Chọn TEXT một dòng (Enter khi xong):";
        ctx.Msg("TXT2MTXT — chuyển TEXT → MTEXT (C=gộp / R=riêng)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks are ignored once the mode question is showing.
        if (_step != Step.Select)
            return CommandResult.Continue;

        var hit = TryPickConvertibleText(point, ctx, out var rejected);
        if (hit == null)
            return CommandResult.Continue;

        // Toggling lets a second click on the same text deselect it. The flag lives on the entity,
        // so GetConvertibleSelected reads the final selection back from the document.
        hit.IsSelected = !hit.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_finished)
            return CommandResult.Completed;

        switch (_step)
        {
            case Step.Select:
            {
                var selected = GetConvertibleSelected(ctx);
                if (selected.Count == 0)
                {
                    ctx.Msg("TXT2MTXT: chọn ít nhất một TEXT một dòng.");
                    return CommandResult.Cancelled;
                }

                // A single remaining text is converted without asking for a mode.
                if (selected.Count == 1)
                    return ApplyConvert(ctx, selected, ConvertMode.Individual);

                BeginOption(ctx);
                return CommandResult.Continue;
            }
            case Step.Option:
                // Enter at the mode question takes the default shown in the prompt, Combine.
                return ApplyConvert(ctx, GetConvertibleSelected(ctx), ConvertMode.Combine);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Option)
            return CommandResult.Continue;

        var input = text.Trim();
        // Blank input acts like Enter and chooses Combine.
        if (input.Length == 0)
            return ApplyConvert(ctx, GetConvertibleSelected(ctx), ConvertMode.Combine);

        // Unrecognised input keeps the Option step so the user can type again.
        if (!TryParseMode(input, out var mode, out var message))
        {
            ctx.Msg(message);
            return CommandResult.Continue;
        }

        return ApplyConvert(ctx, GetConvertibleSelected(ctx), mode);
    }

    private void BeginOption(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "Gộp thành một MTEXT? [C=gộp/R=riêng] <C>:";
        ctx.Msg("TXT2MTXT — C=gộp (sort Y) / R=riêng từng cái");
    }

    public static bool IsConvertibleText(Entity entity)
        => entity is CadText text && !text.IsMultiline;

    public static List<CadText> GetConvertibleSelected(CommandContext ctx)
        => ctx.Document.SelectedEntities()
            .OfType<CadText>()
            .Where(t => !t.IsMultiline)
            .ToList();

    public static CadText? TryPickConvertibleText(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is 8 times the camera scale, so a scale of 0.5 gives 4.0.
        double tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit == null)
            return null;

        if (IsConvertibleText(hit))
            return (CadText)hit;

        rejected = true;
        ctx.Msg("TXT2MTXT: chọn CadText một dòng (TEXT), không phải MTEXT/đối tượng khác.");
        return null;
    }

    public static bool TryParseMode(string input, out ConvertMode mode, out string message)
    {
        // Mode defaults to Combine before matching, so a failed parse still leaves Combine in it.
        // Callers must check the return value.
        mode = ConvertMode.Combine;
        message = "";
        // Matching is trimmed and case-insensitive, so " rieng " matches RIENG.
        switch (input.Trim().ToUpperInvariant())
        {
            case "C":
            case "CO":
            case "COMBINE":
            case "G":
            case "GOP":
            case "Y":
            case "YES":
                mode = ConvertMode.Combine;
                return true;
            case "R":
            case "RIENG":
            case "N":
            case "NO":
            case "INDIVIDUAL":
            case "I":
            case "SEPARATE":
                mode = ConvertMode.Individual;
                return true;
            default:
                message = "TXT2MTXT: dùng C=gộp hoặc R=riêng.";
                return false;
        }
    }

    /// <summary>Upstream sort: top-first (desc Y), then left-first (asc X).</summary>
    public static List<CadText> SortForCombine(IEnumerable<CadText> texts)
        => texts
            .OrderByDescending(t => t.Position.Y)
            .ThenBy(t => t.Position.X)
            .ToList();

    /// <summary>Top-left anchor after sort (first in combined order).</summary>
    public static CadText PickTopLeftMost(IReadOnlyList<CadText> texts)
    {
        if (texts.Count == 0)
            throw new ArgumentException("Need at least one text.", nameof(texts));

        // The anchor is the first item in combine order. For texts at (5,10), (0,10) and (0,20),
        // the order is (0,20), (0,10), (5,10), so (0,20) is returned.
        return SortForCombine(texts)[0];
    }

    /// <summary>
    /// A null Content becomes an empty line, so the result always has one line per text, joined by
    /// "\n".
    /// </summary>
    public static string BuildCombinedContent(IReadOnlyList<CadText> sorted)
        => string.Join("\n", sorted.Select(t => t.Content ?? ""));

    /// <summary>
    /// Each result gets a fresh Id and copies placement, style, layer, level and phase from its
    /// source. In Combine mode the source is the top-left text.
    /// </summary>
    public static CadText CreateMTextFrom(CadText source, string content)
        => new()
        {
            Id = Guid.NewGuid(),
            Position = source.Position,
            Content = content,
            Height = source.Height,
            Justify = source.Justify,
            RotationDeg = source.RotationDeg,
            LayerId = source.LayerId,
            LevelId = source.LevelId,
            PhaseName = source.PhaseName,
            IsMultiline = true,
        };

    public static CommandResult ApplyConvert(
        CommandContext ctx,
        IReadOnlyList<CadText> texts,
        ConvertMode mode)
    {
        // The input is filtered again because callers pass arbitrary lists. The Cast succeeds
        // because IsConvertibleText has already confirmed each item is a CadText.
        var convertible = texts.Where(IsConvertibleText).Cast<CadText>().ToList();
        if (convertible.Count == 0)
        {
            ctx.Msg("TXT2MTXT: không có TEXT một dòng hợp lệ.");
            return CommandResult.Cancelled;
        }

        var added = new List<Entity>();
        var removed = new List<Entity>();

        // Combine needs at least two texts; a single text falls through to the per-text branch.
        if (mode == ConvertMode.Combine && convertible.Count >= 2)
        {
            var sorted = SortForCombine(convertible);
            var combined = CreateMTextFrom(sorted[0], BuildCombinedContent(sorted));
            ctx.Document.AddEntity(combined);
            added.Add(combined);
            removed.AddRange(convertible);
            ctx.Document.RemoveEntities(convertible, true);
        }
        else
        {
            foreach (var text in convertible)
            {
                var mtext = CreateMTextFrom(text, text.Content ?? "");
                ctx.Document.AddEntity(mtext);
                added.Add(mtext);
                removed.Add(text);
            }

            ctx.Document.RemoveEntities(convertible, true);
        }

        // Undo removes the added entities and re-adds the same removed instances, and redo does
        // the reverse. Both closures hold on to ctx and the two lists.
        ctx.Undo.Push(new LambdaUndo(
            "TXT2MTXT",
            () =>
            {
                ctx.Document.RemoveEntities(added, true);
                foreach (var entity in removed)
                    ctx.Document.AddEntity(entity);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntities(removed, true);
                foreach (var entity in added)
                    ctx.Document.AddEntity(entity);
                ctx.Redraw();
            }));

        // This test mirrors the branch choice above, so the message matches what was actually
        // done.
        if (mode == ConvertMode.Combine && convertible.Count >= 2)
            ctx.Msg($"TXT2MTXT: gộp {convertible.Count} TEXT → 1 MTEXT.");
        else
            ctx.Msg($"TXT2MTXT: {convertible.Count} TEXT → MTEXT.");

        // The document has already changed, so the view is redrawn before the command reports
        // completion.
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
