/*
 * Drives the MLEADERSTYLE command line, where one typed entry lists the style library, changes a
 * numeric parameter of the current style, or creates or selects a style by name. OnText tests
 * input in a fixed order: "?" or "??", then a KEY=value pair whose key is a parameter key, then an
 * option word or letter. Anything else gets the usage message. When S or N arrives without a name,
 * BeginNamePrompt stores the option and switches to the Name phase, and the next non-empty entry
 * is taken whole as the name. All styles live in ctx.Document.MLeaderStyles, which the static
 * helpers read and change directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

public sealed class MLeaderStyleCommand : CadCommandBase
{
    private enum Phase { Option, Name }

    /// <summary>
    /// _phase and _pendingOption are the only state kept between entries; Start resets both, and
    /// BeginNamePrompt sets them together.
    /// </summary>
    private Phase _phase;
    private char _pendingOption;

    public override string Name => "MLEADERSTYLE";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Option;
        _pendingOption = '\0';
        Prompt = "MLEADERSTYLE [Set/New/List] <name> hoặc H= / A= / LD=:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (input.Length == 0) return CommandResult.Continue;
        // In the Name phase the text is not parsed at all, so an entry such as "L" or "H=3"
        // becomes a style name for the pending action.
        if (_phase == Phase.Name)
            return ExecuteNamedAction(_pendingOption, input, ctx);

        if (input == "?" || input == "??") return List(ctx);
        // The key=value test runs first so a parameter entry never reaches TryParseOption. A pair
        // with any other key falls through to the option parse.
        if (TryParseKeyValue(input, out string key, out string value) && IsParameterKey(key))
            return SetParameter(key, value, ctx);
        if (TryParseOption(input, out char option, out string name))
        {
            return option switch
            {
                'L' => List(ctx),
                'S' => string.IsNullOrEmpty(name) ? BeginNamePrompt('S', ctx) : Set(name, ctx),
                'N' => string.IsNullOrEmpty(name) ? BeginNamePrompt('N', ctx) : Create(name, ctx),
                _ => UnknownOption(ctx),
            };
        }

        return UnknownOption(ctx);
    }

    private CommandResult BeginNamePrompt(char option, CommandContext ctx)
    {
        _pendingOption = option;
        _phase = Phase.Name;
        Prompt = option switch
        {
            'N' => "Tên mleader style mới:",
            'S' => "Tên mleader style để đặt current:",
            _ => Prompt,
        };
        return CommandResult.Continue;
    }

    private static CommandResult ExecuteNamedAction(char option, string name, CommandContext ctx) =>
        option switch
        {
            'N' => Create(name, ctx),
            'S' => Set(name, ctx),
            _ => UnknownOption(ctx),
        };

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("MLEADERSTYLE: dùng S (Set), N (New), L (List), hoặc H= / A= / LD=.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Splits at the first '=', so "ld = 3.5" gives key "LD" and value "3.5". Input with no '=' or
    /// a leading '=' fails, and so does a key holding anything but letters and digits, such as "L
    /// D".
    /// </summary>
    public static bool TryParseKeyValue(string input, out string key, out string value)
    {
        key = "";
        value = "";
        int eq = input.IndexOf('=');
        if (eq <= 0) return false;
        key = input[..eq].Trim().ToUpperInvariant();
        value = input[(eq + 1)..].Trim();
        if (key.Length == 0) return false;
        foreach (char c in key)
            if (!char.IsLetterOrDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// Lookup ignores case, and LD and LANDING are two spellings of the same landing-length
    /// parameter.
    /// </summary>
    private static readonly Dictionary<string, string> ParameterKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["H"] = "chiều cao chữ (mm)",
            ["A"] = "cỡ đầu mút (mm)",
            ["LD"] = "chiều dài đoạn landing (mm)",
            ["LANDING"] = "chiều dài đoạn landing (mm)",
        };

    public static bool IsParameterKey(string key) => ParameterKeys.ContainsKey(key);

    /// <summary>
    /// The key is upper-cased again because this method is public and callers may pass any case.
    /// Each value changes the current style through ModifyCurrent. Text height and arrow size must
    /// be positive, but landing length may be zero, so "LD=0" is accepted while "H=0" is refused
    /// with Continue.
    /// </summary>
    public static CommandResult SetParameter(string key, string value, CommandContext ctx)
    {
        key = key.Trim().ToUpperInvariant();
        if (!TryNumber(value, out double number))
        {
            ctx.Msg($"MLEADERSTYLE {key}=: cần một con số (mm).");
            return CommandResult.Continue;
        }

        var lib = ctx.Document.MLeaderStyles;
        switch (key)
        {
            case "H":
                if (number <= 0)
                {
                    ctx.Msg("MLEADERSTYLE H=: chiều cao chữ phải là số dương (mm).");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.TextHeightMm = number);
                break;
            case "A":
                if (number <= 0)
                {
                    ctx.Msg("MLEADERSTYLE A=: cỡ đầu mút phải là số dương (mm).");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.ArrowSizeMm = number);
                break;
            case "LD":
            case "LANDING":
                if (number < 0)
                {
                    ctx.Msg("MLEADERSTYLE LD=: chiều dài landing phải >= 0 mm.");
                    return CommandResult.Continue;
                }
                lib.ModifyCurrent(s => s.LandingLengthMm = number);
                break;
            default:
                return UnknownOption(ctx);
        }

        ctx.Msg($"MLEADERSTYLE: {key}={number:0.###} mm (style {lib.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Invariant culture is tried first, so "2.5" always reads as 2.5. The current-culture retry
    /// accepts a comma decimal such as "2,5" where that culture uses one.
    /// </summary>
    private static bool TryNumber(string input, out double value) =>
        double.TryParse(input.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out value)
        || double.TryParse(input.Trim(), System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.CurrentCulture, out value);

    private static readonly (string Keyword, char Option)[] KeywordOptions =
    {
        ("New", 'N'),
        ("Set", 'S'),
    };

    /// <summary>
    /// Matching order: "L" or "List" exactly, then "New" or "Set" alone (empty name) or followed by
    /// a space and a name, then a bare first letter N or S with the rest as the name. So "N Box"
    /// creates "Box" and "set  A1" sets "A1".
    /// </summary>
    public static bool TryParseOption(string input, out char option, out string name)
    {
        option = '\0';
        name = "";

        if (input.Equals("List", StringComparison.OrdinalIgnoreCase)
            || input.Equals("L", StringComparison.OrdinalIgnoreCase))
        {
            option = 'L';
            return true;
        }

        foreach (var (keyword, optionChar) in KeywordOptions)
        {
            if (input.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                option = optionChar;
                return true;
            }
            if (input.StartsWith(keyword + " ", StringComparison.OrdinalIgnoreCase))
            {
                option = optionChar;
                name = input[(keyword.Length + 1)..].Trim();
                return true;
            }
        }

        // OnText never passes empty text; this guards other callers before input[0] is read.
        if (input.Length == 0) return false;

        char c = char.ToUpperInvariant(input[0]);
        if (c != 'N' && c != 'S') return false;

        option = c;
        name = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    public static void EchoCurrent(CommandContext ctx)
    {
        var lib = ctx.Document.MLeaderStyles;
        lib.EnsureStandard();
        var current = lib.CurrentStyle;
        ctx.Msg($"MLEADERSTYLE current: {lib.CurrentStyleName} — Landing={current.LandingLengthMm:0.###} mm, " +
                $"H={current.TextHeightMm:0.###} mm, A={current.ArrowSizeMm:0.###} mm");
    }

    public static CommandResult Create(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("MLEADERSTYLE New: cần tên style.");
            return CommandResult.Continue;
        }

        var lib = ctx.Document.MLeaderStyles;
        lib.EnsureStandard();
        // CreateFromCurrent copies the current style's values. A false result means the name is
        // taken, and that still ends the command with Completed rather than asking again.
        if (!lib.CreateFromCurrent(name))
        {
            ctx.Msg($"MLEADERSTYLE: style '{name}' đã tồn tại. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        var created = lib.Styles[name];
        ctx.Msg($"MLeader style đã tạo: {name} (Landing={created.LandingLengthMm:0.###} mm, " +
                $"H={created.TextHeightMm:0.###} mm, A={created.ArrowSizeMm:0.###} mm) — copy từ {lib.CurrentStyleName}.");
        return CommandResult.Completed;
    }

    public static CommandResult Set(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("MLEADERSTYLE Set: cần tên style.");
            return CommandResult.Continue;
        }

        var lib = ctx.Document.MLeaderStyles;
        // As in Create, an unknown name ends with Completed. On success the new current style's
        // values are echoed.
        if (!lib.SetCurrent(name))
        {
            ctx.Msg($"MLEADERSTYLE: không có style '{name}'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        EchoCurrent(ctx);
        return CommandResult.Completed;
    }

    public static CommandResult List(CommandContext ctx)
    {
        var lib = ctx.Document.MLeaderStyles;
        lib.EnsureStandard();

        var names = lib.Names().ToList();
        ctx.Msg($"MLeader styles ({names.Count}):");
        foreach (string name in names)
        {
            var s = lib.Styles[name];
            // The current style is marked with " *", matched ignoring case. The footer line is
            // printed only when a current style name exists.
            string mark = string.Equals(name, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg($"  {name} — Landing={s.LandingLengthMm:0.###} mm, " +
                    $"H={s.TextHeightMm:0.###} mm, A={s.ArrowSizeMm:0.###} mm{mark}");
        }
        if (!string.IsNullOrEmpty(lib.CurrentStyleName))
            ctx.Msg($"  (* = current: {lib.CurrentStyleName})");
        return CommandResult.Completed;
    }

    /// <summary>Copy chiều dài landing và cỡ chữ của style MLEADERSTYLE hiện hành vào một CadMLeader.</summary>
    public static void ApplyCurrentStyle(CadMLeader mleader, CommandContext ctx)
    {
        // Only landing length and text height are copied onto the entity; this method does not set
        // arrow size.
        var lib = ctx.Document.MLeaderStyles;
        mleader.LandingLength = lib.GetEffectiveLandingLengthMm(250);
        mleader.TextHeight = lib.GetEffectiveTextHeightMm(250);
    }
}
