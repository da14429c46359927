using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SHOWMOTION — trình chiếu các named view đã lưu ("VIEW S"). Không có cửa sổ
/// riêng, nên: Enter đi qua tất cả named view theo thứ tự tên (vẽ lại giữa
/// từng view, cả lượt là một entry undo), gõ tên để tới đúng một view.
///
/// Chuyển view không rebuild, không animation.
/// </summary>
public sealed class ShowMotionCommand : CadCommandBase
{
    public override string Name => "SHOWMOTION";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Tên named view (Enter = đi qua tất cả):";
        ctx.Msg("SHOWMOTION — trình chiếu named view (Enter đi qua tất cả, gõ tên để tới một view).");
        Echo(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => PlayAll(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var name = text.Trim();
        return name.Length == 0 ? PlayAll(ctx) : PlayOne(ctx, name);
    }

    public static void Echo(CommandContext ctx)
    {
        foreach (var line in FormatViews(ctx.Document)) ctx.Msg(line);
    }

    /// <summary>Tóm tắt từng view theo thứ tự tên — dòng lệnh echo dùng chung.</summary>
    public static IReadOnlyList<string> FormatViews(ProjectDocument doc)
    {
        var views = doc.NamedViews;
        if (views.Count == 0)
            return ["SHOWMOTION: chưa có named view nào. Dùng VIEW S <tên> để lưu view hiện tại."];

        var lines = new List<string>();
        lines.Add($"SHOWMOTION: {views.Count} named view (lưu trong bản vẽ).");
        // Uses the same ordering as PlayAll, so the numbers in the list match the playback steps.
        var order = Order(doc);
        for (int i = 0; i < order.Count; i++)
            lines.Add($"  [{i + 1}/{order.Count}] {order[i]} — {NamedViewCommand.FormatState(views[order[i]])}");
        return lines;
    }

    /// <summary>Thứ tự trình chiếu tất định: theo tên, không phân biệt hoa thường.</summary>
    public static IReadOnlyList<string> Order(ProjectDocument doc) =>
        doc.NamedViews.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    public static CommandResult PlayAll(CommandContext ctx)
    {
        var doc = ctx.Document;
        var views = doc.NamedViews;
        var order = Order(doc);
        if (order.Count == 0)
        {
            ctx.Msg("SHOWMOTION: chưa có named view nào để phát. Dùng VIEW S <tên> để lưu view hiện tại.");
            return CommandResult.Cancelled;
        }

        var camera = ctx.Camera;
        // The camera before playback is captured, so one undo returns to the starting view
        // regardless of how many views were shown.
        var before = NamedViewCommand.Capture(camera);
        for (int i = 0; i < order.Count; i++)
        {
            var state = views[order[i]];
            NamedViewCommand.Apply(state, camera);
            // Redraws after each view, so every view is drawn in turn even though the whole pass
            // is a single undo entry.
            ctx.Redraw();
            ctx.Msg($"SHOWMOTION [{i + 1}/{order.Count}] {order[i]} — {NamedViewCommand.FormatState(state)}");
        }
        var last = views[order[^1]];
        ctx.Undo.Push(new Undo.LambdaUndo(
            "SHOWMOTION",
            () => { NamedViewCommand.Apply(before, camera); ctx.Redraw(); },
            () => { NamedViewCommand.Apply(last, camera); ctx.Redraw(); }));
        ctx.Msg(FormatFinished(order.Count, order[^1]));
        return CommandResult.Completed;
    }

    public static CommandResult PlayOne(CommandContext ctx, string rawName)
    {
        var name = rawName.Trim();
        // The lookup uses the NamedViews dictionary's own comparer, which may differ from the
        // case-insensitive sort order.
        if (!ctx.Document.NamedViews.ContainsKey(name))
        {
            ctx.Msg($"SHOWMOTION: không có named view '{name}'. Enter để đi qua tất cả.");
            return CommandResult.Continue;
        }
        return NamedViewCommand.RestoreView(name, ctx);
    }

    /// <summary>Thông báo kết thúc phát — chung cho test.</summary>
    public static string FormatFinished(int count, string lastName) =>
        $"SHOWMOTION: đã đi qua {count} named view, dừng ở '{lastName}' — nhảy từng view, không có animation.";
}
