/*
 * Three Express-style commands. XDLIST prints the entries ExpressXDataStore holds for an entity,
 * first for each selected entity and then for each picked point until Enter. SYSVDLG filters the
 * command registry's names by a typed substring and lists up to MaxMatches of them, five per line.
 * QLATTACH takes two picks, a leader and then a text. It moves the leader's end onto the text
 * position, pushes geometry undo, and records the text's Id under the leader in ExpressXDataStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>XDLIST</c> — list Express extended data attached to a picked entity.
/// </summary>
public sealed class XdListCommand : CadCommandBase
{
    public override string Name => "XDLIST";

    public override void Start(CommandContext ctx)
    {
        // Entities already selected are dumped at once; after that, the command waits for further
        // picks.
        var current = ctx.Document.SelectedEntities().ToList();
        if (current.Count > 0)
        {
            foreach (var entity in current)
            {
                Dump(ctx, entity);
            }
            Prompt = "Chọn đối tượng khác (Enter kết thúc):";
            return;
        }

        Prompt = "Chọn đối tượng để xem XData:";
        ctx.Msg("XDLIST — xem extended data (nguồn: kho trong bộ nhớ của XDATA)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var entity = ExpressToolSupport.Pick(ctx, point);
        if (entity is null)
        {
            ctx.Msg("XDLIST: không có đối tượng tại điểm vừa chỉ.");
            return CommandResult.Continue;
        }
        Dump(ctx, entity);
        Prompt = "Chọn đối tượng khác (Enter kết thúc):";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void Dump(CommandContext ctx, Entity entity)
    {
        var entries = ExpressXDataStore.Entries(entity.Id);
        // Only the first 8 characters of the Id's string form are shown as the handle.
        ctx.Msg($"XDLIST — {entity.EntityType} handle={entity.Id.ToString()[..8]}: {entries.Count} mục.");
        foreach (var (app, value) in entries)
        {
            ctx.Msg($"  {app} = \"{value}\"");
        }
        if (entries.Count == 0)
        {
            ctx.Msg("  (chưa có XData — dùng XDATA để gắn; dữ liệu không lưu vào file)");
        }
    }
}

/// <summary>
/// <c>SYSVDLG</c> — filters registered command names as a text query: type a filter,
/// see the matches, <c>X</c> exits.
/// </summary>
public sealed class SysVarDlgCommand : CadCommandBase
{
    public override string Name => "SYSVDLG";

    /// <summary>Cap on how many matching names one query lists.</summary>
    public const int MaxMatches = 40;

    public override void Start(CommandContext ctx)
    {
        // Without a registry the prompt is cleared and a message is shown; OnText and OnEnter also
        // check for this and complete.
        if (ctx.Commands is null)
        {
            ctx.Msg("SYSVDLG: không đọc được registry lệnh (App chưa wire CommandContext.Commands).");
            Prompt = "";
            return;
        }

        Prompt = "Chuỗi lọc (Enter = đếm lại, X = thoát):";
        ctx.Msg($"SYSVDLG — {ctx.Commands.RegisteredNames.Count} tên đã đăng ký; gõ chuỗi để lọc, X để thoát.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // "X" or "EXIT" in any case ends the command, and this check runs before the registry
        // check.
        if (trimmed.Equals("X", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("EXIT", StringComparison.OrdinalIgnoreCase))
        {
            return CommandResult.Completed;
        }

        if (ctx.Commands is null)
        {
            ctx.Msg("SYSVDLG: không đọc được registry lệnh (App chưa wire CommandContext.Commands).");
            return CommandResult.Completed;
        }

        if (trimmed.Length == 0)
        {
            // Blank input behaves like Enter and reprints the total count.
            return OnEnter(ctx);
        }

        foreach (var line in FormatMatches(ctx.Commands.RegisteredNames, trimmed))
        {
            ctx.Msg(line);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ctx.Commands is null)
        {
            return CommandResult.Completed;
        }
        ctx.Msg($"SYSVDLG: {ctx.Commands.RegisteredNames.Count} tên đã đăng ký. Nhập chuỗi lọc, X để thoát.");
        return CommandResult.Continue;
    }

    /// <summary>Case-insensitive substring match; empty/whitespace → all names.</summary>
    public static IReadOnlyList<string> Filter(IReadOnlyList<string> names, string needle)
    {
        var trimmed = needle.Trim();
        if (trimmed.Length == 0)
        {
            // An empty needle returns the caller's own list instance, not a copy.
            return names;
        }

        // For example, "line" matches both "PLINE" and "LINETYPE", since the match is a substring
        // that ignores case.
        return names
            .Where(n => n.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Five names per line, capped at <see cref="MaxMatches"/>, plus a count line.</summary>
    public static IReadOnlyList<string> FormatMatches(IReadOnlyList<string> names, string needle)
    {
        var matches = Filter(names, needle);
        if (matches.Count == 0)
        {
            return ["SYSVDLG: không có tên nào khớp '" + needle + "'."];
        }

        var lines = new List<string>();
        // With 47 matches, shown is 40 and the loop runs at i = 0, 5, …, 35, giving 8 lines of 5
        // names plus a count line reporting 40 shown and 7 hidden.
        var shown = Math.Min(matches.Count, MaxMatches);
        const int NamesPerLine = 5;
        for (var i = 0; i < shown; i += NamesPerLine)
        {
            // The last line may be short: 12 matches produce lines of 5, 5 and 2 names.
            var slice = matches.Skip(i).Take(Math.Min(NamesPerLine, shown - i));
            lines.Add("  " + string.Join("  ", slice));
        }
        lines.Add(matches.Count > MaxMatches
            ? $"SYSVDLG: {matches.Count} khớp '{needle}' — hiện {shown}, ẩn {matches.Count - shown}."
            : $"SYSVDLG: {matches.Count} khớp '{needle}'.");
        return lines;
    }
}

/// <summary>
/// <c>QLATTACH</c> — attach an annotation to a leader's landing end.
/// </summary>
public sealed class QlAttachCommand : CadCommandBase
{
    private enum Phase
    {
        Leader,
        Annotation
    }

    public const string XDataApp = "QLATTACH";

    public override string Name => XDataApp;

    /// <summary>
    /// The phase and the picked leader are reset in Start, so a restarted command always begins
    /// with the leader pick.
    /// </summary>
    private Phase _phase;
    private Entity? _leader;

    public override void Start(CommandContext ctx)
    {
        _leader = null;
        _phase = Phase.Leader;
        Prompt = "Chọn leader (leader/mleader hoặc line dùng làm leader):";
        ctx.Msg("QLATTACH — gắn leader vào text/mtext");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var entity = ExpressToolSupport.Pick(ctx, point);
        if (entity is null)
        {
            ctx.Msg("QLATTACH: không có đối tượng tại điểm vừa chỉ.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.Leader)
        {
            // Only these three entity types are accepted in the first step; anything else keeps
            // the prompt.
            if (entity is not (CadLeader or CadMLeader or CadLine))
            {
                ctx.Msg("QLATTACH: chọn CadLeader, CadMLeader hoặc CadLine.");
                return CommandResult.Continue;
            }
            _leader = entity;
            _phase = Phase.Annotation;
            Prompt = "Chọn text/mtext để gắn:";
            return CommandResult.Continue;
        }

        if (entity is not CadText text)
        {
            ctx.Msg("QLATTACH: chọn một CadText (text hoặc mtext).");
            return CommandResult.Continue;
        }

        return _leader is null ? CommandResult.Cancelled : Attach(ctx, _leader, text);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("QLATTACH: cần chọn leader và text.");
        return CommandResult.Cancelled;
    }

    /// <summary>Shared by the tool UI: move the leader's landing end onto the text.</summary>
    public static CommandResult Attach(CommandContext ctx, Entity leader, CadText text)
    {
        // Cloned before any change so the undo entry has the original geometry.
        var before = leader.CloneEntity();

        switch (leader)
        {
            // A leader with fewer than two vertices falls through to the default case and cancels.
            case CadLeader cadLeader when cadLeader.Vertices.Count >= 2:
                var verts = cadLeader.Vertices;
                // This overwrites the last vertex inside the leader's own vertex list.
                verts[^1] = text.Position;
                break;
            case CadMLeader mLeader:
                mLeader.LandingPoint = text.Position;
                break;
            case CadLine line:
                // The endpoint nearer the text is moved, and a tie moves Start. For a line from
                // (0,0) to (10,0) and text at (3,0), Start moves to (3,0).
                var toStart = Vec2.Distance(line.Start, text.Position);
                var toEnd = Vec2.Distance(line.End, text.Position);
                if (toStart <= toEnd)
                {
                    line.Start = text.Position;
                }
                else
                {
                    line.End = text.Position;
                }
                break;
            default:
                ctx.Msg("QLATTACH: leader không đủ điểm để gắn.");
                return CommandResult.Cancelled;
        }

        var after = leader.CloneEntity();
        ctx.PushGeometryUndo(leader, before, after, XDataApp);
        // The link is stored after the undo push, keyed by the leader's Id under the XDataApp
        // name.
        ExpressXDataStore.Set(leader.Id, XDataApp, text.Id.ToString());
        ctx.Redraw();
        ctx.Msg($"QLATTACH: {leader.EntityType} gắn vào text \"{Shorten(text.Content)}\" tại {ExpressToolSupport.FormatPoint(text.Position)} (liên kết chỉ giữ trong bộ nhớ).");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Content longer than max is cut: 30 characters become the first 24 plus "…".
    /// </summary>
    public static string Shorten(string content, int max = 24) =>
        content.Length <= max ? content : content[..max] + "…";
}
