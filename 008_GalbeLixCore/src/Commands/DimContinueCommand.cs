/*
 * Chains linear dimensions, each continuing from the previous one. A two-phase state machine
 * switches between picking a seed dimension and placing points. Start seeds from
 * Document.LastLinearDimId when that dimension still exists; otherwise it waits for a pick. Each
 * placed point asks _prev.CreateContinue for a new dimension, adds it with undo, and makes it both
 * the next _prev and the document's LastLinearDimId. U pops the newest dimension from _chain.
 * Enter while placing points returns to seed picking, and Enter there ends the command.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMCONTINUE — nối dim tuyến tính từ dim gốc gần nhất hoặc từ dim đã chọn.
/// Khởi động: dim gốc <c>Document.LastLinearDimId</c> hoặc pick dim linear (S).
/// Mỗi điểm mới tạo dim nối tiếp; Enter quay lại chọn dim gốc, Enter lần nữa để xong; U undo dim cuối cùng.
/// </summary>
public sealed class DimContinueCommand : CadCommandBase
{
    /// <summary>
    /// This list holds only the dimensions made during this run, oldest first. UndoLast removes
    /// entries from its end.
    /// </summary>
    private readonly List<CadDimension> _chain = new();
    private Phase _phase = Phase.PickSeed;
    private CadDimension? _prev;
    /// <summary>
    /// This counter is reported on Enter, and it decides whether ending in seed phase counts as
    /// Completed or Cancelled.
    /// </summary>
    private int _created;

    private enum Phase
    {
        PickSeed,
        PlacePoints
    }

    public override string Name => "DIMCONTINUE";

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Empty or null text behaves exactly like pressing Enter.
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // S drops the current seed and returns to picking. _chain and _created are kept, so U can
        // still undo earlier dimensions.
        if (Key(trimmed, "S", "SELECT"))
        {
            _phase = Phase.PickSeed;
            _prev = null;
            RubberBandFrom = null;
            Prompt = "Chọn dim gốc để nối tiếp:";
            return CommandResult.Continue;
        }
        if (Key(trimmed, "U", "UNDO"))
            return UndoLast(ctx);
        ctx.Msg($"{Name}: chỉ một điểm, hoặc S / U.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// The whole input must equal the letter or the word, ignoring case. So "s" and "select" match,
    /// but "sel" does not.
    /// </summary>
    internal static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
           || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    private void PromptNext()
    {
        Prompt = $"Chỉ gốc đường gióng tiếp theo hoặc [S=chọn dim gốc/U=hoàn tác] <S>:";
    }

    public override void Start(CommandContext ctx)
    {
        _created = 0;
        // The stored id is only trusted if FindLastLinear returns a dimension. If it does, the
        // command skips seed picking entirely.
        var last = ctx.Document.LastLinearDimId is { } id
            ? CadDimension.FindLastLinear(ctx.Document.ActiveEntities, id)
            : null;
        if (last is not null)
        {
            BeginFromSeed(last, ctx);
            return;
        }

        _prev = null;
        _phase = Phase.PickSeed;
        RubberBandFrom = null;
        Prompt = "Chọn dim linear gốc:";
        ctx.Msg("DIMCONTINUE — nối dim linear từ dim cuối hoặc chọn dim gốc");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase == Phase.PickSeed)
            return OnPickSeed(point, ctx);
        // When points are being placed but no seed exists, the command is cancelled.
        if (_prev is null)
            return CommandResult.Cancelled;
        return OnPlacePoint(point, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.PlacePoints)
        {
            if (_created > 0)
                ctx.Msg($"DIMCONTINUE: {_created} dim nối tiếp.");
            _phase = Phase.PickSeed;
            RubberBandFrom = null;
            Prompt = "Chọn dim gốc để nối tiếp (Enter=xong):";
            return CommandResult.Continue;
        }

        // In seed phase, the command cancels only if there is no seed and nothing was created.
        // After Enter from placing points, _prev is still set, so a second Enter completes.
        return _prev is null && _created == 0 ? CommandResult.Cancelled : CommandResult.Completed;
    }

    private CommandResult OnPickSeed(Vec2 point, CommandContext ctx)
    {
        double tolerance = ctx.Camera.Scale * 8.0;
        // The cast turns any picked entity that is not a CadDimension into null. Both null and
        // non-linear dimensions are rejected.
        var entity = Drafting.SelectionService.PickEntity(ctx.Document, point, tolerance, ctx.Settings, false, false, false) as CadDimension;
        if (entity is null || !entity.IsLinear)
        {
            ctx.Msg($"{Name}: chọn dim linear (DIMLINEAR/DIMALIGNED).");
            return CommandResult.Continue;
        }

        BeginFromSeed(entity, ctx);
        return CommandResult.Continue;
    }

    private CommandResult OnPlacePoint(Vec2 point, CommandContext ctx)
    {
        // A point within 1e-9 of the previous end is ignored, so no zero-length continuation is
        // created.
        if (Vec2.Distance(_prev!.End, point) < 1e-9)
            return CommandResult.Continue;

        var next = _prev.CreateContinue(point);
        next.LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx);
        next.LevelId = ctx.Document.ActiveLevelId;
        ColorCommand.ApplyCurrentColor(next, ctx);
        LinetypeCommand.ApplyCurrentLinetype(next, ctx);
        // Layer, level, colour and linetype are set before AddWithUndo, so each dimension gets its
        // own undo entry.
        ctx.AddWithUndo(next, Name);
        // Updating LastLinearDimId lets a later DIMCONTINUE run resume from this dimension.
        ctx.Document.LastLinearDimId = next.Id;
        _chain.Add(next);
        _prev = next;
        _created++;
        RubberBandFrom = next.End;
        PromptNext();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Undoes the newest dimension of this run and moves the seed back to the one before it.
    /// </summary>
    private CommandResult UndoLast(CommandContext ctx)
    {
        if (_chain.Count == 0)
        {
            ctx.Msg($"{Name}: chưa có kích thước nào để hoàn tác.");
            return CommandResult.Continue;
        }

        _chain.RemoveAt(_chain.Count - 1);
        // This runs the undo entry currently on top of the shared undo stack. After OnPlacePoint,
        // that entry is the dimension's AddWithUndo entry.
        if (ctx.Undo.CanUndo)
            ctx.Undo.Undo();
        _created = Math.Max(0, _created - 1);
        // With earlier chain entries left, the seed becomes the newest one. When the chain is now
        // empty, the seed falls back to the latest linear dimension in the document, or stays as
        // it was if none is found.
        _prev = _chain.Count > 0 ? _chain[^1] : _prev;
        if (_chain.Count == 0)
            _prev = CadDimension.FindLastLinear(ctx.Document.ActiveEntities) ?? _prev;
        if (_prev is not null)
            RubberBandFrom = _prev.End;
        // LastLinearDimId follows the new seed and becomes null when there is none.
        ctx.Document.LastLinearDimId = _prev?.Id;
        ctx.Redraw();
        PromptNext();
        return CommandResult.Continue;
    }

    private void BeginFromSeed(CadDimension dim, CommandContext ctx)
    {
        _prev = dim;
        ctx.Document.LastLinearDimId = dim.Id;
        _phase = Phase.PlacePoints;
        RubberBandFrom = dim.End;
        PromptNext();
        ctx.Msg("DIMCONTINUE — nối dim linear từ dim cuối hoặc chọn dim gốc");
    }
}
