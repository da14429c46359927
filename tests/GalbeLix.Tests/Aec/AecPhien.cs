using GalbeLix.Aec.Commands;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Tests.Aec;

/// <summary>Một phiên như MainWindow dựng: lõi rồi Aec đăng ký vào CommandEngine, lệnh chạy qua engine.</summary>
internal sealed class AecPhien
{
    public CommandEngine Engine { get; } = new();
    public ProjectDocument Doc { get; } = ProjectDocument.CreateDefault();
    public List<string> Log { get; } = new();
    public Dictionary<string, string> Files { get; } = new();
    public CommandContext Ctx { get; }

    public AecPhien()
    {
        CommandBootstrap.RegisterCore(Engine);
        AecCommandBootstrap.Register(Engine);
        AecExtendedBootstrap.Register(Engine);
        WallLayerBootstrap.Register(Engine, null);
        Ctx = new CommandContext
        {
            Document = Doc, Settings = new DraftingSettings(), Snap = new SnapEngine(), Undo = new UndoStack(),
            Camera = new Camera2D(), WriteMessage = Log.Add, Commands = Engine,
            ExportTextFile = (path, text) => Files[path] = text,
        };
    }

    /// <summary>Chạy lệnh với dãy trả lời: Vec2 là điểm, "" là Enter, chữ khác là gõ.</summary>
    public AecPhien Run(string lenh, params object[] traLoi)
    {
        Assert.True(Engine.TryStart(lenh, Ctx), lenh);
        foreach (var x in traLoi)
        {
            if (x is Vec2 p) Engine.SubmitPoint(p, Ctx);
            else if (x is "") Engine.SubmitEnter(Ctx);
            else Engine.SubmitText((string)x, Ctx);
        }
        return this;
    }

    public List<T> All<T>() => Doc.ActiveEntities.OfType<T>().ToList();

    public static Vec2 P(double x, double y) => new(x, y);

    /// <summary>Bốn tường kín một phòng 5000×4000.</summary>
    public AecPhien Phong() => Run("WALL", P(0, 0), P(5000, 0), P(5000, 4000), P(0, 4000), P(0, 0), "");
}
