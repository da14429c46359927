using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Base cho các lệnh Express đã được backport nhưng chưa có engine ZalleTia thật.</summary>
public abstract class ExpressUnavailableCommand : CadCommandBase
{
    /// <summary>
    /// Each entry is printed on its own message line when the command starts.
    /// </summary>
    protected abstract IReadOnlyList<string> Reason { get; }

    public override void Start(CommandContext ctx)
    {
        foreach (var line in Reason)
        {
            ctx.Msg(line);
        }

        // An empty prompt plus every handler returning Completed means any input ends the command
        // right after the message.
        Prompt = "";
    }

    /// <summary>
    /// Enter, text and points are all accepted only to close the command. None of them change the
    /// document.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) => CommandResult.Completed;
}

/// <summary>ALIGNSPACE — Express: căn paper space vào model space viewport.</summary>
public sealed class AlignSpaceCommand : ExpressUnavailableCommand
{
    public override string Name => "ALIGNSPACE";

    /// <summary>
    /// The command only reports that it is unavailable, giving the reason and the commands to use
    /// instead.
    /// </summary>
    protected override IReadOnlyList<string> Reason =>
    [
        "ALIGNSPACE: cần viewport layout paper space thật (mỗi viewport có view model riêng được render).",
        "ZalleTia chỉ lưu PaperViewportStub nên không căn được model theo paper — dùng MOVE/ROTATE/ALIGN trong model space.",
    ];
}

/// <summary>VPSYNC — Express: đồng bộ view của viewports.</summary>
public sealed class VpSyncCommand : ExpressUnavailableCommand
{
    public override string Name => "VPSYNC";

    /// <summary>
    /// This is a report-only command: it names the missing viewport rendering and the commands to
    /// use instead.
    /// </summary>
    protected override IReadOnlyList<string> Reason =>
    [
        "VPSYNC: cần viewport layout paper space thật để đồng bộ view/UCS từ viewport chuẩn sang các viewport khác.",
        "ZalleTia chỉ lưu PaperViewportStub, chưa render model trong từng viewport — dùng LAYOUT/MVIEW rồi ZOOM trong model space.",
    ];
}

/// <summary>VBAIDE — Express: mở VBA IDE. ZalleTia không có VBA engine.</summary>
public sealed class VbaIdeCommand : ExpressUnavailableCommand
{
    public override string Name => "VBAIDE";

    /// <summary>
    /// It prints the reason there is no IDE and suggests scripts or C# instead.
    /// </summary>
    protected override IReadOnlyList<string> Reason =>
    [
        "VBAIDE: ZalleTia không có engine VBA nên không có IDE nào để mở.",
        "Dùng SCRIPT (.scr) để chạy chuỗi lệnh, hoặc mở rộng bằng C# trong GalbeLix.Core.",
    ];
}

/// <summary>VLIDE — Express: mở Visual LISP IDE. ZalleTia không có LISP interpreter.</summary>
public sealed class VlIdeCommand : ExpressUnavailableCommand
{
    public override string Name => "VLIDE";

    /// <summary>
    /// It prints the reason there is no LISP editor and suggests scripts or C# instead.
    /// </summary>
    protected override IReadOnlyList<string> Reason =>
    [
        "VLIDE: ZalleTia không có thông dịch RennobexLISP nên không có trình soạn thảo LISP.",
        "Dùng SCRIPT (.scr) cho tự động hoá theo lệnh, hoặc viết lệnh mới bằng C# trong GalbeLix.Core.",
    ];
}
