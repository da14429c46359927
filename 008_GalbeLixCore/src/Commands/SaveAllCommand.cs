/*
 * Saves each open drawing that has a file path, skips those without one, and reports how many were
 * saved and how many skipped. The current drawing, or any drawing when no per-document saver is
 * wired, goes through QsaveCommand's in-place save by being made the context's document for a
 * moment; the rest go to SaveProjectDocument. A failure counts as a skip and does not stop the
 * loop.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVEALL: lưu tại chỗ mọi bản vẽ đang mở đã có tệp; bản vẽ chưa có tệp được nhắc dùng SAVEAS.
/// </summary>
public sealed class SaveAllCommand : CadCommandBase
{
    public override string Name => "SAVEALL";

    public override void Start(CommandContext ctx)
    {
        Apply(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Các bản vẽ đang mở (App cung cấp); không có thì chỉ bản vẽ hiện hành. Không lặp.</summary>
    public static IReadOnlyList<ProjectDocument> ResolveDocuments(CommandContext ctx)
    {
        // A null callback gives an empty list, null entries are dropped, and Distinct keeps a
        // drawing listed twice from being saved twice.
        var ds = ctx.OpenDocuments?.Invoke() ?? [];
        var ra = ds.Where(d => d != null).Distinct().ToList();
        if (ra.Count == 0) ra.Add(ctx.Document);
        return ra;
    }

    public static CommandResult Apply(CommandContext ctx)
    {
        int daLuu = 0, boQua = 0;
        var hienHanh = ctx.Document;
        foreach (var doc in ResolveDocuments(ctx))
        {
            var path = doc.FilePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg($"SAVEALL: '{doc.Name}' chưa có tệp — dùng SAVEAS.");
                boQua++;
                continue;
            }
            try
            {
                if (ReferenceEquals(doc, hienHanh) || ctx.SaveProjectDocument is null)
                {
                    // TrySaveInPlace receives only the context, so the drawing is swapped in; the
                    // swap is undone right after and again in the catch if saving throws.
                    ctx.Document = doc;
                    var kq = QsaveCommand.TrySaveInPlace(ctx, out var chiTiet);
                    ctx.Document = hienHanh;
                    if (kq != InPlaceSaveResult.Saved) { ctx.Msg($"SAVEALL: '{doc.Name}' — {kq} {chiTiet}"); boQua++; continue; }
                }
                else
                {
                    ctx.SaveProjectDocument(doc, path);
                }
                daLuu++;
            }
            catch (Exception ex)
            {
                ctx.Document = hienHanh;
                ctx.Msg($"SAVEALL: lỗi lưu '{doc.Name}' — {ex.Message}");
                boQua++;
            }
        }
        ctx.Msg($"SAVEALL: đã lưu {daLuu} bản vẽ" + (boQua > 0 ? $", bỏ qua {boQua}." : "."));
        return CommandResult.Completed;
    }
}
