using System.Collections.Generic;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AUTOCAD-COMPATIBLE — GETENV. The counterpart to <see cref="GetVarCommand"/>, but
/// for persisted string environment variables (the ACAD env store) rather than system
/// variables: it prompts for a variable name and prints its stored value via
/// <see cref="CommandContext.Msg"/>. The variable is looked up in
/// <see cref="DraftingSettings.EnvVars"/>; names that were never stored are reported as
/// not found. It is read-only — it never mutates the store, and an unknown name never
/// throws. The prompt keeps the <see cref="CadCommandBase"/> contract: <see cref="Prompt"/>
/// names the expected input, <see cref="OnText"/> looks the variable up,
/// <see cref="OnEnter"/> ends the command, and
/// <see cref="CadCommandBase.OnCancel"/> is inherited. Pure
/// lookup helpers are exposed for callers and tests.
/// </summary>
public sealed class GetEnvCommand : CadCommandBase
{
    public override string Name => "GETENV";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GETENV — tên biến môi trường:";
        ctx.Msg("GETENV: nhập tên biến môi trường (ACAD env).");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string name = (text ?? "").Trim();
        // Blank input keeps the prompt open instead of ending the command; only Enter ends it.
        if (string.IsNullOrEmpty(name))
            return CommandResult.Continue;

        if (TryGet(ctx.Settings, name, out string displayName, out string value))
        {
            ctx.Msg("GETENV: " + displayName + " = " + value);
            return CommandResult.Completed;
        }

        ctx.Msg("GETENV: không tìm thấy biến '" + name + "'.");
        // An unknown name keeps the command running so another name can be tried.
        return CommandResult.Continue;
    }

    /// <summary>
    /// Looks <paramref name="name"/> up in the persisted ACAD environment variable store
    /// <see cref="DraftingSettings.EnvVars"/>. Returns false for a
    /// null/blank name, a null store, or a name that was never stored.
    /// <paramref name="displayName"/> receives the stored key's original casing, the
    /// value is echoed as-is.
    /// </summary>
    public static bool TryGet(DraftingSettings settings, string name,
        out string displayName, out string value)
    {
        displayName = "";
        value = "";
        // The null store and blank name checks come first so an unknown or empty query never
        // throws.
        if (settings?.EnvVars == null || string.IsNullOrWhiteSpace(name))
            return false;

        string key = name.Trim();
        // A key that is present but holds a null value is treated as not found.
        if (!settings.EnvVars.TryGetValue(key, out string? stored) || stored == null)
            return false;

        // The stored casing is searched for separately because the dictionary's comparer decides
        // whether the lookup above matched without regard to case; if no key matches
        // case-insensitively, the typed key is echoed.
        displayName = ResolveStoredKey(settings.EnvVars, key) ?? key;
        value = stored;
        return true;
    }

    /// <summary>Pure existence check: is the env variable <paramref name="name"/> persisted?</summary>
    public static bool Contains(DraftingSettings settings, string name)
        => TryGet(settings, name, out _, out _);

    /// <summary>
    /// The dictionary's own stored casing of <paramref name="key"/> when present
    /// (case-insensitively), or null.
    /// </summary>
    private static string? ResolveStoredKey(Dictionary<string, string> map, string key)
    {
        // This is a linear scan of all keys, so its cost grows with the size of the store.
        foreach (var k in map.Keys)
            if (string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase))
                return k;
        return null;
    }
}
