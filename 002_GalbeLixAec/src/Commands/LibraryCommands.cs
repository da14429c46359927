using System.Text.Json;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Standards;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// LIBEX / LIBIM: xuất/nạp THƯ VIỆN — toàn bộ kiểu tường + cửa đi + cửa sổ +
/// danh mục vật liệu — qua MỘT file JSON, để chuyển một bộ chuẩn sang bản vẽ mới.
///
/// LIBEX: chỉ serialize, không đụng state.
///
/// LIBIM: nạp danh mục rồi MERGE vào thư viện hiện tại — mục trùng TÊN thì ghi
/// đè, mục mới thì thêm vào cuối. Undo một bước; undo khôi phục NGUYÊN VẸN danh
/// mục trước merge (snapshot đầy đủ các danh sách — không phải đảo INSERT/DELETE,
/// vì ghi đè thì đảo lại phải ghi giá trị cũ chứ không chỉ xoá).
/// </summary>

/// <summary>
/// LIBEX — xuất toàn bộ thư viện (kiểu tường/cửa/sổ + vật liệu) ra file JSON thụt
/// lề, chuyển sang bản vẽ khác bằng LIBIM.
/// «LIBEX»
/// </summary>
public sealed class LibExportCommand : CadCommandBase
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly StyleLibrary _styles;

    public LibExportCommand(StyleLibrary styles) { _styles = styles; }
    public override string Name => "LIBEX";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg($"LIBEX — xuất thư viện ({_styles.Walls.Count} kiểu tường, " +
                $"{_styles.Doors.Count} kiểu cửa đi, {_styles.Windows.Count} kiểu cửa sổ, " +
                $"{_styles.Materials.Items.Count} vật liệu).");
        // Without an export hook the command echoes and stops after the first message.
        if (ctx.ExportTextFile == null) { Echo(ctx); return; }
        Prompt = "Đường dẫn file thư viện (.json):";
    }

    /// <summary>1 dòng lệnh: đường dẫn file ghi ra.</summary>
    public override CommandResult OnText(string text, CommandContext ctx) => Export(ctx, text);
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ctx.ExportTextFile == null) return CommandResult.Completed;
        ctx.Msg("LIBEX: nhập đường dẫn file (.json).");
        return CommandResult.Continue;
    }

    /// <summary>Serialize thư viện ra JSON thụt lề. Công cộng để dùng được mà
    /// không cần file thật.</summary>
    public static string Format(StyleLibrary lib) => JsonSerializer.Serialize(
        new LibraryPayload
        {
            Walls = lib.Walls, Doors = lib.Doors, Windows = lib.Windows,
            Materials = lib.Materials.Items
        }, JsonOpts);

    public static void Echo(CommandContext ctx)
        => ctx.Msg("LIBEX: (echo — App chưa wire ExportTextFile).");

    public CommandResult Export(CommandContext ctx, string rawPath)
    {
        if (ctx.ExportTextFile == null) { Echo(ctx); return CommandResult.Completed; }
        // An empty or blank normalized path keeps the command open for another try, but a write
        // failure finishes it.
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("LIBEX: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        try
        {
            ctx.ExportTextFile(path, Format(_styles));
            // The count is taken after the write succeeds, so no count is reported on failure.
            int n = _styles.Walls.Count + _styles.Doors.Count + _styles.Windows.Count
                    + _styles.Materials.Items.Count;
            ctx.Msg($"LIBEX: đã xuất {path} ({n} mục).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg("LIBEX: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }
}

/// <summary>
/// LIBIM — nạp thư viện từ file LIBEX rồi MERGE vào thư viện hiện tại (mục trùng
/// tên ghi đè, mục mới thêm). «LIBIM»
/// </summary>
public sealed class LibImportCommand : CadCommandBase
{
    private readonly StyleLibrary _styles;

    public LibImportCommand(StyleLibrary styles) { _styles = styles; }
    public override string Name => "LIBIM";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn file thư viện (.json):";
        ctx.Msg("LIBIM — nạp thư viện (kiểu tường/cửa/sổ + vật liệu) từ file LIBEX.");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => Import(ctx, text);
    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("LIBIM: nhập đường dẫn file (.json).");
        return CommandResult.Continue;
    }

    /// <summary>Tách JSON thư viện. Null nếu JSON hỏng — caller báo "không hợp lệ"
    /// thay vì quăng exception.</summary>
    public static LibraryPayload? Parse(string content)
    {
        // Only JsonException is caught; any other exception from deserialization still propagates
        // to the caller.
        try { return JsonSerializer.Deserialize<LibraryPayload>(content); }
        catch (JsonException) { return null; }
    }

    public CommandResult Import(CommandContext ctx, string rawPath)
    {
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("LIBIM: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        if (!StandardsWorkflow.TryRead(ctx, path, out var content, out var io))
        {
            ctx.Msg($"LIBIM: không đọc được {path} — {io}");
            return CommandResult.Completed;
        }

        var payload = Parse(content);
        // A file that parses but holds no entries in any list is reported as invalid, and no undo
        // step is pushed.
        if (payload == null || (payload.Walls.Count == 0 && payload.Doors.Count == 0
                                 && payload.Windows.Count == 0 && payload.Materials.Count == 0))
        {
            ctx.Msg($"LIBIM: {path} không có mục thư viện hợp lệ.");
            return CommandResult.Completed;
        }
        return Merge(_styles, payload, ctx, path);
    }

    /// <summary>
    /// Merge gói nạp vào thư viện + đẩy undo snapshot. Snapshot cả danh mục vật
    /// liệu: đẩy INSERT/DELETE rời rạc thì phần ghi đè không đảo được.
    /// </summary>
    public static CommandResult Merge(
        StyleLibrary target, LibraryPayload payload, CommandContext ctx, string source)
    {
        // Snapshots are copied before MergeByName mutates the lists in place, so undo can restore
        // overwritten entries, not just remove added ones.
        var tuongTruoc = new List<WallStyle>(target.Walls);
        var cuaTruoc = new List<DoorStyle>(target.Doors);
        var soTruoc = new List<WindowStyle>(target.Windows);
        var vlTruoc = new List<MaterialDefinition>(target.Materials.Items);

        var (tm, tcd) = MergeByName(target.Walls, payload.Walls, w => w.Name);
        var (cm, ccd) = MergeByName(target.Doors, payload.Doors, d => d.Name);
        var (sm, scd) = MergeByName(target.Windows, payload.Windows, w => w.Name);
        var (vm, vcd) = MergeByName(target.Materials.Items, payload.Materials, m => m.Name);

        // Copies are taken after the merge, so redo rebuilds the merged state even if the live
        // lists change again later.
        var tuongSau = new List<WallStyle>(target.Walls);
        var cuaSau = new List<DoorStyle>(target.Doors);
        var soSau = new List<WindowStyle>(target.Windows);
        var vlSau = new List<MaterialDefinition>(target.Materials.Items);
        ctx.Undo.Push(new LambdaUndo(
            "LIBIM",
            () =>
            {
                // Each undo or redo assigns a fresh copy, so later edits to the live list never
                // alter the stored snapshot and the step can be repeated.
                target.Walls = new List<WallStyle>(tuongTruoc);
                target.Doors = new List<DoorStyle>(cuaTruoc);
                target.Windows = new List<WindowStyle>(soTruoc);
                target.Materials.Items = new List<MaterialDefinition>(vlTruoc);
                ctx.Redraw();
            },
            () =>
            {
                target.Walls = new List<WallStyle>(tuongSau);
                target.Doors = new List<DoorStyle>(cuaSau);
                target.Windows = new List<WindowStyle>(soSau);
                target.Materials.Items = new List<MaterialDefinition>(vlSau);
                ctx.Redraw();
            }));

        // The message shows per-list counts as new+overwritten, for example "tường 2+1".
        int moi = tm + cm + sm + vm, ghiDe = tcd + ccd + scd + vcd;
        ctx.Msg($"LIBIM: đã nạp {source} — {moi} mục mới, {ghiDe} mục ghi đè " +
                $"(tường {tm}+{tcd}, cửa đi {cm}+{ccd}, " +
                $"cửa sổ {sm}+{scd}, vật liệu {vm}+{vcd}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Merge danh sách nạp vào đích theo TÊN (không phân biệt hoa-thường):
    /// trùng → thay bản cũ, mới → nối cuối. Trả (số bản mới, số ghi đè).</summary>
    private static (int Moi, int GhiDe) MergeByName<T>(
        List<T> target, List<T> incoming, Func<T, string> nameOf)
    {
        int moi = 0, ghiDe = 0;
        // Lookup ignores case, so "Brick" in the file overwrites "brick" in the library and keeps
        // the existing position.
        var viTri = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < target.Count; i++)
        {
            var ten = nameOf(target[i]);
            // When the library already holds two entries whose names differ only by case, the
            // later index wins, and imports overwrite that one.
            if (!string.IsNullOrWhiteSpace(ten)) viTri[ten] = i;
        }
        foreach (var item in incoming)
        {
            var ten = nameOf(item);
            // Nameless items are skipped without being counted, so they are neither overwritten
            // nor appended.
            if (string.IsNullOrWhiteSpace(ten)) continue;
            if (viTri.TryGetValue(ten, out var idx))
            {
                target[idx] = item;
                ghiDe++;
            }
            else
            {
                // The new index is recorded, so a later duplicate in the same file overwrites this
                // entry instead of appending a second one. For example, two "W1" items in the file
                // count as 1 new and 1 overwrite.
                viTri[ten] = target.Count;
                target.Add(item);
                moi++;
            }
        }
        return (moi, ghiDe);
    }
}
