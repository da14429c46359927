using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Tests.Commands;

/// <summary>Một phiên lệnh như MainWindow.RebuildContext dựng: lõi đăng ký vào CommandEngine, lệnh chạy qua engine.</summary>
internal sealed class LenhPhien
{
    public CommandEngine Engine { get; } = new();
    public List<string> Log { get; } = new();
    public CommandContext Ctx { get; }
    public ProjectDocument Doc => Ctx.Document;

    /// <summary>Các lần gọi bộ lưu / bộ xuất mà App nối vào (SaveProjectAs, DxfExport, PdfExport, PlotExport): (tên, đường dẫn).</summary>
    public List<(string Hook, string Path)> Ghi { get; } = new();

    /// <param name="docBanVe">Bộ đọc bản vẽ đối chiếu mà App nối vào DocBanVeSoSanh (ở App là bộ đọc của IO).</param>
    public LenhPhien(Func<string, ProjectDocument>? docBanVe = null)
    {
        CommandBootstrap.RegisterCore(Engine);
        Ctx = new CommandContext
        {
            Document = ProjectDocument.CreateDefault(), Settings = new DraftingSettings(), Snap = new SnapEngine(),
            Undo = new UndoStack(), Camera = new Camera2D(), WriteMessage = Log.Add, Commands = Engine,
            DocBanVeSoSanh = docBanVe,
            SaveProjectAs = p => Ghi.Add(("save", p)), DxfExport = p => Ghi.Add(("dxf", p)),
            PdfExport = p => Ghi.Add(("pdf", p)), PlotExport = p => Ghi.Add(("svg", p)),
        };
    }

    /// <summary>Chạy lệnh với dãy trả lời: Vec2 là điểm, "" là Enter, chữ khác là gõ.</summary>
    public LenhPhien Run(string lenh, params object[] traLoi)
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

    /// <summary>Ghi các dòng ra một tệp .scr tạm rồi chạy như SCRIPT chạy.</summary>
    public LenhPhien Script(params string[] dong)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, "t.scr");
        File.WriteAllLines(path, dong);
        ScriptCommand.ApplyScript(Ctx, path);
        return this;
    }

    public List<T> All<T>() => Doc.ActiveEntities.OfType<T>().ToList();

    public T One<T>() => Assert.Single(All<T>());

    public bool Said(string s) => Log.Any(l => l.Contains(s, StringComparison.OrdinalIgnoreCase));

    public static Vec2 P(double x, double y) => new(x, y);
}
