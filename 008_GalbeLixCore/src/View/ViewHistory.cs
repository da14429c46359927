namespace GalbeLix.Core.View;

/// <summary>
/// LIFO stack camera snapshots, max 20 mục, drop oldest khi đẩy mục thứ 21.
/// Auto-trim + dedup approximate: nearly-equal snapshot không được push.
/// </summary>
public sealed class ViewHistory
{
    public const int Max = 20;
    private readonly List<CameraSnapshot> _items = new();

    /// <summary>Số mục trong stack.</summary>
    public int Count => _items.Count;

    /// <summary>
    /// Lưu snapshot hiện tại của camera trước khi caller thay đổi view.
    /// Bỏ qua nếu mục gần nhất ≈ current (tránh push thừa khi zoom 1 px nhỏ, hoặc click chuột không thực sự pan).
    /// </summary>
    public void Remember(Camera2D cam)
    {
        var snap = CameraSnapshot.From(cam);
        // Only the top item is compared; an equal snapshot deeper in the stack can still be
        // pushed.
        if (_items.Count > 0 && _items[^1].NearlyEquals(snap)) return;
        _items.Add(snap);
        // Trimming after the add keeps Count at or below Max by dropping the oldest item.
        if (_items.Count > Max) _items.RemoveAt(0);
    }

    /// <summary>Pop snapshot gần nhất, apply vào camera. Trả false khi rỗng.</summary>
    public bool TryRestore(Camera2D cam)
    {
        if (_items.Count == 0) return false;
        var snap = _items[^1];
        // The item is removed before it is applied, and the current view is not pushed, so there
        // is no redo.
        _items.RemoveAt(_items.Count - 1);
        snap.Apply(cam);
        return true;
    }

    /// <summary>Thay toàn bộ stack bằng bản sao các mục của <paramref name="other"/>.</summary>
    public void ReplaceFrom(ViewHistory other)
    {
        _items.Clear();
        // Snapshots are value structs, so the two histories share no list and no entries.
        _items.AddRange(other._items);
    }
}
