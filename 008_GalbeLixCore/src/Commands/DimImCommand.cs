/*
 * Loads dimension styles from a DIMEX JSON file into the drawing's style dictionary, replacing
 * styles that have the same name. The whole dictionary is copied before and after the merge. The
 * single undo step clears the dictionary and refills it from the matching copy.
 */
using System.Text.Json;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>DIMIM: nạp các kiểu kích thước từ tệp DIMEX; kiểu trùng tên được thay. Một bước undo.</summary>
public sealed class DimImCommand : CadCommandBase
{
    public override string Name => "DIMIM";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        Prompt = "Tệp kiểu kích thước cần nạp (.dim):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var path = SaveAsCommand.NormalizePath(text);
        if (path.Length == 0) return OnEnter(ctx);
        List<DimStyleDefinition>? styles;
        try
        {
            // Read, permission and JSON errors keep the command open for another path; other
            // exceptions are not caught.
            styles = JsonSerializer.Deserialize<List<DimStyleDefinition>>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ctx.Msg("DIMIM: không đọc được tệp — " + ex.Message);
            return CommandResult.Continue;
        }
        // Null entries and nameless styles are dropped. A file containing just null deserialises
        // to null and yields an empty list.
        var hop = styles?.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToList() ?? [];
        if (hop.Count == 0)
        {
            ctx.Msg("DIMIM: tệp không có kiểu kích thước nào.");
            return CommandResult.Completed;
        }
        var thuVien = ctx.Document.DimStyles.Styles;
        var truoc = new Dictionary<string, DimStyleDefinition>(thuVien, StringComparer.OrdinalIgnoreCase);
        // Assigning by name replaces an existing style. If the file holds two styles with the same
        // name, the later one wins.
        foreach (var s in hop) thuVien[s.Name] = s;
        var sau = new Dictionary<string, DimStyleDefinition>(thuVien, StringComparer.OrdinalIgnoreCase);
        ctx.Undo.Push(new LambdaUndo("DIMIM",
            () => { thuVien.Clear(); foreach (var kv in truoc) thuVien[kv.Key] = kv.Value; ctx.Redraw(); },
            () => { thuVien.Clear(); foreach (var kv in sau) thuVien[kv.Key] = kv.Value; ctx.Redraw(); }));
        ctx.Msg($"DIMIM: đã nạp {hop.Count} kiểu kích thước từ {path}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("DIMIM: cần đường dẫn tệp.");
        return CommandResult.Continue;
    }
}
