/*
 * Numbers selected CadText entities in reading order by rewriting their Content with an integer
 * placed before, after, or instead of the existing text. The command walks a fixed sequence,
 * Select then StartNumber then Increment then Placement. OnPoint toggles selection, OnEnter
 * accepts defaults and OnText takes typed values, while _step, _startNumber and _increment carry
 * state between these calls. The static helpers pick, sort, format and apply the numbers.
 * ApplyNumber records one undo entry holding before and after snapshots, so the whole numbering
 * undoes and redoes as a single step.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>NUMBER — đánh số tăng dần lên TEXT/MTEXT (CAD <c>NUMBER</c> / AutoCAD 2025).</summary>
public sealed class NumberCommand : CadCommandBase
{
    public enum PlacementMode
    {
        Prefix,
        Suffix,
        Overwrite
    }

    /// <summary>
    /// Order of the prompts. Each Begin method advances exactly one step, and invalid text leaves
    /// the step unchanged so the same prompt repeats.
    /// </summary>
    private enum Step
    {
        Select,
        StartNumber,
        Increment,
        Placement
    }

    private Step _step;
    private int _startNumber = 1;
    private int _increment = 1;

    public override string Name => "NUMBER";

    public override void Start(CommandContext ctx)
    {
        // All three fields are reset so values typed in an earlier run of this instance do not
        // carry over. If at least one CadText is already selected, the Select step is skipped.
        _step = Step.Select;
        _startNumber = 1;
        _increment = 1;
        if (GetSelectedTexts(ctx).Count >= 1)
            BeginStartNumber(ctx);
        else
        {
            Prompt = "Chọn TEXT/MTEXT (Enter khi xong, ≥1):";
            ctx.Msg("NUMBER — đánh số tăng dần lên CadText (P/S/O)");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select)
            return CommandResult.Continue;
        // A hit on a non-text entity is reported and dropped inside TryPickTextEntity, so the
        // rejected flag is not needed here.
        var picked = TryPickTextEntity(point, ctx, out _);
        if (picked is null)
            return CommandResult.Continue;
        // This toggles rather than sets, so clicking a text twice removes it from the set that
        // GetSelectedTexts reads later.
        picked.IsSelected = !picked.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("NUMBER: chọn ít nhất 1 CadText.");
                    return CommandResult.Cancelled;
                }
                BeginStartNumber(ctx);
                return CommandResult.Continue;

            // Enter at a value prompt accepts the shown default of 1.
            case Step.StartNumber:
                _startNumber = 1;
                BeginIncrement(ctx);
                return CommandResult.Continue;

            case Step.Increment:
                _increment = 1;
                BeginPlacement(ctx);
                return CommandResult.Continue;

            // Enter at the placement prompt applies Prefix, the bracketed default. The selection
            // is re-read at this moment rather than taken from a stored list.
            case Step.Placement:
                return ApplyNumber(ctx, GetSelectedTexts(ctx), _startNumber, _increment,
                    PlacementMode.Prefix);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text;

        switch (_step)
        {
            case Step.StartNumber:
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    _startNumber = 1;
                    BeginIncrement(ctx);
                    return CommandResult.Continue;
                }
                // Non-integer input keeps the StartNumber step so the prompt repeats. Zero and
                // negative numbers are accepted, so start -2 with increment 3 yields -2, 1 and 4.
                if (!int.TryParse(trimmed.Trim(), out var start))
                {
                    ctx.Msg("NUMBER: số bắt đầu phải là số nguyên.");
                    return CommandResult.Continue;
                }
                _startNumber = start;
                BeginIncrement(ctx);
                return CommandResult.Continue;

            case Step.Increment:
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    _increment = 1;
                    BeginPlacement(ctx);
                    return CommandResult.Continue;
                }
                // As with the start number, unparsable text keeps the Increment step, and a
                // negative increment counts downward.
                if (!int.TryParse(trimmed.Trim(), out var inc))
                {
                    ctx.Msg("NUMBER: bước tăng phải là số nguyên.");
                    return CommandResult.Continue;
                }
                _increment = inc;
                BeginPlacement(ctx);
                return CommandResult.Continue;

            case Step.Placement:
                if (string.IsNullOrWhiteSpace(trimmed))
                    return ApplyNumber(ctx, GetSelectedTexts(ctx), _startNumber, _increment,
                        PlacementMode.Prefix);
                // Blank input has already fallen back to Prefix above. Anything TryParsePlacement
                // rejects keeps the Placement step open for another try.
                if (!TryParsePlacement(trimmed, out var mode))
                {
                    ctx.Msg("NUMBER: dùng P=prefix, S=suffix, hoặc O=overwrite.");
                    return CommandResult.Continue;
                }
                return ApplyNumber(ctx, GetSelectedTexts(ctx), _startNumber, _increment, mode);

            default:
                return CommandResult.Continue;
        }
    }

    private void BeginStartNumber(CommandContext ctx)
    {
        _step = Step.StartNumber;
        Prompt = "Số bắt đầu <1>:";
        ctx.Msg($"NUMBER — {GetSelectedTexts(ctx).Count} text; Enter = 1");
    }

    private void BeginIncrement(CommandContext ctx)
    {
        _step = Step.Increment;
        Prompt = "Bước tăng <1>:";
    }

    private void BeginPlacement(CommandContext ctx)
    {
        _step = Step.Placement;
        Prompt = "Vị trí [P=prefix/S=suffix/O=overwrite] <P>:";
    }

    public static List<CadText> GetSelectedTexts(CommandContext ctx) =>
        ctx.Document.SelectedEntities().OfType<CadText>().ToList();

    public static bool IsNumberableText(Entity entity) => entity is CadText;

    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is the camera scale times 8, so it follows the current view scale.
        // The rejected flag separates a hit on a non-text entity from a miss.
        var tol = ctx.Camera.Scale * 8;
        var ent = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (ent is null)
            return null;
        if (ent is CadText)
            return ent;
        ctx.Msg("NUMBER: chọn CadText (TEXT/MTEXT).");
        rejected = true;
        return null;
    }

    /// <summary>Sort top→bottom, left→right (AutoCAD 2025 NUMBER order).</summary>
    public static List<CadText> SortForNumbering(IEnumerable<CadText> texts) =>
        texts.OrderByDescending(t => t.Position.Y).ThenBy(t => t.Position.X).ToList();

    public static bool TryParsePlacement(string input, out PlacementMode mode)
    {
        mode = PlacementMode.Prefix;
        // Input is trimmed and upper-cased before matching, so "s" and " Suffix " both select
        // Suffix. On a false return, mode stays Prefix.
        var t = input.Trim().ToUpperInvariant();
        switch (t)
        {
            case "PREFIX" or "TRUOC" or "P":
                mode = PlacementMode.Prefix;
                return true;
            case "SUFFIX" or "SAU" or "S":
                mode = PlacementMode.Suffix;
                return true;
            case "GHI" or "OVERWRITE" or "REPLACE" or "DE" or "O":
                mode = PlacementMode.Overwrite;
                return true;
            default:
                return false;
        }
    }

    public static string FormatPlacement(PlacementMode mode) =>
        mode switch
        {
            PlacementMode.Prefix => "prefix",
            PlacementMode.Suffix => "suffix",
            PlacementMode.Overwrite => "overwrite",
            _ => "prefix"
        };

    /// <summary>
    /// With number 3 and content "Room", Prefix gives "3 Room", Suffix gives "Room 3" and Overwrite
    /// gives "3". Null or empty content gives just "3" in every mode, with no stray space.
    /// </summary>
    public static string FormatContent(string content, int number, PlacementMode mode)
    {
        var num = number.ToString();
        var text = content ?? "";
        return mode switch
        {
            PlacementMode.Overwrite => num,
            PlacementMode.Prefix => string.IsNullOrEmpty(text) ? num : $"{num} {text}",
            PlacementMode.Suffix => string.IsNullOrEmpty(text) ? num : $"{text} {num}",
            _ => num
        };
    }

    /// <summary>
    /// Numbers follow SortForNumbering order, not selection order. Texts at (0,10), (5,10) and
    /// (0,0) with start 1 and increment 2 receive 1, 3 and 5 respectively.
    /// </summary>
    public static CommandResult ApplyNumber(CommandContext ctx, IReadOnlyList<CadText> texts,
        int start, int increment, PlacementMode mode)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("NUMBER: cần ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }

        var sorted = SortForNumbering(texts);
        // Snapshots are taken after sorting, so before, after and sorted share the index order
        // that CopyAll pairs up when undo and redo restore state.
        var before = sorted.Select(t => t.CloneEntity()).ToList();

        var number = start;
        foreach (var text in sorted)
        {
            text.Content = FormatContent(text.Content, number, mode);
            number += increment;
        }

        var after = sorted.Select(t => t.CloneEntity()).ToList();
        // Undo and redo copy from the cloned snapshots onto the same entity instances in sorted,
        // rather than replacing them, and then redraw.
        ctx.Undo.Push(new LambdaUndo(
            "NUMBER",
            () =>
            {
                EntityGeometry.CopyAll(before, sorted);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, sorted);
                ctx.Redraw();
            }));

        ctx.Msg(
            $"NUMBER: {sorted.Count} text, bắt đầu {start}, bước {increment}, {FormatPlacement(mode)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
