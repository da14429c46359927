/*
 * Implements the -OSNAP command, which sets the object-snap modes from one typed, comma-separated
 * list instead of toggling modes one by one. Start shows the current set. Typed text goes through
 * TryParseList, which reads each token with IsNone or TryParseMode against the shared Modes table.
 * Apply then writes the combined flags to ctx.Settings.OsnapModes and redraws. Empty input goes to
 * OnEnter, which keeps the settings unchanged, so a bare Enter never turns every mode off.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>-OSNAP — đổi nhanh chế độ bắt điểm mà không mở OSNAPU; cũng nhận toàn bộ danh sách.
/// Ví dụ: "-OSNAP → END,INT" bật cả endpoint và intersection; "-OSNAP → NONE" tắt hết.</summary>
public sealed class MinusOsnapCommand : CadCommandBase
{
    public override string Name => "-OSNAP";

    /// <summary>
    /// Maps each short token and its long token to one flag. The order of the rows is the order in
    /// which Describe and KnownList print modes. TryParseMode stops at the first matching row.
    /// </summary>
    private static readonly (string Short, string Long, OsnapMode Mode)[] Modes =
    {
        ("END", "ENDPOINT", OsnapMode.End),
        ("MID", "MIDPOINT", OsnapMode.Mid),
        ("CEN", "CENTER", OsnapMode.Cen),
        ("INT", "INTERSECTION", OsnapMode.Int),
        ("QUA", "QUADRANT", OsnapMode.Quad),
        ("PER", "PERPENDICULAR", OsnapMode.Per),
        ("TAN", "TANGENT", OsnapMode.Tan),
        ("NEA", "NEAREST", OsnapMode.Nea),
        ("NOD", "NODE", OsnapMode.Node),
        ("EXT", "EXTENSION", OsnapMode.Ext),
        ("APP", "APPARENT", OsnapMode.AppInt),
        ("PAR", "PARALLEL", OsnapMode.Par),
        ("INS", "INSERTION", OsnapMode.Ins),
        ("GCE", "GEOMETRICCENTER", OsnapMode.GeoCen),
    };

    public override void Start(CommandContext ctx)
    {
        Prompt = "Danh sách chế độ bắt điểm [END,MID,CEN,INT,QUA,PER,TAN,NEA,NOD,EXT,APP,PAR,INS,GCE / NONE]:";
        // The OSMODE value is read back from the settings next to the mode names, so the user sees
        // both forms of the same state.
        ctx.Msg($"-OSNAP hiện tại: {Describe(ctx.Settings.OsnapModes)} (OSMODE={ctx.Settings.OsMode})");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // A blank reply is treated as Enter, which completes with the modes unchanged.
        if (input.Length == 0) return OnEnter(ctx);
        if (!TryParseList(input, out var modes, out var error))
        {
            ctx.Msg(error!);
            // A bad list changes no setting, and the command waits for a whole new list.
            return CommandResult.Continue;   // nhập lại nguyên danh sách
        }
        return Apply(ctx, modes);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg($"-OSNAP: giữ nguyên {Describe(ctx.Settings.OsnapModes)} (OSMODE={ctx.Settings.OsMode})");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Public and static, so other callers can set a parsed flag combination directly. It
    /// overwrites every mode at once rather than adding to the existing set.
    /// </summary>
    public static CommandResult Apply(CommandContext ctx, OsnapMode modes)
    {
        ctx.Settings.OsnapModes = modes;
        ctx.Msg($"-OSNAP: {Describe(modes)} (OSMODE={ctx.Settings.OsMode})");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Phân tách danh sách thành các chế độ trong một lần; NONE phải đứng một mình.
    /// Chuỗi rỗng = lỗi (để OnText nhắc nhập lại, không vô tình tắt chế độ).</summary>
    public static bool TryParseList(string input, out OsnapMode modes, out string? error)
    {
        modes = OsnapMode.None;
        error = null;
        // Empty pieces and spaces are dropped, so "END, ,int" yields END and INT. A lone ","
        // yields no tokens and reaches the error below.
        string[] tokens = (input ?? "").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            error = "-OSNAP: cần danh sách chế độ, ví dụ END,INT (hoặc NONE để tắt hết). " +
                    $"Chế độ có: {KnownList()}.";
            return false;
        }
        bool none = false;
        foreach (string token in tokens)
        {
            // NONE is only noted here and checked after the loop, so its position in the list does
            // not matter. "NONE,NON" still succeeds with no modes set.
            if (IsNone(token)) { none = true; continue; }
            if (!TryParseMode(token, out var mode))
            {
                error = $"-OSNAP: không nhận diện chế độ '{token}'. Chế độ có: {KnownList()}, hoặc NONE.";
                return false;
            }
            modes |= mode;
        }
        // Example: "NONE,END" gives End here with none set, so the result is reset to None and the
        // parse fails.
        if (none && modes != OsnapMode.None)
        {
            modes = OsnapMode.None;
            error = "-OSNAP: NONE phải đứng một mình.";
            return false;
        }
        return true;
    }

    public static bool TryParseMode(string token, out OsnapMode mode)
    {
        mode = OsnapMode.None;
        string t = (token ?? "").Trim();
        if (t.Length == 0) return false;
        foreach (var (Short, Long, Mode) in Modes)
        {
            if (t.Equals(Short, StringComparison.OrdinalIgnoreCase) ||
                t.Equals(Long, StringComparison.OrdinalIgnoreCase))
            {
                mode = Mode; return true;
            }
        }
        // These aliases are tried only after no table entry matched, so "QUAD" resolves here while
        // "QUA" resolved above.
        switch (t.ToUpperInvariant())
        {
            // AutoCAD chấp nhận một số bí danh khác với tên ngắn 3 chữ.
            case "QUAD": mode = OsnapMode.Quad; return true;
            case "CENTRE": mode = OsnapMode.Cen; return true;
            case "APPINT":
            case "APPARENTINTERSECTION": mode = OsnapMode.AppInt; return true;
            case "INSERT": mode = OsnapMode.Ins; return true;
            case "GCEN": mode = OsnapMode.GeoCen; return true;
        }
        return false;
    }

    public static bool IsNone(string token)
    {
        string t = (token ?? "").Trim().ToUpperInvariant();
        // Three spellings mean "no modes", compared after trimming and upper-casing.
        return t is "NON" or "NONE" or "OFF";
    }

    public static string Describe(OsnapMode modes)
    {
        if (modes == OsnapMode.None) return "NONE";
        // Lists the short token of each table row whose flag is set in modes, in table order.
        // Example: End|Int prints "END,INT".
        return string.Join(",", Modes.Where(m => modes.HasFlag(m.Mode)).Select(m => m.Short));
    }

    private static string KnownList() => string.Join(",", Modes.Select(m => m.Short));
}
