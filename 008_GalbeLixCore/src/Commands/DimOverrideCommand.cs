/*
 * Changes per-dimension style overrides on dimensions: either clears them, or sets one of DIMTXT,
 * DIMASZ, DIMGAP or DIMSCALE. The command first reads Clear or a sysvar=value assignment in the
 * Mode step. If dimensions are already selected, it applies at once. Otherwise it moves to the
 * Select step, where each pick toggles a dimension's selection and Enter applies the pending
 * action. The static parsing and validation helpers are also called by ApplySet, which checks its
 * arguments again. Each apply snapshots the affected dimensions before and after the change and
 * pushes one undo entry that copies those snapshots back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>DIMOVERRIDE — Clear one-off dim style tokens or set a sysvar on selected dims.</summary>
public sealed class DimOverrideCommand : CadCommandBase
{
    private enum Step { Mode, Select }

    /// <summary>
    /// Records which action the Mode step chose. _varName and _varValue are only meaningful when it
    /// is Set.
    /// </summary>
    private enum PendingAction { None, Clear, Set }

    private Step _step;
    private PendingAction _pending;
    private string _varName = "";
    private string _varValue = "";

    public override string Name => "DIMOVERRIDE";

    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Mode;
        _pending = PendingAction.None;
        _varName = "";
        _varValue = "";
        Prompt = "DIMOVERRIDE [Clear/<sysvar=value>]:";
        ctx.Msg("DIMOVERRIDE — Clear overrides hoặc gán sysvar=value (vd. DIMTXT=2.5) lên dim đã chọn.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // During the Select step, typed text is ignored. Only picks and Enter are handled.
        if (_step != Step.Mode)
        {
            return CommandResult.Continue;
        }

        var t = text.Trim();
        if (t.Length == 0)
        {
            return CommandResult.Continue;
        }

        // Clear is tested before assignment parsing, so "C" or "clear" never reaches
        // TryParseAssignment.
        if (IsClearInput(t))
        {
            _pending = PendingAction.Clear;
            return ContinueOrApply(ctx);
        }

        // An invalid assignment shows its specific error and leaves the command in the Mode step
        // so the user can type again.
        if (!TryParseAssignment(t, out var varName, out var varValue, out var parseError))
        {
            ctx.Msg(parseError is null
                ? "DIMOVERRIDE: nhập Clear hoặc sysvar=value (vd. DIMTXT=2.5)."
                : parseError);
            return CommandResult.Continue;
        }

        _pending = PendingAction.Set;
        _varName = varName;
        _varValue = varValue;
        return ContinueOrApply(ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select)
        {
            return CommandResult.Continue;
        }

        const double pickSlackPx = 8;
        // The pick tolerance is eight times the camera scale. A scale of 0.5, for example, gives a
        // tolerance of 4.
        var tol = ctx.Camera.Scale * pickSlackPx;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false,
                false, false);
        if (hit is not CadDimension dim)
        {
            ctx.Msg("DIMOVERRIDE: chọn CadDimension.");
            return CommandResult.Continue;
        }

        // Picking toggles selection, so picking the same dimension twice deselects it. A miss or a
        // non-dimension hit only shows a message.
        dim.IsSelected = !dim.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in the Mode step cancels without changing anything.
        if (_step == Step.Mode)
        {
            return CommandResult.Cancelled;
        }

        if (_step == Step.Select)
        {
            // Enter applies to whatever dimensions are selected at that moment. With none
            // selected, the command cancels.
            var dims = GetSelectedDimensions(ctx);
            if (dims.Count == 0)
            {
                ctx.Msg("DIMOVERRIDE: chọn ít nhất một dimension.");
                return CommandResult.Cancelled;
            }

            return ApplyPending(ctx, dims);
        }

        return CommandResult.Continue;
    }

    private CommandResult ContinueOrApply(CommandContext ctx)
    {
        // A selection made before the command started is used at once, skipping the Select step.
        var dims = GetSelectedDimensions(ctx);
        if (dims.Count > 0)
        {
            return ApplyPending(ctx, dims);
        }

        _step = Step.Select;
        Prompt = "Chọn dimension (Enter khi xong):";
        ctx.Msg("DIMOVERRIDE — chưa có dim được chọn; pick entities rồi Enter.");
        return CommandResult.Continue;
    }

    private CommandResult ApplyPending(CommandContext ctx, IReadOnlyList<CadDimension> dims)
    {
        return _pending switch
        {
            PendingAction.Clear => ApplyClear(ctx, dims),
            PendingAction.Set => ApplySet(ctx, dims, _varName, _varValue),
            _ => CommandResult.Cancelled
        };
    }

    public static List<CadDimension> GetSelectedDimensions(CommandContext ctx)
    {
        // Selected entities that are not dimensions are silently dropped.
        return ctx.Document.SelectedEntities().OfType<CadDimension>().ToList();
    }

    public static bool IsClearInput(string input)
    {
        var t = input.Trim().ToUpperInvariant();
        // Matching is case-insensitive and ignores surrounding spaces, so " clear " and "c" both
        // count.
        return t is "C" or "CLEAR";
    }

    public static bool TryParseAssignment(string input, out string varName, out string varValue, out string? error)
    {
        varName = "";
        varValue = "";
        error = null;
        var eq = input.IndexOf('=');
        // A result of -1 means there is no '='. A result of 0 means the name before it is empty.
        // Both are rejected.
        if (eq <= 0)
        {
            error = "DIMOVERRIDE: nhập Clear hoặc sysvar=value (vd. DIMTXT=2.5).";
            return false;
        }

        // Only the first '=' splits the input. " dimtxt = 2.50 " gives name "DIMTXT" and raw value
        // "2.50", which TryValidateValue then normalizes to "2.5".
        varName = input[..eq].Trim().ToUpperInvariant();
        varValue = input[(eq + 1)..].Trim();
        if (varName.Length == 0 || varValue.Length == 0)
        {
            error = "DIMOVERRIDE: sysvar và value không được trống.";
            return false;
        }

        if (!IsKnownVar(varName))
        {
            error = $"DIMOVERRIDE: sysvar không hỗ trợ '{varName}' (MVP: DIMTXT, DIMASZ, DIMGAP, DIMSCALE).";
            return false;
        }

        if (!TryValidateValue(varName, varValue, out var normalized, out error))
        {
            return false;
        }

        varValue = normalized;
        return true;
    }

    public static bool IsKnownVar(string varName)
    {
        var n = varName.Trim().ToUpperInvariant();
        return n is "DIMTXT" or "DIMASZ" or "DIMGAP" or "DIMSCALE";
    }

    public static bool TryValidateValue(string varName, string raw, out string normalized, out string? error)
    {
        normalized = "";
        error = null;
        var n = varName.Trim().ToUpperInvariant();
        // NaN and infinity are rejected even though TryParseDouble can parse them.
        if (!TryParseDouble(raw, out var v) || double.IsNaN(v) || double.IsInfinity(v))
        {
            error = $"DIMOVERRIDE: giá trị '{raw}' không hợp lệ cho {n}.";
            return false;
        }

        // DIMTXT, DIMASZ and DIMSCALE must be strictly positive. DIMGAP may be zero but not
        // negative.
        switch (n)
        {
            case "DIMTXT":
            case "DIMASZ":
            case "DIMSCALE":
                if (v <= 0)
                {
                    error = $"DIMOVERRIDE: {n} phải > 0.";
                    return false;
                }

                break;
            case "DIMGAP":
                if (v < 0)
                {
                    error = "DIMOVERRIDE: DIMGAP phải >= 0.";
                    return false;
                }

                break;
        }

        // The stored value is rewritten with at most three decimals in invariant culture. For
        // example, 1.23456 becomes "1.235" and 2.500 becomes "2.5".
        normalized = v.ToString("0.###", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Clear MVP trio (DIMTXT / DIMASZ / DIMGAP) on dims that have overrides.</summary>
    public static CommandResult ApplyClear(CommandContext ctx, IReadOnlyList<CadDimension> dims)
    {
        if (dims.Count == 0)
        {
            ctx.Msg("DIMOVERRIDE: không có dimension được chọn.");
            return CommandResult.Cancelled;
        }

        // Only dimensions with overrides are touched and recorded for undo. If none have
        // overrides, the command completes with a count message and pushes no undo entry.
        var changing = dims.Where(d => d.HasStyleOverrides).ToList();
        if (changing.Count == 0)
        {
            ctx.Msg($"DIMOVERRIDE Clear: 0/{dims.Count} dim có override.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Before and after are detached clones. Undo and redo copy them back into the same live
        // dimension instances, so those objects stay in the document.
        var before = changing.Select(d => d.CloneEntity()).ToList();
        foreach (var dim in changing)
        {
            ClearOverrides(dim);
        }

        var after = changing.Select(d => d.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo(
            "DIMOVERRIDE Clear",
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

        ctx.Msg($"DIMOVERRIDE Clear: {changing.Count} dim.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplySet(
        CommandContext ctx,
        IReadOnlyList<CadDimension> dims,
        string varName,
        string varValue)
    {
        if (dims.Count == 0)
        {
            ctx.Msg("DIMOVERRIDE: không có dimension được chọn.");
            return CommandResult.Cancelled;
        }

        // The name and value are rebuilt into one assignment and validated again. Callers can pass
        // raw values, and v receives the normalized form.
        if (!TryParseAssignment(varName + "=" + varValue, out var n, out var v, out var error))
        {
            ctx.Msg(error ?? "DIMOVERRIDE: assignment không hợp lệ.");
            return CommandResult.Continue;
        }

        // Unlike Clear, every dimension passed in is snapshotted and changed, whether or not it
        // already had overrides.
        var before = dims.Select(d => d.CloneEntity()).ToList();
        foreach (var dim in dims)
        {
            SetOverride(dim, n, v);
        }

        var after = dims.Select(d => d.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo(
            "DIMOVERRIDE",
            () =>
            {
                EntityGeometry.CopyAll(before, dims);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, dims);
                ctx.Redraw();
            }));

        ctx.Msg($"DIMOVERRIDE: {dims.Count} dim — {n}={v}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static void ClearOverrides(CadDimension dim)
    {
        // The text height and arrow size are reset to 0 only when their override key is present.
        // Afterwards every key is removed, including DIMGAP and DIMSCALE.
        if (dim.StyleOverrides.ContainsKey("DIMTXT"))
        {
            dim.TextHeightMm = 0;
        }

        if (dim.StyleOverrides.ContainsKey("DIMASZ"))
        {
            dim.ArrowSizeMm = 0;
        }

        dim.StyleOverrides.Clear();
    }

    public static void SetOverride(CadDimension dim, string varName, string varValue)
    {
        var n = varName.Trim().ToUpperInvariant();
        // The value is stored as text under the upper-cased name. Only DIMTXT and DIMASZ are also
        // copied into numeric properties. DIMGAP and DIMSCALE live only in the dictionary.
        dim.StyleOverrides[n] = varValue;
        // A value that does not parse still stays in the dictionary, but no property is changed.
        if (!TryParseDouble(varValue, out var v))
        {
            return;
        }

        switch (n)
        {
            case "DIMTXT":
                dim.TextHeightMm = v;
                break;
            case "DIMASZ":
                dim.ArrowSizeMm = v;
                break;
        }
    }

    private static bool TryParseDouble(string raw, out double value)
    {
        // Invariant culture is tried first, so "2.5" always parses. A comma-decimal value such as
        // "2,5" fails there and falls back to the current culture.
        return double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}
