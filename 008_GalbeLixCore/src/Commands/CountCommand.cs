/*
 * Counts block inserts in model space and stores the total in Settings.CountNumber, in one of
 * three ways: per block name found in a picked selection, for every block at once (L, or Enter
 * with nothing picked), or grouped by layer after a second prompt (LA). The counting itself is
 * done by DemKhoi, which returns a table of rows plus the inserts it left out because their layer
 * is off or frozen. The _hoiLop flag is the only state: once LA sets it, both OnText and OnEnter
 * send every later answer to TraLoiLop until the command completes.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>COUNT: chọn khối mẫu → in tên + số bản chèn, điền COUNTNUMBER.
/// "L" ở nhắc chọn: liệt kê mọi khối trong không gian mô hình. "LA": thêm bước
/// hỏi tên lớp, giới hạn đếm trước khi chọn.</summary>
public sealed class CountCommand : CadCommandBase
{
    public const string CauHoi =
        "Chọn đối tượng mẫu hoặc [L=Liệt kê mọi khối/LA=Theo lớp] <Liệt kê mọi khối>:";

    public const string CauHoiLop =
        "Tên lớp cần đếm (cách nhau bằng dấu phẩy) hoặc [?] <mọi lớp>:";

    /// <summary>
    /// Set once LA is accepted; from then on, typed text and Enter are read as answers to the layer
    /// prompt, not as selection options.
    /// </summary>
    private bool _hoiLop;

    public override string Name => "COUNT";
    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("COUNT");
        // Selection mode lets the user pick sample inserts; OnEnter later reads them back from the
        // document's selected entities.
        ExpectsSelection = true;
        Prompt = CauHoi;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (_hoiLop) return TraLoiLop(ctx, t);
        // An empty answer behaves like Enter, so typing nothing with no selection lists every
        // block.
        if (t.Length == 0) return OnEnter(ctx);
        if (t.Equals("L", System.StringComparison.OrdinalIgnoreCase)) return LietKe(ctx);
        if (t.Equals("LA", System.StringComparison.OrdinalIgnoreCase))
        {
            // Không có bản chèn thì khỏi hỏi tên lớp — chỉ vặn người.
            if (DemKhoi.ThayDuocTrongMoHinh(ctx.Document).Bang.Count == 0)
            {
                ctx.Msg("Không gian mô hình chưa có bản chèn khối nào.");
                // Zero is written so COUNTNUMBER does not keep a total from an earlier count.
                ctx.Settings.CountNumber = 0;
                return CommandResult.Completed;
            }

            _hoiLop = true;
            // Selection is switched off and free text on, so the layer list arrives as typed text
            // rather than as picks.
            ExpectsSelection = false;
            ExpectsFreeText = true;
            Prompt = CauHoiLop;
            return CommandResult.Continue;
        }

        ctx.Msg("COUNT: chọn bản chèn khối làm mẫu, hoặc gõ L để liệt kê mọi khối.");
        return CommandResult.Continue;
    }

    /// <summary>COUNT mà Enter khi chưa chọn gì = trả lời "Liệt kê mọi khối",
    /// khớp CountTableCommand; có tập chọn thì đếm từng tên khối trong đó.</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the layer prompt takes the <all layers> default: an empty answer skips
        // filtering.
        if (_hoiLop) return TraLoiLop(ctx, "");

        var tapChon = ctx.Document.SelectedEntities().ToList();
        if (tapChon.Count == 0) return LietKe(ctx);

        var tenKhoi = DemKhoi.TenTrongTapChon(ctx.Document, tapChon);
        if (tenKhoi.Count == 0)
        {
            ctx.Msg("Tập chọn không có bản chèn khối nào — COUNT chỉ đếm khối.");
            return CommandResult.Completed;
        }

        var kq = DemKhoi.ThayDuocTrongMoHinh(ctx.Document);
        // The lookup ignores case, so a name from the selection matches its row regardless of
        // case.
        var soTheoTen = kq.Bang.ToDictionary(d => d.Ten, d => d.So, System.StringComparer.OrdinalIgnoreCase);
        int tong = 0;
        int bo = 0;
        foreach (var ten in tenKhoi)
        {
            // A selected name with no row in the model-space table counts as 0 but is still
            // printed. Example: selected names A and B with table A=3, B=2 print 3 and 2 and store
            // 5 in CountNumber.
            int so = soTheoTen.TryGetValue(ten, out var dem) ? dem : 0;
            tong += so;
            ctx.Msg($"Khối \"{ten}\": {so.ToString(System.Globalization.CultureInfo.InvariantCulture)} bản chèn trong không gian mô hình.");
            // Hidden inserts are added only for the selected names, looked up name by name.
            if (kq.BoViAn.TryGetValue(ten, out var an)) bo += an;
        }

        if (bo > 0)
            ctx.Msg($"Không tính {bo.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                  + "bản chèn nằm trên lớp tắt hoặc đóng băng.");
        if (tenKhoi.Count > 1)
            ctx.Msg("Chọn nhiều tên khối: đếm riêng từng tên, chưa đếm theo cụm.");

        ctx.Settings.CountNumber = tong;
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COUNT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>LA: in số bản chèn theo từng lớp. Bấm '?' liệt kê mọi lớp đang có;
    /// gõ tên lớp để chỉ đếm các lớp đó. Lớp tắt/băng vẫn tách riêng, không cộng.</summary>
    private CommandResult TraLoiLop(CommandContext ctx, string chu)
    {
        // The counts are taken again on every answer, so '?' followed by names sees the current
        // document.
        var kq = DemKhoi.ThayDuocTheoLop(ctx.Document, ctx.Document.ModelEntities);

        if (chu == "?")
        {
            // '?' prints per-layer totals and returns Continue while _hoiLop stays set, so the
            // prompt waits for actual layer names.
            foreach (var nhom in kq.Bang.GroupBy(d => d.Lop, System.StringComparer.OrdinalIgnoreCase))
                ctx.Msg($"  {nhom.Key}: {nhom.Sum(d => d.So).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            return CommandResult.Continue;
        }

        var bang = kq.Bang;
        if (chu.Length > 0)
        {
            var chon = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var manh in chu.Split(',', System.StringSplitOptions.RemoveEmptyEntries
                                                 | System.StringSplitOptions.TrimEntries))
            {
                // One unknown layer rejects the whole answer: nothing is totalled or stored, and
                // the layer prompt stays open.
                if (!bang.Any(d => string.Equals(d.Lop, manh, System.StringComparison.OrdinalIgnoreCase)))
                {
                    ctx.Msg($"Không có bản chèn khối nào trên lớp \"{manh}\" trong không gian mô hình.");
                    return CommandResult.Continue;
                }
                chon.Add(manh);
            }

            // Reached when the answer holds only commas or spaces; the prompt simply stays.
            if (chon.Count == 0) return CommandResult.Continue;
            bang = bang.Where(d => chon.Contains(d.Lop)).ToList();
        }

        int tong = 0;
        foreach (var nhom in bang.GroupBy(d => d.Lop, System.StringComparer.OrdinalIgnoreCase))
        {
            int so = nhom.Sum(d => d.So);
            tong += so;
            // The first figure is the number of rows in the layer's group, one per block name on
            // that layer; the second is the sum of their insert counts.
            ctx.Msg($"Lớp \"{nhom.Key}\": {nhom.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)} tên khối, "
                  + $"{so.ToString(System.Globalization.CultureInfo.InvariantCulture)} bản chèn.");
            foreach (var d in nhom)
                ctx.Msg($"  {d.Ten}: {d.So.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        // The off/frozen note is shown only for the unfiltered, all-layers answer.
        if (chu.Length == 0 && kq.BoViAn > 0)
            ctx.Msg($"Không tính {kq.BoViAn.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                  + "bản chèn nằm trên lớp tắt hoặc đóng băng.");

        // With a layer filter, the total covers only the chosen layers. Example: layer W with 4
        // inserts and layer D with 6; answering 'W' stores 4, Enter stores 10.
        ctx.Settings.CountNumber = tong;
        return CommandResult.Completed;
    }

    /// <summary>Enter/L lúc chưa chọn gì: đếm mọi khối trong không gian mô hình.</summary>
    private static CommandResult LietKe(CommandContext ctx)
    {
        var kq = DemKhoi.ThayDuocTrongMoHinh(ctx.Document);
        if (kq.Bang.Count == 0)
        {
            ctx.Msg("Không gian mô hình chưa có bản chèn khối nào.");
            ctx.Settings.CountNumber = 0;
            return CommandResult.Completed;
        }

        int tong = kq.Bang.Sum(d => d.So);
        ctx.Msg($"Mọi khối trong không gian mô hình: {kq.Bang.Count} tên khối, {tong} bản chèn.");
        DemKhoi.InBang(ctx, kq.Bang);

        // Hidden counts for each name are summed into one figure; they are not part of the total
        // stored in CountNumber.
        int bo = kq.BoViAn.Values.Sum();
        if (bo > 0)
            ctx.Msg($"Không tính {bo.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                  + "bản chèn nằm trên lớp tắt hoặc đóng băng.");
        ctx.Settings.CountNumber = tong;
        return CommandResult.Completed;
    }
}
