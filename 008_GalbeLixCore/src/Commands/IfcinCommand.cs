using System.IO;
using System.Linq;
using System.Reflection;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// IFCIN — record an IFC path/file name and import it into the drawing.
///
/// The path is stored in <see cref="DraftingSettings.IfcinPath"/>. When the file exists and the
/// IO layer's import bridge is available, the file is imported and the bridge's report is shown;
/// otherwise the message names why nothing was imported.
/// </summary>
public sealed class IfcinCommand : CadCommandBase
{
    // dereferenced lazily at first call so GalbeLix.Core stays decoupled from GalbeLix.IO at link time
    private const string BridgeTypeName = "GalbeLix.IO.Ifc.IfcImportBridge, GalbeLix.IO";
    /// <summary>
    /// _bridge may be null even after resolution; _bridgeResolved separates "not found" from "not
    /// yet looked up".
    /// </summary>
    private static MethodInfo? _bridge;
    private static bool _bridgeResolved;

    public override string Name => "IFCIN";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"IFCIN path/filename <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        return SetIfcinPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("IFCIN: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Unlike the other commands, Finish here performs an import, so it can change the document and
    /// the undo stack.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.IfcinLastRun = true;
        // IFCIN's effect lives outside the settings: it imports. The report names whether that worked.
        ctx.Msg(ReadIfc(ctx, ResolvePath(ctx.Settings)));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetIfcinPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("IFCIN: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // The path is stored before the import is attempted, so it stays recorded even when the
        // import fails.
        ctx.Settings.IfcinPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Import the file the command was pointed at. Resolved by reflection because
    /// GalbeLix.IO sits <i>above</i> this project, and because it is optional: absent the reader,
    /// the path is still recorded.
    /// </summary>
    private static string ReadIfc(CommandContext ctx, string path)
    {
        // An empty path only reports what is recorded; file existence is checked before the
        // reflection lookup.
        if (string.IsNullOrWhiteSpace(path)) return FormatRecorded(ctx.Settings);
        if (!File.Exists(path)) return FormatNotImported(path, "không tìm thấy tệp trên đĩa");

        var method = ResolveBridge();
        if (method is null) return FormatNotImported(path, "không tìm thấy bộ đọc ở tầng GalbeLix.IO");

        // The bridge gets the document, path and undo stack; a null report is turned into a
        // not-imported message.
        try   { return (string?)method.Invoke(null, [ctx.Document, path, ctx.Undo]) ?? FormatNotImported(path, "bộ đọc không trả về báo cáo nào"); }
        catch (TargetInvocationException tie) { var inner = tie.InnerException ?? tie; return FormatNotImported(path, inner.Message); }
        catch (Exception ex) { return FormatNotImported(path, ex.Message); }
    }

    private static MethodInfo? ResolveBridge()
    {
        // The lookup runs once per process; a missing assembly stays missing until restart. These
        // statics are not synchronized.
        if (_bridgeResolved) return _bridge;
        // With throwOnError false a missing assembly or type gives null instead of an exception.
        var type = Type.GetType(BridgeTypeName, throwOnError: false);
        // Only a public static Import(ProjectDocument, string, UndoStack) matches; any other
        // signature reads as absent.
        _bridge = type?.GetMethod("Import", BindingFlags.Public | BindingFlags.Static, null,
            [typeof(ProjectDocument), typeof(string), typeof(Undo.UndoStack)], null);
        _bridgeResolved = true;
        return _bridge;
    }

    public static CommandResult RunIfcin(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunIfcin(string rawPath, CommandContext ctx) =>
        SetIfcinPath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        var trimmed = (settings.IfcinPath ?? "").Trim();
        // Whitespace-only paths resolve to empty, which ReadIfc treats as nothing to import.
        return !string.IsNullOrEmpty(trimmed) ? trimmed : "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.IfcinPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"IFCIN hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.IfcinLastRun ? "true" : "false")}";
    }

    public static string FormatNotImported(string path, string reason)
    {
        return $"IFCIN: đã ghi đường dẫn {FormatPathDisplay(path)} — không nhập IFC được: {reason}.";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"IFCIN = {FormatPathDisplay(path)} (chưa nhập IFC).";
    }
}
