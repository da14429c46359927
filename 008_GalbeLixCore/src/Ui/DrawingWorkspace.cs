using GalbeLix.Core.Document;

namespace GalbeLix.Core.Ui;

/// <summary>
/// Các tab bản vẽ đang mở (kể cả tab Start) và tab đang hoạt động.
/// </summary>
public sealed class DrawingWorkspace
{
    private readonly List<DrawingSession> _sessions = new();

    public IReadOnlyList<DrawingSession> Sessions => _sessions;
    public DrawingSession? Active { get; private set; }

    /// <summary>Thêm một tab (ở cuối) và làm nó hoạt động.</summary>
    public DrawingSession Add(DrawingSession session)
    {
        _sessions.Add(session);
        Active = session;
        return session;
    }

    public DrawingSession? Find(Guid id) => _sessions.FirstOrDefault(s => s.Id == id);

    public bool Activate(Guid id)
    {
        if (Find(id) is not { } s) return false;
        Active = s;
        return true;
    }

    /// <summary>Đóng tab; tab đang hoạt động đóng thì tab kế bên (bên phải, hết thì bên trái) lên thay.</summary>
    public bool Close(Guid id)
    {
        int i = _sessions.FindIndex(s => s.Id == id);
        if (i < 0) return false;
        _sessions.RemoveAt(i);
        if (Active?.Id == id)
            Active = _sessions.Count == 0 ? null : _sessions[Math.Min(i, _sessions.Count - 1)];
        return true;
    }

    /// <summary>Tab kế tiếp (buoc = +1) hoặc trước đó (-1), vòng quanh; trả tab mới hoạt động.</summary>
    public DrawingSession? Cycle(int buoc)
    {
        if (_sessions.Count == 0) return null;
        int i = Active is null ? 0 : _sessions.IndexOf(Active);
        int n = _sessions.Count;
        Active = _sessions[((i + buoc) % n + n) % n];
        return Active;
    }

    /// <summary>Dời tab sang vị trí mới (kéo thả tab).</summary>
    public void Move(Guid id, int viTriMoi)
    {
        int i = _sessions.FindIndex(s => s.Id == id);
        if (i < 0) return;
        var s = _sessions[i];
        _sessions.RemoveAt(i);
        _sessions.Insert(Math.Clamp(viTriMoi, 0, _sessions.Count), s);
    }

    /// <summary>Tên bản vẽ mới chưa trùng tab nào: Drawing1, Drawing2, ...</summary>
    public string NextDrawingName(string prefix)
    {
        for (int n = 1; ; n++)
        {
            var ten = prefix + n;
            if (!_sessions.Any(s => string.Equals(s.Document?.Name, ten, StringComparison.OrdinalIgnoreCase)))
                return ten;
        }
    }

    /// <summary>Các bản vẽ đang mở (không kể tab Start).</summary>
    public IReadOnlyList<ProjectDocument> OpenDocuments()
        => _sessions.Where(s => !s.IsStartTab && s.Document is not null).Select(s => s.Document!).ToList();
}
