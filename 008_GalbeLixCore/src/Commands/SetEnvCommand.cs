/*
 * Sets a session variable in DraftingSettings.EnvVars through a two-step prompt: first a name,
 * then a value. _step and _varName carry the state between OnText calls, and Start resets both. A
 * name line may carry the value after its first space, and that value goes straight to ApplyValue.
 * ApplyValue writes the entry and pushes an undo that restores the old value or removes a key that
 * was new.
 */
using System.Collections.Generic;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SETENV — đặt / tạo biến môi trường phiên trong <see cref="DraftingSettings.EnvVars"/>
/// (mirror <see cref="GetEnvCommand"/>).
/// </summary>
public sealed class SetEnvCommand : CadCommandBase
{
    private enum Step
    {
        Name,
        Value
    }

    /// <summary>
    /// Start resets both fields, so values from an earlier run never carry into a new one.
    /// </summary>
    private Step _step = Step.Name;
    private string _varName = "";

    public override string Name => "SETENV";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Name;
        _varName = "";
        Prompt = "SETENV — tên biến môi trường:";
        ctx.Msg("SETENV: nhập tên biến môi trường (EnvVars; không phải SETVAR).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the name prompt ends silently. At the value prompt it cancels, leaving EnvVars
        // unchanged.
        switch (_step)
        {
            case Step.Name:
                return CommandResult.Completed;
            case Step.Value:
                ctx.Msg("SETENV: đã hủy.");
                return CommandResult.Completed;
        }
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Name:
                return HandleName((text ?? "").Trim(), ctx);
            case Step.Value:
                // The value is not trimmed, so leading and trailing spaces are stored as typed.
                return ApplyValue(ctx, _varName, text ?? "");
        }
        return CommandResult.Continue;
    }

    private CommandResult HandleName(string text, CommandContext ctx)
    {
        string line = text.Trim();
        if (string.IsNullOrEmpty(line))
            return CommandResult.Continue;

        // The input splits at the first space, so "HOME /tmp/a b" gives the name "HOME" and the
        // value "/tmp/a b". The line is already trimmed, so the space is never the first
        // character.
        int sp = line.IndexOf(' ');
        string name;
        string? tail = null;
        if (sp > 0)
        {
            name = line[..sp].Trim();
            tail = line[(sp + 1)..];
            if (tail.Length == 0)
                tail = null;
        }
        else
        {
            name = line;
        }

        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("SETENV: cần tên biến môi trường.");
            return CommandResult.Continue;
        }

        _varName = name;
        _step = Step.Value;

        // When the variable is found, _varName takes the key spelling returned by
        // GetEnvCommand.TryGet, and later messages and the store use that spelling.
        if (GetEnvCommand.TryGet(ctx.Settings, _varName, out var existing, out var value))
        {
            _varName = existing;
            ctx.Msg($"SETENV {_varName} hiện tại: {value}");
        }
        else
        {
            ctx.Msg($"SETENV {_varName}: (chưa có)");
        }

        Prompt = $"SETENV {_varName} — giá trị mới <Enter = hủy>:";

        // Cùng dòng: SETENV tên giá-trị
        if (tail != null)
            return ApplyValue(ctx, _varName, tail);

        return CommandResult.Continue;
    }

    public static CommandResult ApplyValue(CommandContext ctx, string name, string value)
    {
        string key = (name ?? "").Trim();
        if (string.IsNullOrEmpty(key))
        {
            ctx.Msg("SETENV: cần tên biến môi trường.");
            return CommandResult.Continue;
        }

        string newValue = value ?? "";
        var map = ctx.Settings.EnvVars;

        bool existed = map.TryGetValue(key, out var before);
        // Setting the value it already has (compared ordinally) only reports it and pushes no undo
        // entry.
        if (existed && string.Equals(before, newValue, System.StringComparison.Ordinal))
        {
            ctx.Msg($"SETENV: {ResolveDisplayKey(map, key)} = {newValue}");
            return CommandResult.Completed;
        }

        // A key that already existed is stored under the spelling ResolveDisplayKey finds; a new
        // key keeps the trimmed spelling as typed.
        string storeKey = !existed ? key : ResolveDisplayKey(map, key) ?? key;
        map[storeKey] = newValue;

        // Undo removes the key if it was new, otherwise it puts back the old value. Redo writes
        // the new value again. Neither one redraws.
        ctx.Undo.Push(new LambdaUndo(
            "SETENV",
            () =>
            {
                if (existed)
                    map[storeKey] = before!;
                else
                    map.Remove(storeKey);
            },
            () => { map[storeKey] = newValue; }));

        ctx.Msg($"SETENV: {storeKey} = {newValue}");
        return CommandResult.Completed;
    }

    public static bool TryGet(DraftingSettings settings, string name, out string value)
        => GetEnvCommand.TryGet(settings, name, out _, out value);

    /// <summary>
    /// Writes directly with no message and no undo entry. A blank name or missing EnvVars does
    /// nothing.
    /// </summary>
    public static void Set(DraftingSettings settings, string name, string value)
    {
        string key = (name ?? "").Trim();
        if (string.IsNullOrEmpty(key) || settings?.EnvVars == null)
            return;
        settings.EnvVars[key] = value ?? "";
    }

    /// <summary>
    /// A linear scan that returns the first key equal to the input ignoring case, so "path" finds
    /// "Path". Returns null when nothing matches.
    /// </summary>
    private static string? ResolveDisplayKey(Dictionary<string, string> map, string key)
    {
        foreach (var k in map.Keys)
        {
            if (string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase))
                return k;
        }
        return null;
    }
}
