/*
 * Runs an interactive three-step attach: a typed path, then a picked insertion point, then an
 * optional typed scale. The result is a new underlay entity added to the document with undo. The
 * private Step field routes each input: OnText handles the path and scale steps, OnPoint handles
 * only the insertion step, and OnEnter either re-prompts or attaches at scale 1. The path and
 * point captured in earlier steps wait in fields until the static Attach method. Attach validates
 * its inputs again, builds the entity, and reports whether the file was found on disk; the entity
 * is added even when the file is missing.
 */
using System;
using System.Globalization;
using System.IO;

using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Attach a <see cref="CadDgnUnderlay"/> placeholder (stores path + insertion metadata only).</summary>
public sealed class DgnAttachCommand : CadCommandBase
{
    /// <summary>
    /// Current step of the flow; Start resets it to Path, so each run begins at the path prompt.
    /// </summary>
    private Step _step;
    private string? _path;
    private Vec2? _insertion;

    public override string Name => "DGNATTACH";

    public override void Start(CommandContext ctx)
    {
        // Clearing the captured path and point here keeps values from an earlier run of the same
        // instance out of this one.
        _step = Step.Path;
        _path = null;
        _insertion = null;
        Prompt = "Đường dẫn file .dgn:";
        ctx.Msg("DGNATTACH — gắn DGN underlay (placeholder)");
    }

    /// <summary>
    /// Typed text matters only at the path and scale steps; text that arrives while a point is
    /// expected is ignored and the command keeps waiting.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx) => _step switch
    {
        Step.Path => CapturePath(ctx, text),
        Step.Scale => CaptureScale(ctx, text),
        _ => CommandResult.Continue,
    };

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A point is accepted only after a path has been captured; clicks during the path or scale
        // steps are ignored.
        if (_step != Step.Insertion || _path is null)
            return CommandResult.Continue;

        _insertion = point;
        _step = Step.Scale;
        Prompt = "Tỷ lệ (Enter = 1):";
        ctx.Msg("DGNATTACH: chọn tỷ lệ hoặc Enter = 1.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter on the scale step uses the default scale 1, e.g. path 'a.dgn' and point (3,4)
        // attach at scale 1; on earlier steps it only repeats what is still needed.
        return _step switch
        {
            Step.Path => PromptNeedPath(ctx),
            Step.Insertion => PromptNeedPoint(ctx),
            Step.Scale when _path is not null && _insertion is not null
                => Attach(_path, _insertion.Value, scale: 1, ctx),
            _ => CommandResult.Continue,
        };
    }

    private static CommandResult PromptNeedPath(CommandContext ctx)
    {
        ctx.Msg("DGNATTACH: cần đường dẫn file .dgn.");
        return CommandResult.Continue;
    }

    private static CommandResult PromptNeedPoint(CommandContext ctx)
    {
        ctx.Msg("DGNATTACH: chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CapturePath(CommandContext ctx, string rawInput)
    {
        // Whitespace is trimmed before double quotes, so input like  "plan.dgn"  with spaces
        // outside the quotes becomes plan.dgn.
        var trimmed = rawInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(trimmed))
        {
            ctx.Msg("DGNATTACH: cần đường dẫn file .dgn.");
            return CommandResult.Continue;
        }

        // Only the extension is checked here; whether the file exists is decided later in Attach
        // and does not block this step.
        if (!IsDgnPath(trimmed))
        {
            ctx.Msg("DGNATTACH: file phải có đuôi .dgn.");
            return CommandResult.Continue;
        }

        _path = trimmed;
        _step = Step.Insertion;
        Prompt = "Điểm chèn:";
        ctx.Msg($"DGNATTACH: {Path.GetFileName(trimmed)} — chọn điểm chèn.");
        return CommandResult.Continue;
    }

    private CommandResult CaptureScale(CommandContext ctx, string rawInput)
    {
        if (_path is null || _insertion is null)
            return CommandResult.Continue;

        var trimmed = rawInput.Trim();
        // An empty line at the scale prompt behaves like Enter and attaches at scale 1.
        if (string.IsNullOrEmpty(trimmed))
            return Attach(_path, _insertion.Value, scale: 1, ctx);

        // A bad or non-positive scale keeps the command at the scale step so the user can type it
        // again.
        if (!TryParseScale(trimmed, out var scale))
        {
            ctx.Msg("DGNATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        return Attach(_path, _insertion.Value, scale, ctx);
    }

    /// <summary>
    /// Case-insensitive suffix test: 'Plan.DGN' passes, 'plan.dgn.bak' does not.
    /// </summary>
    public static bool IsDgnPath(string path) =>
        path.EndsWith(".dgn", StringComparison.OrdinalIgnoreCase);

    public static bool TryParseScale(string input, out double scale)
    {
        scale = 0;
        // Invariant culture is tried first, so '2.5' parses as 2.5 everywhere. If that fails, the
        // current culture is tried, so '2,5' becomes 2.5 where the comma is the decimal separator.
        // Zero and negative values that parse still return false.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out scale))
            return false;

        return scale > 0;
    }

    /// <summary>
    /// Public entry that validates on its own, so it can be called without the prompts; invalid
    /// input prints a message and returns Continue instead of Completed.
    /// </summary>
    public static CommandResult Attach(
        string pathInput,
        Vec2 insertion,
        double scale,
        CommandContext ctx)
    {
        var trimmed = pathInput.Trim().Trim('"');
        if (string.IsNullOrEmpty(trimmed))
        {
            ctx.Msg("DGNATTACH: cần đường dẫn file .dgn.");
            return CommandResult.Continue;
        }

        if (!IsDgnPath(trimmed))
        {
            ctx.Msg("DGNATTACH: file phải có đuôi .dgn.");
            return CommandResult.Continue;
        }

        if (scale <= 0)
        {
            ctx.Msg("DGNATTACH: tỷ lệ phải là số dương.");
            return CommandResult.Continue;
        }

        // The entity keeps the path exactly as entered, possibly relative; the form resolved
        // against the document's file path is used only for the existence check and the messages.
        var docPath = ctx.Document.FilePath;
        var resolved = CadDgnUnderlay.ResolvePath(trimmed, docPath);
        var found = File.Exists(resolved);

        var dgn = new CadDgnUnderlay
        {
            Path = trimmed,
            Insertion = insertion,
            Scale = scale,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId,
        };

        ctx.AddWithUndo(dgn, "DGNATTACH");

        if (found)
        {
            // The entered form is added to the message only when resolving changed the text,
            // compared case-insensitively.
            var foundMsg = string.Equals(trimmed, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"DGN gắn: {resolved} (tỷ lệ {scale:G})"
                : $"DGN gắn: {resolved} (tương đối: {trimmed}, tỷ lệ {scale:G})";
            ctx.Msg(foundMsg);
        }
        else if (string.IsNullOrWhiteSpace(docPath) && !Path.IsPathRooted(trimmed))
        {
            // Reached when the file was not found, the document has no file path and the input is
            // not rooted; the message asks the user to save the project first or to use an
            // absolute path.
            ctx.Msg("DGNATTACH: không tìm thấy '" + trimmed + "'. Lưu dự án trước để giải đường dẫn tương đối, hoặc dùng đường dẫn tuyệt đối.");
        }
        else
        {
            var missingMsg = string.Equals(trimmed, resolved, StringComparison.OrdinalIgnoreCase)
                ? $"DGNATTACH: không tìm thấy file '{resolved}'."
                : $"DGNATTACH: không tìm thấy file '{resolved}' (đường dẫn nhập: '{trimmed}').";
            ctx.Msg(missingMsg);
        }

        // Completed is returned whether or not the file was found.
        return CommandResult.Completed;
    }

    private enum Step
    {
        Path,
        Insertion,
        Scale,
    }
}
