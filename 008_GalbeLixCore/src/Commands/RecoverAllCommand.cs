using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>RECOVERALL</c> (AutoCAD 2027 "Thu hồi Tất cả").
///
/// Map CAD: khôi phục hàng loạt <b>mọi</b> drawing corrupt trong một
/// thư mục. AutoCAD's RECOVERALL chạy <c>RECOVER</c> cho
/// mỗi <c>.dwg</c>/<c>.dxf</c> mà nó tìm thấy bên trong folder. GalbeLix
/// thay bằng <c>.zalletia.json</c> (project native).
///
/// Policy:
/// <list type="bullet">
/// <item><description>Load mọi file .zalletia.json trong thư mục → audit → orphan
/// layer LayerId remap về layer "0" + missing block insert xoá → save file
/// gốc (chỉ khi có lỗi sửa được). No side file, no folder mutation.</description></item>
/// <item><description>Nếu thư mục chỉ có một file và file đó phục hồi thành công:
/// mở file đó.</description></item>
/// <item><description>Failures: error message with file name + exception message; other files
/// continue. Summary at end: "RECOVERALL: đã phục hồi N / lỗi M".</description></item>
/// </list>
/// </summary>
public sealed class RecoverAllCommand : CadCommandBase
{
    public override string Name => "RECOVERALL";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Thư mục chứa file (.zalletia.json):";
        ctx.Msg("RECOVERALL");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
        => ApplyRecoverAll(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("RECOVERALL: nhập đường dẫn thư mục.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Headless entry: recover every .zalletia.json file in <paramref name="rawFolder"/>.
    /// Returns Continue on path error (user retry), Completed after processing.
    /// </summary>
    public static CommandResult ApplyRecoverAll(CommandContext ctx, string rawFolder)
    {
        // Blank or unusable paths and missing folders return Continue so the user can enter
        // another path.
        string folder = SaveAsCommand.NormalizePath(rawFolder);
        if (string.IsNullOrWhiteSpace(folder))
        {
            ctx.Msg("RECOVERALL: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        if (!System.IO.Directory.Exists(folder))
        {
            ctx.Msg("RECOVERALL: thư mục không tồn tại.");
            return CommandResult.Continue;
        }

        // Missing loader or saver ends the command as Completed, since retrying a path cannot
        // help.
        if (ctx.LoadProjectDocument == null)
        {
            ctx.Msg("RECOVERALL: không có project loader (App chưa wire).");
            return CommandResult.Completed;
        }
        if (ctx.SaveProjectDocument == null)
        {
            ctx.Msg("RECOVERALL: không có project saver (App chưa wire).");
            return CommandResult.Completed;
        }

        // Files are processed in path order ignoring case, so messages and the opened file are
        // deterministic.
        var files = EnumerateProjectFiles(folder);
        if (files.Count == 0)
        {
            ctx.Msg("RECOVERALL: không tìm thấy file .zalletia.json.");
            // The summary line is printed even with no files so callers always see the same final
            // line.
            ctx.Msg("RECOVERALL: đã phục hồi 0 / lỗi 0");
            return CommandResult.Completed;
        }

        int ok = 0;
        int fail = 0;
        string? lastRecovered = null;
        foreach (var path in files)
        {
            if (TryRecoverFile(ctx, path, out var error))
            {
                ok++;
                // Keeps the first recovered path; only used when the folder holds exactly one
                // file.
                lastRecovered ??= path;
                ctx.Msg($"RECOVERALL: OK — {System.IO.Path.GetFileName(path)}");
            }
            else
            {
                fail++;
                ctx.Msg($"RECOVERALL: lỗi — {System.IO.Path.GetFileName(path)}"
                    + (string.IsNullOrEmpty(error) ? "" : ": " + error));
            }
        }

        ctx.Msg($"RECOVERALL: đã phục hồi {ok} / lỗi {fail}");

        // Convenience: if single file recovered, switch the host
        // document so user sees the healthy state immediately (optional UX).
        if (files.Count == 1 && ok == 1 && lastRecovered != null && ctx.LoadProject != null)
        {
            try
            {
                ctx.LoadProject(lastRecovered);
                ctx.Msg($"RECOVERALL: đã mở {lastRecovered}");
            }
            catch (Exception ex)
            {
                ctx.Msg($"RECOVERALL: mở file thất bại — {ex.Message}");
            }
        }

        return CommandResult.Completed;
    }

    /// <summary>
    /// Enumerate (zalletia.json) files in <paramref name="folder"/> only (project drawings).
    /// Returns list sorted by path for deterministic order.
    /// </summary>
    internal static IReadOnlyList<string> EnumerateProjectFiles(string folder)
        => Directory.GetFiles(folder, "*.zalletia.json")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Recover one file: load → audit → fix orphan/missing → save in place.
    /// Return bool (success) + optional error message (exception/IO details).
    /// </summary>
    internal static bool TryRecoverFile(CommandContext hostCtx, string path, out string? error)
    {
        error = null;
        try
        {
            // Callers must have checked both delegates for null; ApplyRecoverAll does this before
            // the loop.
            ProjectDocument doc = hostCtx.LoadProjectDocument!(path);
            AuditPlan plan = AuditPlan.Analyze(doc);
            // Files without fixable issues are counted as recovered but never saved, so they stay
            // untouched on disk.
            if (plan.HasFixableIssues)
            {
                // Fixes run in a separate context so undo steps and messages do not touch the host
                // document.
                AuditCommand.ApplyFix(CreateOfflineContext(hostCtx, doc), plan, "RECOVER");
                hostCtx.SaveProjectDocument!(doc, path);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including load, fix or save failure, marks only this file failed; the
            // loop continues.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Offline context for recovery: isolate from host UI context (each file
    /// loaded fresh, offline doc). Reuse app settings, but null write-message
    /// (recovery summaries are printed by the cmd itself).
    /// </summary>
    private static CommandContext CreateOfflineContext(CommandContext host, ProjectDocument doc)
        => new()
        {
            Document = doc,
            Settings = host.Settings,
            Snap = host.Snap,
            Undo = new UndoStack(),
            Camera = host.Camera,
            WriteMessage = null,
            RequestRedraw = null,
        };
}
