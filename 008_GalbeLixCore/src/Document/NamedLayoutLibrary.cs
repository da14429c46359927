using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Document;

/// <summary>
/// Thư viện layout giấy do người dùng tạo, lưu trên
/// <see cref="ProjectDocument.NamedLayouts"/>. Tên layout không phân biệt
/// hoa thường; tên <c>Model</c> là dành riêng cho không gian mô hình khi
/// resolve theo tên.
///
/// <para>
/// Mỗi tính năng LAYOUT (New / Set / Del / Rename / Move) trong CAD gốc
/// đều liên quan đến <see cref="PaperViewportStub"/> của layout tương ứng.
/// Lib này gom phần tác vụ dữ liệu để <c>CommandRouter</c> chỉ việc parse
/// argline & in dòng lịch sử.
/// </para>
/// </summary>
public static class NamedLayoutLibrary
{
    /// <summary>Tên layout mô hình (case-insensitive).</summary>
    public const string ModelLayoutName = "Model";

    /// <summary>Khi nào một tên layout được coi là Model space?</summary>
    public static bool IsModelLayout(string name)
        => name.Equals(ModelLayoutName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lưu viewports hiện tại của doc vào layout trùng tên đang active (nếu
    /// là named layout) trước khi switch — đảm bảo carrying-over user config
    /// giữa các layout.
    /// </summary>
    public static bool CommitCurrent(ProjectDocument doc)
    {
        // A null layout name is treated as empty, so a document with no current layout commits
        // nothing.
        var cur = doc.CurrentLayoutName?.Trim() ?? "";
        if (string.IsNullOrEmpty(cur) || IsModelLayout(cur)) return false;
        if (!doc.NamedLayouts.ContainsKey(cur)) return false;
        // Stores copies, not the live list, so later edits to the active viewports do not leak
        // into the saved layout until the next commit.
        doc.NamedLayouts[cur] = CloneList(doc.PaperViewports);
        return true;
    }

    /// <summary>
    /// CAD-style LAYOUT <c>New</c>. Tạo layout mới với viewports rỗng (đúng
    /// AutoCAD: layout mới không kế thừa viewport; thêm bằng MVIEW).
    /// Hiện hành sẽ được commit trước; layout mới KHÔNG được tự set làm
    /// hiện hành — command <c>Set</c> riêng (cùng với MVIEW auto switch).
    /// </summary>
    public static bool Create(ProjectDocument doc, string name)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name) || IsModelLayout(name)) return false;
        if (doc.NamedLayouts.ContainsKey(name)) return false;

        // Commit happens before adding the new key so the active layout's edits are saved even
        // though the new layout is not made current.
        CommitCurrent(doc);
        doc.NamedLayouts[name] = new List<PaperViewportStub>();
        return true;
    }

    /// <summary>
    /// CAD-style LAYOUT <c>Set</c>. Chuyển layout active sang <paramref name="name"/>.
    /// Commit current viewports vào map trước; rồi load viewports của target.
    /// Trả về true nếu chuyển được (Model hoặc layout có sẵn), false
    /// nếu tên rỗng hoặc layout không tồn tại.
    /// </summary>
    public static bool Set(ProjectDocument doc, string name, out bool switchedToModel)
    {
        name = name.Trim();
        switchedToModel = false;
        if (string.IsNullOrEmpty(name)) return false;

        // Commit before the target lookup: even when the target does not exist and false is
        // returned, the current viewports have already been written back.
        CommitCurrent(doc);

        if (IsModelLayout(name))
        {
            doc.CurrentLayoutName = ModelLayoutName;
            // Model space carries no paper viewports; the named layout's copy was saved by the
            // commit just above.
            doc.PaperViewports.Clear();
            switchedToModel = true;
            return true;
        }

        if (!doc.NamedLayouts.TryGetValue(name, out var stored))
        {
            return false;
        }

        doc.PaperViewports.Clear();
        // Loads copies so editing the active viewports cannot alter the stored layout until it is
        // committed again.
        foreach (var v in CloneList(stored)) doc.PaperViewports.Add(v);
        doc.CurrentLayoutName = name;
        return true;
    }

    /// <summary>
    /// CAD-style LAYOUT <c>Del</c>. Xoá layout khỏi map và tách các đối tượng
    /// đang thuộc layout đó.
    /// Trả về true nếu xoá được; false nếu name không tồn tại hoặc là Model.
    /// </summary>
    public static bool Delete(ProjectDocument doc, string name)
        => Delete(doc, name, out _);

    /// <summary>
    /// Bản có <see cref="ReferenceDetach"/> cho Undo: sau khi xoá layout khỏi map,
    /// gỡ các đối tượng đang thuộc tab đó (theo từng construct) và trả về
    /// phần detach để có thể khôi phục.
    /// </summary>
    public static bool Delete(
        ProjectDocument doc,
        string name,
        out List<(Construct Construct, List<Entity> Entities, ReferenceDetach Detach)> daBo)
    {
        daBo = new List<(Construct, List<Entity>, ReferenceDetach)>();
        name = name.Trim();
        if (string.IsNullOrEmpty(name) || IsModelLayout(name)) return false;
        // Remove succeeding is the existence check; nothing is detached for a name that was not in
        // the map.
        if (!doc.NamedLayouts.Remove(name)) return false;

        foreach (var bo in DoiTuongCuaToTheoTang(doc, name))
        {
            // Each detach result is kept with its construct and entity list so Undo can put the
            // same entities back where they were.
            daBo.Add((bo.Construct, bo.Entities, doc.RemoveEntitiesIn(bo.Construct, bo.Entities)));
        }

        return true;
    }

    /// <summary>Tất cả entity (trong mọi construct) đang hiển thị ở tab/layout giấy có tên <paramref name="name"/>.</summary>
    public static IEnumerable<Entity> DoiTuongCuaTo(ProjectDocument doc, string name)
        => doc.Constructs.SelectMany(c => c.Entities).Where(e => LaCuaTo(e, name));

    /// <summary>
    /// Groups by construct and drops constructs with no matching entities, so callers never get
    /// empty groups.
    /// </summary>
    public static List<(Construct Construct, List<Entity> Entities)> DoiTuongCuaToTheoTang(
        ProjectDocument doc, string name)
        => doc.Constructs
            .Select(c => (Construct: c, Entities: c.Entities.Where(e => LaCuaTo(e, name)).ToList()))
            .Where(x => x.Entities.Count > 0)
            .ToList();

    /// <summary>
    /// Entities with no PaperLayout never match, whatever the name.
    /// </summary>
    private static bool LaCuaTo(Entity e, string name)
        => e.PaperLayout != null && e.PaperLayout.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CAD-style LAYOUT <c>Rename</c>. Đổi tên layout key; cập nhật CurrentLayoutName
    /// nếu trùng. Tên layout hiện hành nếu Model thì luôn giữ tên "Model"
    /// (không cho rename Model). Trả về true ở trường hợp thành công.
    /// </summary>
    public static bool Rename(ProjectDocument doc, string oldName, string newName)
    {
        oldName = oldName.Trim();
        newName = newName.Trim();
        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return false;
        if (IsModelLayout(oldName) || IsModelLayout(newName)) return false;

        var wasPresent = doc.NamedLayouts.TryGetValue(oldName, out var carried);
        if (!wasPresent) return false;
        // A rename that only changes letter case finds its own key under the case-insensitive
        // comparer; that case must still be allowed.
        if (doc.NamedLayouts.ContainsKey(newName) &&
            !oldName.Equals(newName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Remove first, then add: for a case-only rename the re-insert then stores the new
        // spelling of the key.
        doc.NamedLayouts.Remove(oldName);
        doc.NamedLayouts[newName] = carried!;

        if (string.Equals(doc.CurrentLayoutName, oldName, StringComparison.OrdinalIgnoreCase))
            doc.CurrentLayoutName = newName;
        // Đối tượng gán PaperLayout = tên tab ⇒ phải đồng bộ theo tên mới.
        foreach (var ent in DoiTuongCuaTo(doc, oldName).ToList()) ent.PaperLayout = newName;
        return true;
    }

    /// <summary>
    /// CAD-style LAYOUT <c>Move</c>. Đổi vị trí layout trong tab strip
    /// (sang trái hoặc phải). Trả về true khi thành công (layout tồn tại,
    /// không phải Model & vị trí mới nằm trong phạm vi).
    /// </summary>
    public static bool Move(ProjectDocument doc, string name, int delta)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name) || IsModelLayout(name)) return false;
        if (delta == 0) return false;
        if (!doc.NamedLayouts.ContainsKey(name)) return false;

        // Dictionary giữ insertion order, nên rebuild theo thứ tự mới.
        var names = doc.NamedLayouts.Keys.ToList();
        // The lookup ignores case, so the typed name may differ in case from the stored key.
        var idx = names.FindIndex(k =>
            k.Equals(name, StringComparison.OrdinalIgnoreCase));
        var target = idx + delta;
        // Moving past either end fails rather than clamping; for example idx 0 with delta -1 gives
        // target -1.
        if (idx < 0 || target < 0 || target >= names.Count) return false;

        (names[idx], names[target]) = (names[target], names[idx]);
        // Keeps the case-insensitive comparer so the rebuilt order does not change how names are
        // looked up.
        var rebuilt = names.ToDictionary(
            k => k,
            k => doc.NamedLayouts[k],
            StringComparer.OrdinalIgnoreCase);
        // Clear and refill the same dictionary instead of replacing it, so anyone holding a
        // reference to it sees the new order.
        doc.NamedLayouts.Clear();
        foreach (var (k, v) in rebuilt) doc.NamedLayouts[k] = v;
        return true;
    }

    /// <summary>Tất cả tên layout hiển thị trên strip (Model + các layout do user tạo).</summary>
    public static IEnumerable<string> Names(ProjectDocument doc)
    {
        yield return ModelLayoutName;
        // The strip follows the map's stored order, so the order set by Move shows here.
        foreach (var n in doc.NamedLayouts.Keys)
            yield return n;
    }

    /// <summary>
    /// Tên layout liền kề (cùng tập Names, wrap-around). Dùng cho phím tắt
    /// Ctrl+PageUp/PageDown bám đúng thứ tự tab strip.
    /// </summary>
    public static string Neighbor(ProjectDocument doc, string current, int delta)
    {
        var names = Names(doc).ToList();
        if (names.Count == 0) return ModelLayoutName;
        var idx = names.FindIndex(n =>
            n.Equals(current, StringComparison.OrdinalIgnoreCase));
        // An unknown current name counts as Model (index 0).
        if (idx < 0) idx = 0;
        // The double modulo turns a negative delta into a forward step: with 4 names, delta -1
        // gives (-1 % 4 + 4) % 4 = 3.
        var next = (idx + (delta % names.Count + names.Count) % names.Count) % names.Count;
        return names[next];
    }

    /// <summary>Số viewport của một layout (cho bubble taskbar / debug).</summary>
    public static int ViewportCount(ProjectDocument doc, string name)
    {
        // Model has no stored viewports, even if a key spelled like Model is in the map.
        if (IsModelLayout(name)) return 0;
        if (!doc.NamedLayouts.TryGetValue(name, out var vps)) return 0;
        return vps.Count;
    }

    private static List<PaperViewportStub> CloneList(IEnumerable<PaperViewportStub> source)
        => source.Select(v => v.Copy()).ToList();
}
