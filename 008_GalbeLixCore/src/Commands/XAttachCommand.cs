/*
 * Attaches an external drawing as an xref in three steps: a typed path, a picked insertion point,
 * then an optional scale. The private _step, _path and _insertion fields carry state between the
 * OnText, OnPoint and OnEnter callbacks. Start resets them, so each run begins at the path step.
 * Every route ends in the static Attach, which checks the path and scale, hands the work to
 * XrefCommand.Attach and, on success, reports the last CadXref in the active entities. A non-null
 * TyLeDatTruoc skips the scale step.
 */
using System;
using System.IO;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// XATTACH — attach an external drawing file as an xref into the active construct:
/// <c>path</c> → insertion point (click or typed coordinate) → scale (Enter = 1).
/// </summary>
public sealed class XAttachCommand : CadCommandBase
{
    public override string Name => "XATTACH";

    /// <summary>
    /// The current stage; each callback dispatches on it and ignores input meant for another stage.
    /// </summary>
    private Step _step;
    private string? _path;
    private Vec2? _insertion;

    public override void Start(CommandContext ctx)
    {
        _step = Step.Path;
        _path = null;
        _insertion = null;
        // Clears the rubber-band endpoints so that no preview from an earlier run remains.
        RubberBandFrom = null;
        RubberBandTo = null;
        Prompt = "Đường dẫn file .zalletia.json hoặc .dxf:";
        ctx.Msg("XATTACH — gắn xref (path → điểm chèn → tỷ lệ tùy chọn).");
    }

    /// <summary>
    /// Text at the insertion step falls to the default arm and is ignored here.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx) => _step switch
    {
        Step.Path => CapturePath(ctx, text),
        Step.Scale => CaptureScale(ctx, text),
        _ => CommandResult.Continue,
    };

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points that arrive before a path is set, or after the insertion step, are ignored.
        if (_step != Step.Insertion || string.IsNullOrEmpty(_path)) return CommandResult.Continue;
        _insertion = point;
        // A preset scale skips the scale step.
        if (TyLeDatTruoc is not null)
            return Attach(_path, point, TyLeDatTruoc.Value, ctx);
        _step = Step.Scale;
        Prompt = "Tỷ lệ (Enter = 1):";
        ctx.Msg("XATTACH: chọn tỷ lệ hoặc Enter = 1.");
        return CommandResult.Continue;
    }
    /// <summary>
    /// When this is set, OnPoint attaches at once with this scale; Attach still rejects values of 0
    /// or less.
    /// </summary>
    public double? TyLeDatTruoc { get; set; }

    /// <summary>
    /// Enter at the scale step means scale 1, but only once both the path and the point are held.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => _step switch
    {
        Step.Path => PromptNeedPath(ctx),
        Step.Insertion => PromptNeedPoint(ctx),
        Step.Scale when _path != null && _insertion is { } p => Attach(_path, p, 1.0, ctx),
        _ => CommandResult.Continue,
    };

    private static CommandResult PromptNeedPath(CommandContext ctx)
    {
        ctx.Msg("XATTACH: cần đường dẫn file .zalletia.json hoặc .dxf.");
        return CommandResult.Continue;
    }

    private static CommandResult PromptNeedPoint(CommandContext ctx)
    {
        ctx.Msg("XATTACH: chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CapturePath(CommandContext ctx, string rawInput)
    {
        // Surrounding quotes are stripped, so "\"plan.dxf\"" becomes plan.dxf.
        var path = rawInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("XATTACH: cần đường dẫn file .zalletia.json hoặc .dxf.");
            return CommandResult.Continue;
        }
        _path = path;
        _step = Step.Insertion;
        Prompt = "Điểm chèn:";
        ctx.Msg("XATTACH: '" + Path.GetFileName(path) + "' — chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CaptureScale(CommandContext ctx, string rawInput)
    {
        // Guards against a scale typed before a path and point are held.
        if (_path == null || _insertion is not { } insertion) return CommandResult.Continue;
        var raw = rawInput.Trim();
        if (string.IsNullOrEmpty(raw))
            return Attach(_path, insertion, 1.0, ctx);
        // Parsing is handed to ImageAttachCommand.TryParseScale; on failure the command stays at
        // the scale step.
        if (!ImageAttachCommand.TryParseScale(raw, out var scale))
        {
            ctx.Msg("XATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }
        return Attach(_path, insertion, scale, ctx);
    }

    public static CommandResult Attach(string pathInput, Vec2 insertion, double scale, CommandContext ctx)
    {
        // Trimming and unquoting again covers callers that use this static method directly.
        var path = pathInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("XATTACH: cần đường dẫn file .zalletia.json hoặc .dxf.");
            return CommandResult.Continue;
        }
        // Rejects 0 and negative scales from any route, including a preset scale.
        if (scale <= 0)
        {
            ctx.Msg("XATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        var result = XrefCommand.Attach(path, insertion, scale, ctx);
        // A result other than Completed from XrefCommand is passed back unchanged, with no further
        // message.
        if (result != CommandResult.Completed) return result;

        // The last CadXref in the active entities is the one reported; if there is none, no
        // message is added, but the result is still Completed.
        var xref = ctx.Document.ActiveEntities.OfType<CadXref>().LastOrDefault();
        if (xref != null)
        {
            var name = Path.GetFileName(xref.Path);
            // A scale within 1e-9 of 1 is left out of the message: 1.0 adds nothing and 2.5 adds
            // ", scale 2.5". Coordinates are rounded to whole units, so (12.6, 3.2) prints as (13,
            // 3).
            var scaleText = Math.Abs(scale - 1.0) < 1e-9 ? "" : $", scale {scale:G}";
            ctx.Msg($"XATTACH: '{name}' tại ({insertion.X:F0}, {insertion.Y:F0}){scaleText}.");
        }
        return CommandResult.Completed;
    }

    private enum Step { Path, Insertion, Scale }
}
