using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PROPEXPORT — xuất bảng thuộc tính Entity ra CSV UTF-8 (BOM) mở thẳng bằng Excel.
/// Dùng chung <see cref="EntityPropertyCsvBuilder"/> để dựng nội dung CSV.
///
/// <para>Phạm vi: đối tượng trong <b>tập chọn</b> hiện hành. Không chọn gì ⇒ xuất
/// <b>cả tầng đang mở</b>.</para>
/// </summary>
public sealed class PropExportCommand : CadCommandBase
{
    /// <summary>
    /// Entities to export, fixed at Start so OnEnter, OnText and Echo all work on the same set even
    /// if the selection changes later.
    /// </summary>
    private List<Entity> _nguon = new();

    public override string Name => "PROPEXPORT";

    public override void Start(CommandContext ctx)
    {
        // A non-empty selection takes priority; only when nothing is selected does the whole
        // active layer become the source.
        var tap = EntityPropertyStore.Targets(ctx.Document);
        bool coChon = tap.Count > 0;
        _nguon = coChon
            ? tap
            : new List<Entity>(ctx.Document.ActiveEntities);

        // Counts only entities that carry properties, so the message reads e.g. "3/10" when three
        // of ten entities have any.
        int dong = EntityPropertyCsvBuilder.CountRows(_nguon);
        string phamVi = coChon ? "tập đang chọn" : "cả tầng đang mở";
        ctx.Msg($"PROPEXPORT — xuất thuộc tính đối tượng ra CSV ({phamVi}: {dong}/{_nguon.Count} đối tượng có thuộc tính).");

        // With no rows there is nothing to write, so no text input is requested and OnEnter
        // finishes at once.
        if (dong == 0)
        {
            ctx.Msg("PROPEXPORT: chưa đối tượng nào có thuộc tính — dùng PROPSET để gán trước.");
            Prompt = "";
            ExpectsSelection = false;
            return;
        }

        // Nhập đường dẫn tệp hoặc Enter trống ⇒ in ra dòng lệnh để sao chép.
        ExpectsFreeText = true;
        Prompt = "Đường dẫn tệp CSV (Enter = in ra dòng lệnh):";
        ExpectsSelection = false;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Guards a run where Start found nothing to export, so no empty CSV is printed.
        if (_nguon.Count == 0 || EntityPropertyCsvBuilder.CountRows(_nguon) == 0) return CommandResult.Completed;
        return Echo(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Strips surrounding quotes so a path pasted with quotes still works; an empty result
        // falls back to printing.
        var path = (text ?? "").Trim().Trim('"');
        if (path.Length == 0) return Echo(ctx);
        // A wrong extension keeps the command open so the user can retype the path instead of
        // starting over.
        if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("PROPEXPORT: tệp phải có đuôi .csv.");
            return CommandResult.Continue;
        }

        try
        {
            // GetFullPath resolves a relative path first, so a bare file name still yields a
            // folder to create.
            var thuMuc = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(thuMuc)) System.IO.Directory.CreateDirectory(thuMuc);

            // The final true argument asks the builder for the BOM-prefixed form that the success
            // message promises.
            var bytes = EntityPropertyCsvBuilder.BuildUtf8Bytes(ctx.Document, _nguon,
                true);
            System.IO.File.WriteAllBytes(path, bytes);

            int dong = EntityPropertyCsvBuilder.CountRows(_nguon);
            ctx.Msg($"PROPEXPORT: đã xuất {path} ({dong} dòng, UTF-8 có BOM). " +
                    "Excel: mở bằng Data > From Text/CSV, encoding UTF-8, dấu phân cách là dấu phẩy.");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg($"PROPEXPORT: không ghi được {path} — {ex.Message}");
            return CommandResult.Completed;
        }
    }

    /// <summary>In nội dung CSV ra dòng lệnh (dùng khi không nhập đường dẫn).</summary>
    private CommandResult Echo(CommandContext ctx)
    {
        // Trailing line breaks are trimmed so the last message has no blank line after it.
        var csv = EntityPropertyCsvBuilder.Build(ctx.Document, _nguon).TrimEnd('\r', '\n');
        if (csv.Length > 0) ctx.Msg(csv);
        ctx.Msg($"PROPEXPORT: {EntityPropertyCsvBuilder.CountRows(_nguon)} dòng (chưa nhập đường dẫn nên chỉ in ra đây).");
        return CommandResult.Completed;
    }
}
