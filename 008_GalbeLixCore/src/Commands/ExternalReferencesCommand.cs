/*
 * Lists, reloads, unloads or detaches the xref entities found among the document's active
 * entities, driven by a two-step prompt. An option word or letter is read first. If a name follows
 * it on the same line, the action runs at once; otherwise the action is kept in _pending, _step
 * switches to Name, and the next line is taken as the name. Reload, unload and detach work is
 * handed to XrefCommand. Names go through XBindCommand.DeriveBlockName so lookups agree with what
 * List prints.
 */
using System.IO;
using System.Linq;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>EXTERNALREFERENCES (XREFMANAGER-lite) — list/reload/unload/detach tren bang Xref.</summary>
public sealed class ExternalReferencesCommand : CadCommandBase
{
    /// <summary>
    /// Tells whether the next input line is an option or the xref name for the action held in
    /// _pending.
    /// </summary>
    private enum Step { Option, Name }

    private enum PendingAction { None, Reload, Unload, Detach }

    /// <summary>
    /// Both fields persist across OnText calls and are reset in Start, so each run begins at the
    /// option step.
    /// </summary>
    private Step _step = Step.Option;
    private PendingAction _pending = PendingAction.None;

    public override string Name => "EXTERNALREFERENCES";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        _pending = PendingAction.None;
        var count = EnumerateXrefs(ctx).Count;
        Prompt = "EXTERNALREFERENCES [L]ist / [R]eload / [U]nload / [D]etach:";
        ctx.Msg($"EXTERNALREFERENCES: {count} xref (Enter = liệt kê).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the name step an empty line does not cancel; it repeats the request and keeps
        // waiting.
        if (_step == Step.Name)
        {
            ctx.Msg(NeedNameMessage(_pending));
            return CommandResult.Continue;
        }

        return List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and so behaves exactly like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return _step == Step.Name ? ApplyPending(ctx, input) : HandleOption(input, ctx);
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Only the first space splits, so "R my ref" gives token "R" and name "my ref", and names
        // containing spaces survive.
        var space = input.IndexOf(' ');
        string token;
        string? rest = null;
        if (space > 0)
        {
            token = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            if (rest.Length == 0)
                rest = null;
        }
        else
        {
            token = input;
        }

        // Upper-casing lets "list", "List", "l" and "?" reach the same branch.
        switch (token.ToUpperInvariant())
        {
            case "LIST":
            case "?":
            case "L":
                return List(ctx);
            case "RELOAD":
            case "R":
                return BeginOrRun(PendingAction.Reload, rest, ctx);
            case "UNLOAD":
            case "U":
                return BeginOrRun(PendingAction.Unload, rest, ctx);
            case "DETACH":
            case "D":
                return BeginOrRun(PendingAction.Detach, rest, ctx);
            default:
                ctx.Msg("EXTERNALREFERENCES: dùng L (liệt kê), R (nạp lại), U (gỡ nạp), D (tháo).");
                return CommandResult.Continue;
        }
    }

    private CommandResult BeginOrRun(PendingAction action, string? rest, CommandContext ctx)
    {
        // A name given inline runs immediately and leaves _step at Option.
        if (rest is not null)
            return RunAction(action, rest, ctx);

        _pending = action;
        _step = Step.Name;
        // The fallback arm keeps the current prompt unchanged.
        Prompt = action switch
        {
            PendingAction.Reload => "EXTERNALREFERENCES R — tên xref cần nạp lại:",
            PendingAction.Unload => "EXTERNALREFERENCES U — tên xref cần gỡ nạp:",
            PendingAction.Detach => "EXTERNALREFERENCES D — tên xref cần tháo:",
            _ => Prompt
        };
        ctx.Msg(NeedNameMessage(action));
        return CommandResult.Continue;
    }

    private CommandResult ApplyPending(CommandContext ctx, string name)
    {
        // When the name is not found, RunAction returns Continue while _step stays Name, so the
        // next line is tried as a name for the same action.
        return RunAction(_pending, name, ctx);
    }

    private static string NeedNameMessage(PendingAction action) => action switch
    {
        PendingAction.Reload => "EXTERNALREFERENCES R: cần tên xref để nạp lại.",
        PendingAction.Unload => "EXTERNALREFERENCES U: cần tên xref để gỡ nạp.",
        PendingAction.Detach => "EXTERNALREFERENCES D: cần tên xref để tháo.",
        _ => "EXTERNALREFERENCES: cần tên xref."
    };

    /// <summary>Liet ke xref: ten | path | trang thai.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        var refs = EnumerateXrefs(ctx);
        if (refs.Count == 0)
        {
            ctx.Msg("EXTERNALREFERENCES L: chưa gắn xref nào (dùng XREF / XATTACH để gắn).");
            return CommandResult.Completed;
        }

        ctx.Msg($"EXTERNALREFERENCES L — {refs.Count} xref:");
        foreach (var x in refs)
        {
            var nm = DeriveName(x);
            // The document's GocGiaiThamChieu is passed as the base path for the existence check.
            var status = FormatStatus(x, ctx.Document.GocGiaiThamChieu);
            ctx.Msg($"  {nm} | {x.Path} | {status}");
        }

        return CommandResult.Completed;
    }

    /// <summary>XREF R theo ten xref.</summary>
    public static CommandResult Reload(CommandContext ctx, string rawName)
    {
        // An unknown name returns Continue so the user can type another one.
        var x = FindByName(ctx, rawName);
        if (x is null)
        {
            ctx.Msg($"EXTERNALREFERENCES R: không tìm thấy xref '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // Passes the derived display name rather than the raw input, so a match made by path or
        // file name still reaches XrefCommand by its name.
        return XrefCommand.NapLaiTheoTen(DeriveName(x), ctx);
    }

    /// <summary>XREF U / XUNLOAD theo ten xref.</summary>
    public static CommandResult Unload(CommandContext ctx, string rawName)
    {
        var x = FindByName(ctx, rawName);
        if (x is null)
        {
            ctx.Msg($"EXTERNALREFERENCES U: không tìm thấy xref '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // An xref that is already unloaded counts as done, so Completed is returned without
        // calling XrefCommand.
        if (!x.IsLoaded)
        {
            ctx.Msg($"EXTERNALREFERENCES U: '{DeriveName(x)}' đã ở trạng thái Unloaded.");
            return CommandResult.Completed;
        }

        return XrefCommand.GoNapTheoTen(DeriveName(x), ctx);
    }

    /// <summary>Tháo xref theo tên (không xóa file trên đĩa).</summary>
    public static CommandResult Detach(CommandContext ctx, string rawName)
    {
        var x = FindByName(ctx, rawName);
        if (x is null)
        {
            ctx.Msg($"EXTERNALREFERENCES D: không tìm thấy xref '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // The name is taken before GoXref so the confirmation can still show it after the xref is
        // detached.
        var name = DeriveName(x);
        XrefCommand.GoXref(ctx, new[] { x }, "EXTERNALREFERENCES-DETACH");
        ctx.Msg($"EXTERNALREFERENCES D: đã tháo '{name}'.");
        return CommandResult.Completed;
    }

    private static CommandResult RunAction(PendingAction action, string name, CommandContext ctx) =>
        action switch
        {
            PendingAction.Reload => Reload(ctx, name),
            PendingAction.Unload => Unload(ctx, name),
            PendingAction.Detach => Detach(ctx, name),
            _ => CommandResult.Continue
        };

    /// <summary>
    /// Builds a fresh list on each call, in the order the xrefs appear in ActiveEntities.
    /// </summary>
    public static List<CadXref> EnumerateXrefs(CommandContext ctx) =>
        ctx.Document.ActiveEntities.OfType<CadXref>().ToList();

    /// <summary>Ten hien thi cua xref (giong XLIST / XREF).</summary>
    public static string DeriveName(CadXref xref) => XBindCommand.DeriveBlockName(xref);

    public static string FormatStatus(CadXref xref, string? documentFilePath)
    {
        // Unloaded takes precedence; existence is checked only for loaded xrefs, and a failed
        // TryCheckExists reports Missing.
        if (!xref.IsLoaded)
            return "Unloaded";

        if (!xref.TryCheckExists(documentFilePath, out _))
            return "Missing";

        return "Loaded";
    }

    /// <summary>Tim xref theo ten (uu tien) hoac duong dan file.</summary>
    public static CadXref? FindByName(CommandContext ctx, string nameOrPath)
    {
        // Surrounding quotes are stripped so a pasted, quoted path still matches.
        var needle = (nameOrPath ?? "").Trim().Trim('"');
        if (string.IsNullOrEmpty(needle))
            return null;

        // Three first-match passes, all ignoring case: display name, then full stored path, then
        // file name alone. For example, "C:\new\plan.dxf" finds an xref stored as
        // "D:\old\plan.dxf" in the third pass.
        var refs = EnumerateXrefs(ctx);
        foreach (var x in refs)
        {
            if (string.Equals(DeriveName(x), needle, StringComparison.OrdinalIgnoreCase))
                return x;
        }

        foreach (var x in refs)
        {
            if (string.Equals(x.Path, needle, StringComparison.OrdinalIgnoreCase))
                return x;
        }

        // Neu nguoi dung nhap duong dan day du — khop ten file cuoi cung.
        string filePart;
        // If Path.GetFileName throws, the whole input is compared as the file name instead.
        try { filePart = Path.GetFileName(needle); }
        catch { filePart = needle; }

        // Input that ends in a separator has no file-name part, so the search stops with no match.
        if (string.IsNullOrEmpty(filePart))
            return null;

        foreach (var x in refs)
        {
            string refFile;
            try { refFile = Path.GetFileName(x.Path); }
            catch { refFile = x.Path; }

            if (string.Equals(refFile, filePart, StringComparison.OrdinalIgnoreCase))
                return x;
        }

        return null;
    }
}
