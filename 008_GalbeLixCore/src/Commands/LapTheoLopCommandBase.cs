using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Cơ sở cho các lệnh đổi thuộc tính lớp của nhiều đối tượng.
///
/// Gọi không cần chọn trước: hỏi từng lớp một — gõ tên lớp trực tiếp, hoặc bấm một vật
/// để lấy lớp của nó — rồi tới lớp kế tiếp, cho tới Enter.
///
/// Lớp nào đã được làm thì tự bỏ qua, không hỏi lại. Lớp hiện hành không được đụng tới mà
/// không hỏi trước, và Enter ở câu hỏi đó được hiểu là không đồng ý.
/// </summary>
public abstract class LapTheoLopCommandBase : CadCommandBase
{
    private enum Buoc { Chon, XacNhanHienHanh }

    private Buoc _buoc;
    private Layer? _choXacNhan;
    /// <summary>Ngăn xếp để U lui được từng lớp, lùi được nhiều bước, không chỉ một.</summary>
    private readonly Stack<Layer> _daLam = new();

    /// <summary>Động từ trong câu hỏi, ví dụ "hiện" trong "Bấm vật trên lớp cần hiện".</summary>
    protected abstract string DongTu { get; }

    protected abstract bool DaLam(Layer layer);
    protected abstract void LamTrenLop(Layer layer, CommandContext ctx);

    /// <summary>True để hỏi lại trước khi đụng tới lớp hiện hành, false để từ chối luôn.</summary>
    protected abstract bool HoiLaiKhiHienHanh { get; }

    private string CauChon =>
        $"Bấm vật trên lớp cần {DongTu}, hoặc gõ tên lớp, hoặc [S=cài đặt/U=hoàn tác] (Enter để xong):";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.Chon;
        _choXacNhan = null;
        _daLam.Clear();
        Prompt = CauChon;
        ctx.Msg($"{Name} — {DongTu} lớp của vật được bấm, lặp tới Enter");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.Chon)
            return CommandResult.Continue;

        // Only layers that are on and unlocked can be picked; others must be typed by name.
        var layer = LayerVisibilityCommands.PickLayer(ctx, point);
        if (layer == null)
        {
            ctx.Msg($"{Name}: không trúng vật nào — bấm lại, hoặc Enter để xong.");
            return CommandResult.Continue;
        }

        return XuLyLop(layer, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Empty text is treated as Enter, which also answers No at the current-layer question.
        if (input.Length == 0)
            return OnEnter(ctx);

        if (_buoc == Buoc.XacNhanHienHanh)
        {
            string dapAn = input.ToUpperInvariant();
            // Only Y or YES count as agreement; any other text declines.
            bool co = dapAn == "Y" || dapAn == "YES";
            return XacNhan(co, ctx);
        }

        switch (input.ToUpperInvariant())
        {
            case "U":
            case "UNDO":
                return LuiMotLop(ctx);

            case "S":
            case "SETTINGS":
                ctx.Msg($"{Name}: ZalleTia có một khung nhìn mô hình và không lồng lớp theo khối — không có cài đặt nào để đổi.");
                return CommandResult.Continue;
        }

        var layer = ctx.Document.Layers.FirstOrDefault(
            l => string.Equals(l.Name, input, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            ctx.Msg($"{Name}: không thấy layer '{input}'.");
            return CommandResult.Continue;
        }

        return XuLyLop(layer, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc == Buoc.XacNhanHienHanh)
            return XacNhan(false, ctx);

        return CommandResult.Completed;
    }

    /// <summary>Lớp của một vật vừa bấm, hoặc vừa gõ tên: bỏ qua nếu làm rồi, hỏi nếu là lớp hiện hành, làm nếu được.</summary>
    private CommandResult XuLyLop(Layer layer, CommandContext ctx)
    {
        // The current-layer check is skipped for a layer already done, so it falls through to the
        // already-done message.
        if (layer.Id == ctx.Document.CurrentLayerId && !DaLam(layer))
        {
            if (!HoiLaiKhiHienHanh)
            {
                ctx.Msg($"{Name}: lớp '{layer.Name}' đang là lớp hiện hành — không {DongTu} được.");
                return CommandResult.Continue;
            }

            _choXacNhan = layer;
            _buoc = Buoc.XacNhanHienHanh;
            Prompt = $"Lớp '{layer.Name}' đang là lớp hiện hành. Vẫn {DongTu}? [Y=có/N=không] <N>:";
            return CommandResult.Continue;
        }

        Lam(layer, ctx);
        return CommandResult.Continue;
    }

    /// <summary>Trả lời sau câu "lớp hiện hành": có thì làm, không hoặc Enter thì quay về.</summary>
    private CommandResult XacNhan(bool co, CommandContext ctx)
    {
        var layer = _choXacNhan;
        _choXacNhan = null;
        _buoc = Buoc.Chon;
        Prompt = CauChon;

        if (co && layer != null)
            Lam(layer, ctx);
        else
            ctx.Msg($"{Name}: giữ nguyên lớp hiện hành.");

        return CommandResult.Continue;
    }

    /// <summary>Làm trên một lớp và nhớ lại để U lui được.</summary>
    private void Lam(Layer layer, CommandContext ctx)
    {
        // Already-done layers push nothing, keeping one stack entry per undo entry.
        if (DaLam(layer))
        {
            ctx.Msg($"{Name}: lớp '{layer.Name}' đã {DongTu} rồi.");
            return;
        }

        LamTrenLop(layer, ctx);
        // Pushed only after LamTrenLop, so a layer is recorded only once its change has been made.
        _daLam.Push(layer);
    }

    /// <summary>
    /// U lui đúng một lớp vừa chỉnh, rồi hỏi tiếp lớp nào.
    ///
    /// Không dùng ctx.UndoCommand(): nó lui thẳng cả lệnh, trong khi đây là vòng lặp hỏi-tiếp-nhiều-bước,
    /// bấm U một lần phải chỉ bỏ lớp cuối của nó. Vì vậy mỗi lần LamTrenLop
    /// phải đẩy đúng một mục Undo, nhiều mục thì một lần U ở đây sẽ chừa dang dở mà khó phát hiện.
    /// Thay đổi lớp còn vào LayerStateHistory, nên phải lui cả nó.
    /// </summary>
    private CommandResult LuiMotLop(CommandContext ctx)
    {
        if (_daLam.Count == 0)
        {
            ctx.Msg($"{Name}: chưa có gì để hoàn tác.");
            return CommandResult.Continue;
        }

        var layer = _daLam.Pop();
        // This assumes the newest undo entry belongs to this layer; any other entry pushed in
        // between would be undone instead.
        ctx.Undo.Undo();
        LayerStateHistory.Pop(ctx.Document);
        ctx.Msg($"{Name}: đã hoàn tác lớp '{layer.Name}'.");
        ctx.Redraw();
        return CommandResult.Continue;
    }
}
