/*
 * Runs an interactive editor for a document's five drawing properties (Title, Subject, Author,
 * Keywords, Comments). Start copies the document's properties into a before snapshot and a working
 * copy. Menu input then either picks one field for a single edit or, on Enter or blank text, walks
 * all five fields in order. Every edit lands only on the working copy. When editing ends,
 * ApplyProperties compares the two copies, writes the working values to the document only if
 * something changed, and pushes an undo entry that swaps the snapshots. The public static helpers
 * for parsing, formatting and field access work without a running command.
 */
using System.Collections.Generic;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DWGPROPS — đặt thuộc tính bản vẽ (Title, Subject, Author, Keywords, Comments).
/// Lưu trên <see cref="ProjectDocument.DrawingProperties"/>; có thể hoàn tác qua <see cref="LambdaUndo"/>.
/// </summary>
public sealed class DwgPropsCommand : CadCommandBase
{
    /// <summary>
    /// TryNextField steps through these in the order listed, from Title to Comments.
    /// </summary>
    public enum PropField
    {
        Title,
        Subject,
        Author,
        Keywords,
        Comments
    }

    /// <summary>
    /// Menu waits for a field key; Value edits one chosen field and finishes after one answer;
    /// Sequential steps through every field.
    /// </summary>
    private enum Step
    {
        Menu,
        Value,
        Sequential
    }

    /// <summary>
    /// Working copy that receives every edit; the document's own properties stay untouched until
    /// Finish.
    /// </summary>
    private DrawingProperties _working = new();
    /// <summary>
    /// Snapshot taken at Start; it is the undo target and the baseline for the no-change check.
    /// </summary>
    private DrawingProperties _before = new();
    private Step _step = Step.Menu;
    private PropField _field = PropField.Title;
    private bool _sequential;

    public override string Name => "DWGPROPS";

    /// <summary>Bắt đầu: echo giá trị hiện tại và prompt menu T/S/A/K/C.</summary>
    public override void Start(CommandContext ctx)
    {
        // Resets any state left from an earlier run of this instance so input always begins at the
        // menu.
        _step = Step.Menu;
        _sequential = false;
        _field = PropField.Title;
        // EnsureProperties attaches an empty properties object to the document if it has none. The
        // two clones must be separate objects, or edits to _working would also change _before and
        // the change check would always find equal values.
        _before = EnsureProperties(ctx.Document).Clone();
        _working = _before.Clone();
        EchoCurrent(ctx);
        Prompt = MenuPrompt();
    }

    /// <summary>Enter ở menu = nhập tuần tự tất cả trường; ở trường nhập = chấp nhận giá trị hiện tại.</summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter means "keep the current value". At the menu it starts sequential entry, in a
        // single-field edit it applies, and in sequential mode it moves to the next field.
        switch (_step)
        {
            case Step.Menu:
                BeginSequential(ctx);
                return CommandResult.Continue;
            case Step.Value:
                // Nothing is written to _working, so the chosen field keeps its value and Finish
                // reports no change.
                return Finish(ctx);
            case Step.Sequential:
                return AdvanceSequential(ctx, keepCurrent: true);
            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>Nhận phím tắt / giá trị chuỗi tùy theo bước hiện tại.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty. In the Value and Sequential steps the text is stored
        // untrimmed, so empty or whitespace text replaces the field, unlike Enter, which keeps it.
        var t = text ?? "";
        switch (_step)
        {
            case Step.Menu:
                // Blank text at the menu behaves the same as Enter.
                if (string.IsNullOrWhiteSpace(t))
                {
                    BeginSequential(ctx);
                    return CommandResult.Continue;
                }

                if (!TryParseFieldKey(t, out var field))
                {
                    // An unrecognised key leaves the step at Menu so the user can try again.
                    ctx.Msg("DWGPROPS: chọn T/S/A/K/C hoặc Enter để nhập tuần tự.");
                    return CommandResult.Continue;
                }

                BeginValue(ctx, field, sequential: false);
                return CommandResult.Continue;

            case Step.Value:
                // Example: menu key "T" followed by the text "Draft" sets Title on the working
                // copy and ends the command at once through Finish.
                SetField(_working, _field, t);
                return Finish(ctx);

            case Step.Sequential:
                // The typed value replaces the current field before the prompt advances; after
                // Comments the command finishes.
                SetField(_working, _field, t);
                return AdvanceSequential(ctx, keepCurrent: false);

            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Sequential entry always starts at Title, and each prompt shows the field's working value as
    /// the default in angle brackets.
    /// </summary>
    private void BeginSequential(CommandContext ctx)
    {
        _sequential = true;
        _step = Step.Sequential;
        _field = PropField.Title;
        Prompt = FieldPrompt(_field, _working);
        ctx.Msg("DWGPROPS: nhập tuần tự (Enter = giữ nguyên).");
    }

    /// <summary>
    /// With sequential false the step becomes Value, so the next answer ends the command.
    /// </summary>
    private void BeginValue(CommandContext ctx, PropField field, bool sequential)
    {
        _sequential = sequential;
        _step = sequential ? Step.Sequential : Step.Value;
        _field = field;
        Prompt = FieldPrompt(field, _working);
    }

    private CommandResult AdvanceSequential(CommandContext ctx, bool keepCurrent)
    {
        // TryNextField returns false only for Comments, so the answer for the fifth field (Title,
        // Subject, Author, Keywords, Comments) leads to Finish.
        if (!TryNextField(_field, out var next))
            return Finish(ctx);

        _field = next;
        Prompt = FieldPrompt(_field, _working);
        return CommandResult.Continue;
    }

    /// <summary>
    /// Every completion path passes the Start snapshot and the working copy to ApplyProperties.
    /// </summary>
    private CommandResult Finish(CommandContext ctx)
    {
        return ApplyProperties(ctx, _before, _working);
    }

    /// <summary>Đảm bảo tồn tại đối tượng thuộc tính trên tài liệu.</summary>
    public static DrawingProperties EnsureProperties(ProjectDocument doc)
    {
        // The properties object is created on demand, so any caller, including the read-only echo,
        // may change the document by attaching an empty object.
        doc.DrawingProperties ??= new DrawingProperties();
        return doc.DrawingProperties;
    }

    /// <summary>Echo năm trường như AutoCAD (Title, Subject, Author, Keywords, Comments).</summary>
    public static void EchoCurrent(CommandContext ctx)
    {
        var p = EnsureProperties(ctx.Document);
        ctx.Msg("DWGPROPS — thuộc tính bản vẽ hiện tại:");
        foreach (var line in FormatSummaryLines(p))
            ctx.Msg(line);
    }

    /// <summary>Áp dụng thuộc tính mới và đăng ký hoàn tác; không đổi thì chỉ echo tóm tắt.</summary>
    public static CommandResult ApplyProperties(
        CommandContext ctx,
        DrawingProperties before,
        DrawingProperties after)
    {
        // The undo closures below look the properties object up again when they run instead of
        // holding this reference.
        var target = EnsureProperties(ctx.Document);
        // Cloning both inputs keeps the undo snapshots independent of the caller's objects, which
        // may keep changing after this call.
        var snapshotBefore = before.Clone();
        var snapshotAfter = after.Clone();

        // When the values are equal, nothing is written and no undo entry is pushed, so an
        // unchanged run leaves the undo stack as it was.
        if (snapshotBefore.ValuesEqual(snapshotAfter))
        {
            ctx.Msg("DWGPROPS: không thay đổi.");
            EchoSummary(ctx, target);
            return CommandResult.Completed;
        }

        // The document keeps its existing properties object: CopyFrom is applied to it and no new
        // object is assigned.
        target.CopyFrom(snapshotAfter);
        // Undo restores the before snapshot and redo reapplies the after snapshot. Both go through
        // EnsureProperties, so they still have a target if the document's properties object was
        // cleared in between.
        ctx.Undo.Push(new LambdaUndo(
            "DWGPROPS",
            () => EnsureProperties(ctx.Document).CopyFrom(snapshotBefore),
            () => EnsureProperties(ctx.Document).CopyFrom(snapshotAfter)));

        ctx.Msg("DWGPROPS: đã cập nhật thuộc tính bản vẽ.");
        EchoSummary(ctx, target);
        return CommandResult.Completed;
    }

    /// <summary>In tóm tắt (không đổi dữ liệu).</summary>
    public static void EchoSummary(CommandContext ctx, DrawingProperties props)
    {
        ctx.Msg("DWGPROPS — tóm tắt:");
        foreach (var line in FormatSummaryLines(props))
            ctx.Msg(line);
    }

    /// <summary>Các dòng tóm tắt cho hội thoại / bảng lệnh.</summary>
    public static IEnumerable<string> FormatSummaryLines(DrawingProperties props)
    {
        // Display swaps null or empty values for a placeholder; whitespace-only values are printed
        // as they are.
        yield return $"  Tiêu đề (Title): {Display(props.Title)}";
        yield return $"  Chủ đề (Subject): {Display(props.Subject)}";
        yield return $"  Tác giả (Author): {Display(props.Author)}";
        yield return $"  Từ khóa (Keywords): {Display(props.Keywords)}";
        yield return $"  Ghi chú (Comments): {Display(props.Comments)}";
    }

    /// <summary>Chuỗi tóm tắt nhiều dòng (tiện test).</summary>
    public static string FormatSummary(DrawingProperties props)
    {
        // Lines are joined with the platform newline, so the exact string differs between
        // operating systems.
        return string.Join(System.Environment.NewLine, FormatSummaryLines(props));
    }

    /// <summary>Phân tích phím tắt menu (T/S/A/K/C hoặc tên đầy đủ).</summary>
    public static bool TryParseFieldKey(string input, out PropField field)
    {
        // field is left as Title on every failure path, so callers must check the return value
        // rather than the output.
        field = PropField.Title;
        // Matching is case-insensitive after trimming. Each field accepts its letter or full name,
        // and Comments also accepts COMMENT; for example, " k " gives Keywords.
        var t = (input ?? "").Trim();
        if (t.Length == 0)
            return false;

        if (t.Equals("T", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("TITLE", System.StringComparison.OrdinalIgnoreCase))
        {
            field = PropField.Title;
            return true;
        }

        if (t.Equals("S", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("SUBJECT", System.StringComparison.OrdinalIgnoreCase))
        {
            field = PropField.Subject;
            return true;
        }

        if (t.Equals("A", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("AUTHOR", System.StringComparison.OrdinalIgnoreCase))
        {
            field = PropField.Author;
            return true;
        }

        if (t.Equals("K", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("KEYWORDS", System.StringComparison.OrdinalIgnoreCase))
        {
            field = PropField.Keywords;
            return true;
        }

        if (t.Equals("C", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("COMMENTS", System.StringComparison.OrdinalIgnoreCase)
            || t.Equals("COMMENT", System.StringComparison.OrdinalIgnoreCase))
        {
            field = PropField.Comments;
            return true;
        }

        return false;
    }

    /// <summary>Gán quý trường trên bản sao đang chỉnh.</summary>
    public static void SetField(DrawingProperties props, PropField field, string value)
    {
        // Null becomes an empty string, so a field set through here is never null.
        var v = value ?? "";
        switch (field)
        {
            case PropField.Title:
                props.Title = v;
                break;
            case PropField.Subject:
                props.Subject = v;
                break;
            case PropField.Author:
                props.Author = v;
                break;
            case PropField.Keywords:
                props.Keywords = v;
                break;
            case PropField.Comments:
                props.Comments = v;
                break;
        }
    }

    /// <summary>Đọc quý trường từ bản nháp.</summary>
    public static string GetField(DrawingProperties props, PropField field) => field switch
    {
        PropField.Title => props.Title,
        PropField.Subject => props.Subject,
        PropField.Author => props.Author,
        PropField.Keywords => props.Keywords,
        PropField.Comments => props.Comments,
        _ => ""
    };

    /// <summary>Trường kế tiếp trong chế độ tuần tự (Title → … → Comments).</summary>
    public static bool TryNextField(PropField current, out PropField next)
    {
        // Comments maps to itself, so the return value, not next, tells the caller that the
        // sequence has ended.
        next = current switch
        {
            PropField.Title => PropField.Subject,
            PropField.Subject => PropField.Author,
            PropField.Author => PropField.Keywords,
            PropField.Keywords => PropField.Comments,
            _ => current
        };

        return current != PropField.Comments;
    }

    /// <summary>
    /// A value outside the five named members falls back to its enum text.
    /// </summary>
    public static string FieldLabel(PropField field) => field switch
    {
        PropField.Title => "Tiêu đề (Title)",
        PropField.Subject => "Chủ đề (Subject)",
        PropField.Author => "Tác giả (Author)",
        PropField.Keywords => "Từ khóa (Keywords)",
        PropField.Comments => "Ghi chú (Comments)",
        _ => field.ToString()
    };

    /// <summary>Prompt menu chính (AutoCAD-style).</summary>
    public static string MenuPrompt()
        => "DWGPROPS [T]itle/[S]ubject/[A]uthor/[K]eywords/[C]omments (Enter=tuần tự):";

    /// <summary>Prompt hiển thị giá trị hiện tại trước khi Enter giữ nguyên.</summary>
    public static string FieldPrompt(PropField field, DrawingProperties props)
        => $"{FieldLabel(field)} <{Display(GetField(props, field))}> (Enter = giữ):";

    /// <summary>
    /// Prompts and summaries share this, so an unset field shows the same placeholder in both.
    /// </summary>
    private static string Display(string? value)
        => string.IsNullOrEmpty(value) ? "(trống)" : value;
}
