/*
 * Manages paper-space viewports with a small state machine. In the Corners step, two picked points
 * define a rectangle that AddViewport turns into a viewport. The keyword List echoes the
 * viewports. Scale and Lock switch to a step where the next text is applied to the active or last
 * viewport. Start blocks everything unless TileMode is 0. After that, _blocked makes every input
 * end the command. The static helpers can be called directly without going through the prompt.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>MVIEW — paper-space viewport stubs; List / Scale / Lock (MVIEW.2)</summary>
public sealed class MviewCommand : CadCommandBase
{
    public override string Name => "MVIEW";

    /// <summary>
    /// Corners is the starting step. Scale and Lock are entered only through BeginScale and
    /// BeginLock, after they confirm that a viewport exists.
    /// </summary>
    private enum Step
    {
        Corners,
        Scale,
        Lock
    }

    /// <summary>
    /// Null until the first corner is picked. The second pick is paired with this value.
    /// </summary>
    private Vec2? _corner1;
    private bool _blocked;
    private Step _step = Step.Corners;

    public override void Start(CommandContext ctx)
    {
        // Start clears the first corner, the blocked flag, the step and the rubber band, so
        // nothing from an earlier run of this instance carries over.
        _corner1 = null;
        _blocked = false;
        _step = Step.Corners;
        RubberBandFrom = null;

        if (ctx.Settings.TileMode != 0)
        {
            _blocked = true;
            ctx.Msg("MVIEW: requires paper space (TILEMODE=0). Use PSPACE or TILEMODE 0.");
            return;
        }

        Prompt = "MVIEW [List/Scale/Lock] <first corner>:";
        ctx.Msg("MVIEW — tạo viewport paper space; Scale / Lock cho VP đang chọn.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_blocked)
            return CommandResult.Completed;

        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Once in the Scale or Lock step, all text goes to that step and the List/Scale/Lock
        // keywords are no longer recognised.
        if (_step == Step.Scale)
            return ApplyScale(input, ctx);

        if (_step == Step.Lock)
            return ApplyLock(input, ctx);

        // List must be the full word. Lock is checked after Scale, and it accepts "L".
        if (IsListKeyword(input))
        {
            PaperViewports.EchoList(ctx);
            return CommandResult.Continue;
        }

        if (IsScaleKeyword(input))
            return BeginScale(ctx);

        if (IsLockKeyword(input))
            return BeginLock(ctx);

        ctx.Msg("MVIEW: chọn hai góc viewport rect hoặc List / Scale / Lock.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_blocked)
            return CommandResult.Completed;

        // Picks during the Scale or Lock step are rejected without changing the step.
        if (_step != Step.Corners)
        {
            ctx.Msg("MVIEW: nhập Scale hoặc Lock, không pick điểm.");
            return CommandResult.Continue;
        }

        if (_corner1 is null)
        {
            _corner1 = point;
            RubberBandFrom = point;
            Prompt = "Chỉ góc đối diện (viewport rect):";
            return CommandResult.Continue;
        }

        // If the rectangle is degenerate, AddViewport returns Continue and _corner1 stays set. The
        // next pick is then paired with the same first corner.
        return AddViewport(ctx, _corner1.Value, point);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_blocked)
            return CommandResult.Completed;

        if (_step == Step.Scale)
        {
            ctx.Msg("MVIEW: nhập tỷ lệ (vd. 1:100).");
            return CommandResult.Continue;
        }

        // Pressing Enter at the Lock prompt takes the shown default, ON.
        if (_step == Step.Lock)
            return ApplyLock("ON", ctx);

        // Enter in the Corners step cancels, whether or not a first corner was picked.
        if (_corner1 is null)
        {
            ctx.Msg("MVIEW: cần hai góc viewport rect hoặc List.");
            return CommandResult.Cancelled;
        }

        ctx.Msg("MVIEW: cần góc đối diện.");
        return CommandResult.Cancelled;
    }

    /// <summary>Add viewport stub — unit-testable without running Run().</summary>
    public static CommandResult AddViewport(CommandContext ctx, Vec2 cornerA, Vec2 cornerB)
    {
        // TileMode is checked again here because this static method can be called without Start.
        if (ctx.Settings.TileMode != 0)
        {
            ctx.Msg("MVIEW: requires paper space (TILEMODE=0). Use PSPACE or TILEMODE 0.");
            return CommandResult.Completed;
        }

        // The area check uses the normalised corners, but PaperViewports.Add receives the corners
        // exactly as picked.
        var (lo, hi) = PaperViewports.NormalizeRect(cornerA, cornerB);
        if (!PaperViewports.IsValidRect(lo, hi))
        {
            ctx.Msg("MVIEW: viewport rect phải có diện tích dương.");
            return CommandResult.Continue;
        }

        var vp = PaperViewports.Add(ctx.Document, cornerA, cornerB);
        ctx.Msg(PaperViewports.FormatAddedMessage(vp, ctx.Document.PaperViewports.Count));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool IsListKeyword(string input) =>
        string.Equals(input.Trim(), "LIST", System.StringComparison.OrdinalIgnoreCase);

    public static bool IsScaleKeyword(string input)
    {
        var key = input.Trim().ToUpperInvariant();
        // Scale keywords are compared upper-cased, so "s", "S" and "scale" all match.
        return key is "S" or "SCALE";
    }

    public static bool IsLockKeyword(string input)
    {
        var key = input.Trim().ToUpperInvariant();
        // Accepts L, LO, LOCK or K in any case.
        return key is "L" or "LO" or "LOCK" or "K";
    }

    private CommandResult BeginScale(CommandContext ctx)
    {
        // With no viewport, the command stays in the Corners step and only reports.
        if (PaperViewports.FindActiveOrLast(ctx.Document) is null)
        {
            ctx.Msg("MVIEW: no paper-space viewports.");
            return CommandResult.Continue;
        }

        _step = Step.Scale;
        Prompt = "Viewport scale <1:100>:";
        ctx.Msg("MVIEW: nhập tỷ lệ (1:100, 1/50XP, 0.01).");
        return CommandResult.Continue;
    }

    private CommandResult BeginLock(CommandContext ctx)
    {
        if (PaperViewports.FindActiveOrLast(ctx.Document) is null)
        {
            ctx.Msg("MVIEW: no paper-space viewports.");
            return CommandResult.Continue;
        }

        _step = Step.Lock;
        Prompt = "Lock viewport [ON/OFF] <ON>:";
        return CommandResult.Continue;
    }

    private static CommandResult ApplyScale(string input, CommandContext ctx)
    {
        // An unparsable scale keeps the Scale step so the user can retype it.
        if (!PaperViewportCamera.TryParseScale(input, out var scale))
        {
            ctx.Msg("MVIEW: tỷ lệ không hợp lệ (vd. 1:100).");
            return CommandResult.Continue;
        }

        // The viewport is looked up again when the value is applied. If none is found, the command
        // cancels instead of continuing.
        var vp = PaperViewports.FindActiveOrLast(ctx.Document);
        if (vp is null)
        {
            ctx.Msg("MVIEW: no paper-space viewports.");
            return CommandResult.Cancelled;
        }

        // Entities from ActiveEntities are passed through DiemKhungNhin.CuaTap and materialised
        // into a list for SetScale.
        var modelEnts = DiemKhungNhin.CuaTap(ctx.Document, ctx.Document.ActiveEntities).ToList();
        PaperViewports.SetScale(ctx.Document, vp.Id, scale, modelEnts);
        ctx.Msg("MVIEW: scale " + PaperViewportCamera.FormatScale(scale));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult ApplyLock(string input, CommandContext ctx)
    {
        // Unparsable input keeps the Lock step open for another try.
        if (!PaperViewportCamera.TryParseLock(input, out var locked))
        {
            ctx.Msg("MVIEW: Lock ON hoặc OFF.");
            return CommandResult.Continue;
        }

        var vp = PaperViewports.FindActiveOrLast(ctx.Document);
        if (vp is null)
        {
            ctx.Msg("MVIEW: no paper-space viewports.");
            return CommandResult.Cancelled;
        }

        PaperViewports.SetLock(ctx.Document, vp.Id, locked);
        ctx.Msg(locked ? "MVIEW: viewport locked" : "MVIEW: viewport unlocked");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
