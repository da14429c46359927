/*
 * Lets the user set the IFC export path and, when the context has an ExportTextFile, write the
 * document to IFC through an exporter found at runtime by reflection. Typed text goes through
 * NormalizePath and IsValidPath. SetIfcout stores it in DraftingSettings.IfcoutPath, and Finish
 * then marks IfcoutLastRun and either calls WriteIfc or only reports the recorded path. Enter or
 * blank text reports the current settings and completes without exporting. The exporter method is
 * looked up once and cached in static fields shared by every command instance.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

public sealed class IfcoutCommand : CadCommandBase
{
    public const string DefaultPath = "";

    private const string BridgeTypeName = "GalbeLix.IO.Ifc.IfcExportBridge, GalbeLix.IO";
    /// <summary>
    /// Cached result of ResolveBridge. It is null both before the lookup and after a failed one,
    /// and _bridgeResolved tells those two cases apart.
    /// </summary>
    private static System.Reflection.MethodInfo? _bridge;
    private static bool _bridgeResolved;

    public override string Name => "IFCOUT";

    public override void Start(CommandContext ctx)
    {
        // The prompt default shows the stored path, or a placeholder label when none is set, and
        // the status line also prints lastRun.
        var current = ResolvePath(ctx.Settings);
        Prompt = $"IFCOUT export path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty, so blank input takes the same report-and-complete route as
        // Enter.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // On unusable input the command stays open with Continue, so the user can type again.
        if (!TryParsePath(t, out var path))
        {
            ctx.Msg("IFCOUT: cần đường dẫn/tên file xuất (.ifc).");
            return CommandResult.Continue;
        }

        return SetIfcout(path, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("IFCOUT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // lastRun is set true before the export result is known, so it stays true even when
        // WriteIfc reports a failure.
        ctx.Settings.IfcoutLastRun = true;
        // With ExportTextFile set the IFC is written right away; otherwise
        // only the target path is recorded.
        ctx.Msg(ctx.ExportTextFile is not null
            ? WriteIfc(ctx.Document, ResolvePath(ctx.Settings), ctx.Settings.Display.DefaultWallHeightMm)
            : FormatRecorded(ctx.Settings.IfcoutPath));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetIfcout(string path, CommandContext ctx)
    {
        // SetIfcout is public, so it checks the path itself instead of relying on TryParsePath.
        // The value stored is the normalized form, e.g. input 'out.ifc' in single quotes is stored
        // as out.ifc.
        if (!IsValidPath(path))
        {
            ctx.Msg("IFCOUT: cần đường dẫn/tên file xuất (.ifc).");
            return CommandResult.Continue;
        }

        ctx.Settings.IfcoutPath = NormalizePath(path);
        return Finish(ctx);
    }

    // The exporter lives in GalbeLix.IO, which depends on Core, so Core
    // reaches it via reflection rather than a compile-time reference.
    private static string WriteIfc(ProjectDocument doc, string path, double defaultWallHeightMm)
    {
        var bridge = ResolveBridge();
        if (bridge is null)
            return $"IFCOUT: không xuất được IFC ra {FormatPathDisplay(path)} — không tìm thấy bộ xuất ở tầng GalbeLix.IO.";

        try
        {
            // The exporter must be a public static Export(ProjectDocument, string, double)
            // returning a string report. A null return is replaced by a fallback message.
            return (string?)bridge.Invoke(null, [doc, path, defaultWallHeightMm])
                ?? $"IFCOUT: đã gọi bộ xuất cho {FormatPathDisplay(path)} nhưng không nhận được báo cáo nào.";
        }
        catch (System.Reflection.TargetInvocationException wrapped)
        {
            // Exceptions thrown inside Export arrive wrapped by reflection, so the inner message
            // is shown. Other exceptions come from the Invoke call itself, such as an argument
            // mismatch.
            var inner = wrapped.InnerException ?? wrapped;
            return $"IFCOUT: không xuất được IFC ra {FormatPathDisplay(path)} — {inner.Message}";
        }
        catch (Exception ex)
        {
            return $"IFCOUT: không xuất được IFC ra {FormatPathDisplay(path)} — {ex.Message}";
        }
    }

    private static System.Reflection.MethodInfo? ResolveBridge()
    {
        // Once resolved, a failed lookup is never retried; later calls return the cached null for
        // the rest of the process.
        if (_bridgeResolved)
            return _bridge;

        // throwOnError: false yields null when GalbeLix.IO cannot be loaded, and the
        // null-conditional call carries that null through to _bridge.
        _bridge = System.Type.GetType(BridgeTypeName, throwOnError: false)
            ?.GetMethod("Export", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                binder: null,
                [typeof(ProjectDocument), typeof(string), typeof(double)], modifiers: null);
        _bridgeResolved = true;
        return _bridge;
    }

    public static bool TryParsePath(string? input, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var normalized = NormalizePath(input);
        if (!IsValidPath(normalized))
            return false;
        path = normalized;
        return true;
    }

    public static string NormalizePath(string? input)
    {
        var t = (input ?? "").Trim();

        // Strips one matching outer pair of double or single quotes and trims inside it. So "  My
        // File.ifc " in double quotes gives My File.ifc, while a mismatched pair such as a double
        // quote followed by a single quote is kept as typed.
        if (t.Length >= 2 && ((t[0] == '"' && t[^1] == '"') || (t[0] == '\'' && t[^1] == '\'')))
            t = t[1..^1].Trim();

        return t;
    }

    public static bool IsValidPath(string? path) =>
        !string.IsNullOrWhiteSpace(path);

    public static string ResolvePath(DraftingSettings settings)
    {
        var p = settings.IfcoutPath ?? "";
        // A stored path made only of whitespace counts as unset.
        return IsValidPath(p) ? NormalizePath(p) : "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Path is left empty when unset; IfcoutLastRun is untouched here
        // (only Finish sets it).
        settings.IfcoutPath ??= "";
    }

    /// <summary>
    /// Null or whitespace shows a fixed placeholder label instead of an empty field.
    /// </summary>
    public static string FormatPathDisplay(string? path) =>
        !string.IsNullOrWhiteSpace(path) ? path!.Trim() : "(trống)";

    public static string FormatStatus(DraftingSettings settings) =>
        $"IFCOUT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.IfcoutLastRun ? "true" : "false")}";

    public static string FormatRecorded(string? path) =>
        $"IFCOUT = {FormatPathDisplay(path)} (chưa xuất IFC).";
}
