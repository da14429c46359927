/*
 * Shows and changes the current workspace name held by a WorkspaceStore, and makes a new
 * WorkspaceStore(null) at each use when the context has none. Start prints the current name, and
 * OnText accepts a name only when the store's profile file for it exists. Every input path ends
 * with Completed, so a bad name ends the command instead of asking again.
 */
using System.IO;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WSCURRENT — đặt workspace active theo tên (hoặc hiển thị/bỏ trống).</summary>
public sealed class WsCurrentCommand : CadCommandBase
{
    public override string Name => "WSCURRENT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "WSCURRENT — tên workspace hiện tại (Enter giữ nguyên):";
        var current = (ctx.WorkspaceStore ?? new WorkspaceStore(null)).CurrentName;
        ctx.Msg(string.IsNullOrEmpty(current)
            ? "WSCURRENT: (chưa đặt — dùng WORKSPACE S/L)"
            : "WSCURRENT: " + current);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var name = text.Trim();
        // Empty input keeps the current name and ends the command.
        if (name.Length == 0) return CommandResult.Completed;
        var store = ctx.WorkspaceStore ?? new WorkspaceStore(null);
        // A name counts as a workspace only if the file at ProfilePath(name) exists.
        if (!File.Exists(store.ProfilePath(name)))
        {
            ctx.Msg("WSCURRENT: không có workspace '" + name + "'. Gõ WORKSPACE ? để liệt kê.");
            return CommandResult.Completed;
        }
        store.CurrentName = name;
        ctx.Msg("WSCURRENT: " + name);
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
