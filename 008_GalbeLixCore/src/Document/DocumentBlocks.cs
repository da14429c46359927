using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>Helper thao tác với Block definition trên ProjectDocument.</summary>
public static class DocumentBlocks
{
    /// <summary>Tất cả entity trong toàn dự án (mọi construct).</summary>
    public static IEnumerable<Entity> AllEntities(ProjectDocument doc) =>
        doc.Constructs.SelectMany(c => c.Entities);


    /// <summary>
    /// Thu thập tên khối CẦN KHI IN: khối được trỏ tới, cộng tên những khối lồng
    /// vào nhau bên trong định nghĩa của chúng.
    /// </summary>
    public static HashSet<string> CollectReferencedBlockNames(ProjectDocument doc)
    {
        // Block names are compared case-insensitively here, matching the lookups and comparisons
        // used in rename and unused-block detection.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var danhSachCho = new Queue<string>();

        // VẬT TỰ VẼ MANG TÊN KHỐI là tham chiếu như mọi <c>CadBlockReference</c>.
        foreach (var tenKhoi in TenKhoiDuocTro(AllEntities(doc)))
        {
            if (referenced.Add(tenKhoi))
                danhSachCho.Enqueue(tenKhoi);
        }

        // Một vòng mở rộng: mỗi khối đã thấy bị soi một lần, mỗi khối phát hiện thêm
        // được đẩy vào hàng chờ đúng một lần — nên chu trình (A chèn B, B chèn A) hay
        // tự chèn mình thì chỉ tốn hữu hạn bước chứ không lặp.
        while (danhSachCho.Count > 0)
        {
            var tenKhoi = danhSachCho.Dequeue();
            // A name that has no definition stays in the result but has nothing to expand, so it
            // ends the walk for that branch.
            if (!doc.Blocks.TryGetValue(tenKhoi, out var dinhNghia)) continue;

            foreach (var tenLong in TenKhoiDuocTro(dinhNghia.Entities))
            {
                if (referenced.Add(tenLong))
                    danhSachCho.Enqueue(tenLong);
            }
        }

        return referenced;
    }

    /// <summary>Tên khối mà một lượt các vật trỏ tới — dùng chung cho thu khối tham chiếu và bộ dọn khối rỗng.</summary>
    public static IEnumerable<string> TenKhoiDuocTro(IEnumerable<Entity> vat)
    {
        foreach (var entity in vat)
        {
            var ten = entity switch
            {
                CadBlockReference r => r.BlockName,
                IHinhTuKhoi h => h.KhoiKyHieu,
                _ => null,
            };
            // Null or whitespace names are skipped, so an empty BlockName is never counted as a
            // reference.
            if (!string.IsNullOrWhiteSpace(ten)) yield return ten!;
        }
    }

    /// <summary>Tên khối định nghĩa có trong tài liệu nhưng chưa bị chỗ chèn nào trỏ tới — cọc sót từ lượt chèn hỏng hoặc chỗ chèn bị xoá rồi.</summary>
    public static List<string> FindUnusedBlockNames(ProjectDocument doc)
    {
        // Nested use counts too: a block inserted only inside another used block is not reported
        // as unused.
        var referenced = CollectReferencedBlockNames(doc);
        return doc.Blocks.Keys
            .Where(name => !referenced.Contains(name))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
