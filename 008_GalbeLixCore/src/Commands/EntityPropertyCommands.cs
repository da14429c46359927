using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh gán / đọc / xoá thuộc tính riêng của đối tượng (<c>Entity.Properties</c>):
/// mác bê tông, mác thép chịu lực, mã hiệu vữa, mã hiệu sơn, vật liệu và thông tin cấu kiện (MaHieu,
/// LoaiCauKien, KichThuoc, CapChongChay), NVL dùng, mã QA QC, tên nhà thầu thực hiện, mức hoàn thiện lớp
/// sơn; còn phần mở rộng tuỳ ý thì tự gõ khoá + giá trị.
/// ↔ nguồn AutoCAD: —.
/// </summary>
public static class EntityPropertyStore
{
    /// <summary>Tên thuộc tính chuẩn hoá: cắt khoảng trắng 2 đầu.</summary>
    public static string NormalizeKey(string? key) => (key ?? "").Trim();

    /// <summary>Tên thuộc tính hợp lệ để ghi (sau khi chuẩn hoá không trống).</summary>
    public static bool IsValidKey(string? key) => NormalizeKey(key).Length > 0;

    /// <summary>Ảnh chụp giá trị hiện tại (<c>null</c> = chưa có khoá đó) của từng đối tượng — dùng để
    /// hoàn tác GÁN/XOÁ chính xác, kể cả trường hợp mỗi đối tượng đang giữ một giá trị khác nhau.</summary>
    public readonly record struct PropertySnapshot(Entity Entity, string Key, string? OldValue);

    /// <summary>Chụp giá trị hiện tại của <paramref name="key"/> (đã chuẩn hoá) trên các đối tượng
    /// (<c>OldValue = null</c> = thuộc tính chưa tồn tại).</summary>
    public static IReadOnlyList<PropertySnapshot> Snapshot(IEnumerable<Entity> targets, string key)
    {
        // The key is normalized once here, so the snapshot, the later write and Restore all use
        // the same spelling.
        var k = NormalizeKey(key);
        // The snapshot must be taken before any write. A null OldValue records that the key was
        // absent, so undo removes the key instead of setting it to an empty value.
        return targets.Select(e => new PropertySnapshot(e, k, e.Properties.TryGetValue(k, out var v) ? v : null)).ToList();
    }

    /// <summary>Trả lại giá trị trước (thêm lại nếu chưa có, hoặc đặt lại đúng giá trị cũ).</summary>
    public static void Restore(IEnumerable<PropertySnapshot> snapshots)
    {
        foreach (var (entity, key, oldValue) in snapshots)
        {
            // A null snapshot value means the key did not exist before. Removing it returns the
            // entity to its earlier state rather than leaving an empty property behind.
            if (oldValue is null) entity.Properties.Remove(key);
            else entity.Properties[key] = oldValue;
        }
    }

    /// <summary>Gán <c>key</c> = <c>value</c> cho mọi đối tượng trong <paramref name="targets"/>, kèm undo chính xác
    /// (ghi / đè đúng giá trị cũ từng đối tượng), redraw. Trả số đối tượng đã gán.</summary>
    public static int SetWithUndo(CommandContext ctx, IReadOnlyList<Entity> targets, string key, string value, string commandName)
    {
        var k = NormalizeKey(key);
        // Each entity's value is captured individually, so entities that held different values get
        // back their own values on undo.
        var snap = Snapshot(targets, k);
        foreach (var e in targets) e.Properties[k] = value;
        ctx.Undo.Push(new LambdaUndo(commandName, () => { Restore(snap); ctx.Redraw(); }, () =>
        {
            // Redo writes the same value to the same list captured here, not to whatever is
            // selected at redo time.
            foreach (var e in targets) e.Properties[k] = value;
            ctx.Redraw();
        }));
        ctx.Redraw();
        return targets.Count;
    }

    /// <summary>Xoá <c>key</c> khỏi mọi đối tượng trong <paramref name="targets"/> (chỉ đối tượng đang có), kèm
    /// undo. Trả số đối tượng thực sự bị xoá.</summary>
    public static int RemoveWithUndo(CommandContext ctx, IReadOnlyList<Entity> targets, string key, string commandName)
    {
        var k = NormalizeKey(key);
        // Only entities that actually carried the key are kept. Undo therefore never adds the key
        // to entities that lacked it, and the count returned reflects real removals.
        var truoc = Snapshot(targets, k).Where(s => s.OldValue is not null).ToList();
        foreach (var e in targets) e.Properties.Remove(k);
        // When nothing was removed, no undo step is pushed, so the user does not see an empty undo
        // entry.
        if (truoc.Count > 0)
            ctx.Undo.Push(new LambdaUndo(commandName, () => { Restore(truoc); ctx.Redraw(); }, () =>
            {
                // Each snapshot carries the normalized key, so redo removes exactly what the first
                // run removed.
                foreach (var (entity, kh, _) in truoc) entity.Properties.Remove(kh);
                ctx.Redraw();
            }));
        ctx.Redraw();
        return truoc.Count;
    }

    /// <summary>Xoá toàn bộ thuộc tính của mọi đối tượng trong <paramref name="targets"/>, kèm undo. Trả tổng số
    /// thuộc tính đã xoá (trên mọi đối tượng).</summary>
    public static int ClearAllWithUndo(CommandContext ctx, IReadOnlyList<Entity> targets, string commandName)
    {
        // A full copy is taken before Clear. Entities with no properties are dropped so that undo
        // skips them. For example, 3 entities holding 2, 0 and 4 properties give 2 copies and a
        // total of 6.
        var truoc = targets.Select(e => (entity: e, copy: new Dictionary<string, string>(e.Properties, StringComparer.OrdinalIgnoreCase)))
            .Where(t => t.copy.Count > 0).ToList();
        var tong = truoc.Sum(t => t.copy.Count);
        foreach (var (entity, _) in truoc) entity.Properties.Clear();
        if (truoc.Count > 0)
            ctx.Undo.Push(new LambdaUndo(commandName, () =>
            {
                foreach (var (entity, copy) in truoc)
                    foreach (var (k, v) in copy) entity.Properties[k] = v;
                ctx.Redraw();
            }, () =>
            {
                // Redo clears only the entities that had properties when the command first ran.
                foreach (var (entity, _) in truoc) entity.Properties.Clear();
                ctx.Redraw();
            }));
        ctx.Redraw();
        return tong;
    }

    /// <summary>Tất cả tên thuộc tính đang có trên tập đối tượng, đã bỏ trùng (không phân biệt hoa thường) và
    /// sắp xếp theo chữ cái — tiêu đề cột của bảng CSV.</summary>
    public static List<string> AllKeys(IEnumerable<Entity> entities)
    {
        // Keys that differ only in letter case become one column. The spelling seen first is the
        // one used in the header.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entities)
            foreach (var k in e.Properties.Keys) dict.TryAdd(k, k);
        return dict.Values.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Đối tượng có thể gán thuộc tính: tập chọn đang có (<see cref="ProjectDocument.SelectedEntities"/>).</summary>
    public static List<Entity> Targets(ProjectDocument doc) => doc.SelectedEntities().ToList();
}

/// <summary>Dựng CSV UTF-8 (có BOM) từ thuộc tính riêng của đối tượng — cột cố định
/// <c>Type,Id,Layer,Level</c> rồi đến từng khoá thuộc tính (chữ cái tăng dần). Tách khỏi UI để chạy được
/// trong test.
/// ↔ nguồn AutoCAD: —.</summary>
public static class EntityPropertyCsvBuilder
{
    /// <summary>Nhắc dùng Excel opening CSV (encoding UTF-8 + delimiter comma).</summary>
    public const string ExcelImportHint =
        "Excel: mở bằng Data > From Text/CSV, encoding UTF-8, dấu phân cách là dấu phẩy.";

    /// <summary>Nội dung CSV cho các đối tượng <paramref name="entities"/>; cố định 4 cột
    /// <c>Type,Id,Layer,Level</c>, sau đó từng khoá thuộc tính (chữ cái A→B→…). Đối tượng không có thuộc tính
    /// nào bị bỏ qua (0 thuộc tính = không phải dòng dữ liệu, tránh dòng rác trong bảng).</summary>
    public static string Build(ProjectDocument doc, IReadOnlyList<Entity> entities)
    {
        var keys = EntityPropertyStore.AllKeys(entities);
        var sb = new StringBuilder();

        var header = new List<string> { "Type", "Id", "Layer", "Level" };
        header.AddRange(keys);
        // The header is built from the same key list that orders every row, so each value lands
        // under its own column.
        sb.AppendLine(string.Join(',', header.Select(Field)));

        foreach (var ent in entities)
        {
            // This skip matches CountRows, so the count reported to the user equals the number of
            // data lines written.
            if (ent.Properties.Count == 0) continue;
            var row = new List<string>
            {
                Field(ent.EntityType),
                Field(ent.Id.ToString()),
                Field(doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId)?.Name ?? ""),
                Field(doc.Levels.FirstOrDefault(l => l.Id == ent.LevelId)?.Name ?? ""),
            };
            foreach (var k in keys)
                row.Add(Field(ent.Properties.TryGetValue(k, out var v) ? v : ""));
            sb.AppendLine(string.Join(',', row));
        }
        return sb.ToString();
    }

    /// <summary>Số dòng dữ liệu (đối tượng có ít nhất 1 thuộc tính) — để báo cho người dùng.</summary>
    public static int CountRows(IReadOnlyList<Entity> entities) => entities.Count(e => e.Properties.Count > 0);

    /// <summary>Dựng byte UTF-8 của CSV (BOM ở đầu nếu yêu cầu) — cho File System Access / tải file.</summary>
    public static byte[] BuildUtf8Bytes(ProjectDocument doc, IReadOnlyList<Entity> entities, bool excelBom = true)
    {
        var text = Build(doc, entities);
        var utf8 = new UTF8Encoding(excelBom);
        // GetBytes does not emit the preamble even when the encoding was created with BOM enabled.
        // For this reason the BOM is prepended manually below.
        var bytes = utf8.GetBytes(text);
        if (!excelBom) return bytes;

        var preamble = utf8.GetPreamble();
        var withBom = new byte[preamble.Length + bytes.Length];
        // The UTF-8 preamble is 3 bytes, so the result is 3 bytes longer than the encoded text.
        Buffer.BlockCopy(preamble, 0, withBom, 0, preamble.Length);
        Buffer.BlockCopy(bytes, 0, withBom, preamble.Length, bytes.Length);
        return withBom;
    }

    private static string Field(string value) => CsvGhi.O(value);
}

/// <summary>PROPSET: gán thuộc tính riêng (mác bê tông, mã hiệu cấu kiện, cấp chống cháy, NVL, QA QC,
/// nhà thầu, lớp sơn, tuỳ ý) cho các đối tượng trong tập chọn.
/// • Chưa có tập chọn: chọn đối tượng trên bản vẽ rồi Enter;
/// • Sau đó nhập tên thuộc tính rồi nhập giá trị, hoặc <c>TEN=GIATRI</c> một dòng ngay ở bước nhập tên
///   (<c>TEN=</c> không có giá trị ⇒ chuyển sang bước nhập giá trị).
/// Chỉ tác động đối tượng đang được chọn (<see cref="ProjectDocument.SelectedEntities"/>), có undo chính xác
/// (ghi / đè đúng giá trị cũ từng đối tượng). ↔ nguồn AutoCAD: —.</summary>
public sealed class PropSetCommand : CadCommandBase
{
    private enum Step { Select, Key, Value }
    private Step _step;

    public override string Name => "PROPSET";

    public override void Start(CommandContext ctx)
    {
        // The command object may be reused, so the key left over from an earlier run is reset at
        // start.
        _key = "";
        ctx.Msg("PROPSET — gán thuộc tính riêng cho đối tượng (mác bê tông, mã hiệu cấu kiện, cấp chống cháy…)");
        // An existing selection skips the selection step and goes straight to asking for the key.
        if (EntityPropertyStore.Targets(ctx.Document).Count > 0) VaoBuocKey(ctx);
        else
        {
            _step = Step.Select;
            ExpectsFreeText = false;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Select)
        {
            if (EntityPropertyStore.Targets(ctx.Document).Count == 0)
            {
                ctx.Msg("PROPSET: chưa chọn đối tượng nào.");
                return CommandResult.Cancelled;
            }
            VaoBuocKey(ctx);
            return CommandResult.Continue;
        }
        // Enter with an empty line at the key or value step abandons the command without changing
        // anything.
        ctx.Msg(_step == Step.Key ? "PROPSET: chưa nhập tên thuộc tính — bỏ dở." : "PROPSET: chưa nhập giá trị cho '" + _key + "' — bỏ dở.");
        return CommandResult.Cancelled;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();

        if (_step == Step.Select)
        {
            ctx.Msg("PROPSET: chọn đối tượng trên bản vẽ rồi bấm Enter.");
            return CommandResult.Continue;
        }

        if (_step == Step.Key)
        {
            if (t.Length == 0)
            {
                ctx.Msg("PROPSET: nhập tên thuộc tính, ví dụ MacBeTong.");
                return CommandResult.Continue;
            }

            var eq = t.IndexOf('=');
            // The requirement eq > 0 means a leading '=' is not treated as the separator. Such
            // input falls through to the plain-key path instead.
            if (eq > 0)
            {
                // Cú pháp một dòng: TEN=GIATRI — điền sẵn ngay ở bước gán tên.
                var kh = EntityPropertyStore.NormalizeKey(t[..eq]);
                // The value is trimmed in the same way as the key. "A = 5" stores key "A" and
                // value "5".
                var gt = t[(eq + 1)..].Trim();
                if (!EntityPropertyStore.IsValidKey(kh))
                {
                    ctx.Msg("PROPSET: tên thuộc tính không được để trống.");
                    return CommandResult.Continue;
                }
                // Input such as "TEN=" keeps the key and moves on to ask for the value, instead of
                // storing an empty value.
                if (gt.Length == 0)
                {
                    _key = kh;
                    VaoBuocValue(ctx);
                    return CommandResult.Continue;
                }
                return Apply(ctx, kh, gt);
            }

            if (!EntityPropertyStore.IsValidKey(t))
            {
                ctx.Msg("PROPSET: tên thuộc tính không được để trống.");
                return CommandResult.Continue;
            }
            // Only the normalized key is stored, so the prompt, the shared-value lookup and Apply
            // all use the same trimmed name.
            _key = EntityPropertyStore.NormalizeKey(t);
            VaoBuocValue(ctx);
            return CommandResult.Continue;
        }

        // Value — giá trị rỗng ⇒ nhắc nhập lại.
        if (t.Length == 0)
        {
            ctx.Msg("PROPSET: nhập giá trị cho '" + _key + "'.");
            return CommandResult.Continue;
        }
        return Apply(ctx, _key, t);
    }

    private void VaoBuocKey(CommandContext ctx)
    {
        _step = Step.Key;
        ExpectsFreeText = true; // gợi ý: TEN=GIATRI đi kèm dòng nhập tên ⇒ gõ liên tiếp 2 bước được
        var n = EntityPropertyStore.Targets(ctx.Document).Count;
        Prompt = $"Tên thuộc tính cho {n} đối tượng (hoặc TÊN=GIÁ TRỊ):";
    }

    private void VaoBuocValue(CommandContext ctx)
    {
        _step = Step.Value;
        ExpectsFreeText = true;
        // When every selected entity shares one value, that value is shown in angle brackets as
        // the current value.
        var chung = GiaTriChung(ctx, _key);
        Prompt = chung is null ? "Giá trị cho '" + _key + "':" : $"Giá trị cho '{_key}' <{chung}>:";
    }

    /// <summary>Giá trị chung nếu mọi đối tượng đang chọn dùng cùng một <paramref name="key"/> (hiển thị
    /// làm "giá trị hiện tại"); ngược lại <c>null</c> để người dùng gõ giá trị mới.</summary>
    private static string? GiaTriChung(CommandContext ctx, string key)
    {
        var targets = EntityPropertyStore.Targets(ctx.Document);
        if (targets.Count == 0) return null;
        string? common = null;
        foreach (var e in targets)
        {
            // One entity lacking the key is enough to show no shared value.
            if (!e.Properties.TryGetValue(key, out var v)) return null;
            if (common is null) common = v;
            else if (!string.Equals(common, v, StringComparison.Ordinal)) return null;
        }
        return common;
    }

    private CommandResult Apply(CommandContext ctx, string key, string value)
    {
        // The selection is read again at apply time, because it may have changed while the prompts
        // were open.
        var targets = EntityPropertyStore.Targets(ctx.Document); // tính lại lần cuối, chống sót bước đã bỏ
        if (targets.Count == 0)
        {
            ctx.Msg("PROPSET: không còn đối tượng nào được chọn.");
            return CommandResult.Cancelled;
        }
        // Only the normalized key and trimmed value reach this call. The count returned equals the
        // number of selected entities.
        var set = EntityPropertyStore.SetWithUndo(ctx, targets, key, value, Name);
        ctx.Msg($"PROPSET: đặt '{key}' = '{value}' cho {set} đối tượng.");
        return CommandResult.Completed;
    }

    private string _key = ""; // thuộc tính đang gán
}

/// <summary>PROPLIST: liệt kê thuộc tính riêng của các đối tượng trong tập chọn — tóm tắt số lượng rồi
/// chi tiết tối đa 20 đối tượng (tránh tràn vùng lịch sử dòng lệnh trên bản vẽ lớn). ↔ nguồn AutoCAD: —.</summary>
public sealed class PropListCommand : CadCommandBase
{
    /// <summary>
    /// Detail is capped at 20 entities. With 25 selected, 20 are described and the last line
    /// reports 5 more.
    /// </summary>
    private const int MaxChiTiet = 20; // số đối tượng liệt kê chi tiết tối đa
    private bool _daLiet;

    public override string Name => "PROPLIST";

    public override void Start(CommandContext ctx)
    {
        _daLiet = false;
        if (EntityPropertyStore.Targets(ctx.Document).Count == 0)
        {
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
            ctx.Msg("PROPLIST — xem thuộc tính riêng của đối tượng");
        }
        else LietKe(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // After the list has been shown, the next Enter only ends the command and does not print
        // the list again.
        if (_daLiet) return CommandResult.Completed; // đã liệt kê ⇒ Enter kết thúc lệnh
        if (EntityPropertyStore.Targets(ctx.Document).Count == 0)
        {
            ctx.Msg("PROPLIST: chưa chọn đối tượng nào.");
            return CommandResult.Cancelled;
        }
        LietKe(ctx);
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        ctx.Msg("PROPLIST: chọn đối tượng trên bản vẽ rồi bấm Enter.");
        return CommandResult.Continue;
    }

    private void LietKe(CommandContext ctx)
    {
        // The flag is set first, so an Enter arriving after an immediate listing from Start
        // completes the command instead of listing again.
        _daLiet = true;
        Prompt = "";
        ExpectsSelection = false;

        var targets = EntityPropertyStore.Targets(ctx.Document);
        // The summary counts every selected entity, including those beyond the detail cap.
        var coProps = targets.Count(e => e.Properties.Count > 0);
        ctx.Msg($"PROPLIST — {targets.Count} đối tượng được chọn, {coProps} cái có thuộc tính riêng.");

        foreach (var e in targets.Take(MaxChiTiet))
        {
            var mo = DocumentAudit.DescribeEntity(ctx.Document, e);
            if (e.Properties.Count == 0)
            {
                ctx.Msg("PROPLIST: " + mo + " — chưa gán thuộc tính nào.");
                continue;
            }
            ctx.Msg($"PROPLIST: {mo} — {e.Properties.Count} thuộc tính:");
            // Keys are sorted case-insensitively, matching the column order used in the CSV
            // export.
            foreach (var key in e.Properties.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                ctx.Msg("PROPLIST:   " + key + " = " + e.Properties[key]);
        }

        if (targets.Count > MaxChiTiet)
            ctx.Msg($"PROPLIST: … và {targets.Count - MaxChiTiet} đối tượng nữa (xuất PROPEXPORT để xem hết).");
    }
}

/// <summary>PROPDEL: xoá thuộc tính riêng của các đối tượng trong tập chọn — nhập tên một khoá (bỏ khi có)
/// hoặc <c>*</c> để xoá hết. Chỉ xoá đúng thuộc tính tồn tại; nếu không có đối tượng nào trong tập chọn
/// mang khoá đó thì báo rõ, đề xuất kiểm tra lại tên (PROPLIST liệt kê tên). ↔ nguồn AutoCAD: —.</summary>
public sealed class PropDelCommand : CadCommandBase
{
    private enum Step { Select, Key }
    private Step _step;

    public override string Name => "PROPDEL";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("PROPDEL — xoá thuộc tính riêng của đối tượng");
        if (EntityPropertyStore.Targets(ctx.Document).Count > 0) VaoBuocKey(ctx);
        else
        {
            _step = Step.Select;
            ExpectsFreeText = false;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Select)
        {
            if (EntityPropertyStore.Targets(ctx.Document).Count == 0)
            {
                ctx.Msg("PROPDEL: chưa chọn đối tượng nào.");
                return CommandResult.Cancelled;
            }
            VaoBuocKey(ctx);
            return CommandResult.Continue;
        }
        ctx.Msg("PROPDEL: chưa nhập tên thuộc tính — bỏ dở.");
        return CommandResult.Cancelled;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();

        if (_step == Step.Select)
        {
            ctx.Msg("PROPDEL: chọn đối tượng trên bản vẽ rồi bấm Enter.");
            return CommandResult.Continue;
        }

        if (t.Length == 0)
        {
            ctx.Msg("PROPDEL: nhập tên thuộc tính cần xoá, hoặc * để xoá hết.");
            return CommandResult.Continue;
        }

        // The selection is read again here, because it may have been emptied while the prompt was
        // open.
        var targets = EntityPropertyStore.Targets(ctx.Document);
        if (targets.Count == 0)
        {
            ctx.Msg("PROPDEL: không còn đối tượng nào được chọn.");
            return CommandResult.Cancelled;
        }

        // Only a bare "*" clears everything. Any other text, including "*" inside a longer name,
        // is treated as one literal key.
        if (t == "*")
        {
            var removed = EntityPropertyStore.ClearAllWithUndo(ctx, targets, Name);
            ctx.Msg(removed == 0
                ? "PROPDEL: các đối tượng được chọn vốn không có thuộc tính nào."
                : $"PROPDEL: đã xoá {removed} thuộc tính trên {targets.Count} đối tượng.");
            return CommandResult.Completed;
        }

        // The key is normalized inside RemoveWithUndo. A result of 0 means no selected entity
        // carried the key, and no undo step was pushed.
        var affected = EntityPropertyStore.RemoveWithUndo(ctx, targets, t, Name);
        ctx.Msg(affected == 0
            ? "PROPDEL: không đối tượng nào trong tập chọn có thuộc tính '" + t + "' — kiểm tra lại tên (PROPLIST để xem)."
            : $"PROPDEL: đã xoá '{t}' khỏi {affected} đối tượng.");
        return CommandResult.Completed;
    }

    private void VaoBuocKey(CommandContext ctx)
    {
        _step = Step.Key;
        ExpectsFreeText = true;
        var n = EntityPropertyStore.Targets(ctx.Document).Count;
        Prompt = $"Tên thuộc tính cần xoá khỏi {n} đối tượng (* = xoá hết):";
    }
}
