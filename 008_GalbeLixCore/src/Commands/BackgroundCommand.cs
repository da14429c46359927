/*
 * Sets the drawing background as a type (Solid, Gradient or Image) plus a color, both kept as
 * strings in settings. The prompt runs in two steps tracked by _step. The type step accepts a type
 * word or letter, optionally followed on the same line by a color. Choosing Solid without a color
 * moves to the color step, while Gradient and Image finish at once and leave the color unchanged.
 * Each accepted input ends in Finish, which prints the status and redraws. ResolveType and
 * ResolveColor fall back to Solid and Black for blank stored values.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BACKGROUND — kiểu nền (Solid / Gradient / Image) và màu nền khi chọn Solid.
/// Settings-only.
/// </summary>
public sealed class BackgroundCommand : CadCommandBase
{
    public const string DefaultType = "Solid";
    public const string DefaultColor = "Black";

    /// <summary>Built-in background types.</summary>
    public static readonly string[] BuiltInTypes = { "Solid", "Gradient", "Image" };

    /// <summary>
    /// Per-instance prompt state: Start resets it to Type, PromptColor moves it to Color, and
    /// OnEnter and OnText branch on it.
    /// </summary>
    private Step _step;

    public override string Name => "BACKGROUND";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Type;
        var type = ResolveType(ctx.Settings);
        var color = ResolveColor(ctx.Settings);
        Prompt = "BACKGROUND [Solid/Gradient/Image] <Solid>:";
        ctx.Msg($"BACKGROUND hiện tại: {type} (màu={color})");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the color step, Enter keeps the stored color and finishes. At the type step it only
        // reports the current settings and completes without writing anything.
        return _step == Step.Color ? Finish(ctx) : ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return _step == Step.Color ? ApplyColor(input, ctx) : HandleType(input, ctx);
    }

    private CommandResult HandleType(string input, CommandContext ctx)
    {
        // An empty separator array splits on whitespace, so "S Red" gives ["S", "Red"], and only
        // the first token is read as the type.
        var parts = input.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return CommandResult.Continue;
        }

        if (!TryParseType(parts[0], out var type))
        {
            ctx.Msg("BACKGROUND: dùng Solid, Gradient, Image (S/G/I).");
            return CommandResult.Continue;
        }

        // The type is written before any color is checked. If the trailing color is then rejected,
        // the type stays changed and the command remains at the type step.
        ctx.Settings.BackgroundType = type;

        if (string.Equals(type, DefaultType, StringComparison.OrdinalIgnoreCase))
        {
            if (parts.Length >= 2)
            {
                // The remaining tokens are joined with single spaces and parsed as one color; for
                // "S 1 2" the color text is "1 2", which fails to parse.
                if (!TryParseColor(string.Join(" ", parts, 1, parts.Length - 1), out var color))
                {
                    ctx.Msg("BACKGROUND: màu không hợp lệ (tên hoặc chỉ số ACI, hoặc None).");
                    return CommandResult.Continue;
                }

                ctx.Settings.BackgroundColor = color;
                return Finish(ctx);
            }

            return PromptColor(ctx);
        }

        return Finish(ctx);
    }

    private CommandResult PromptColor(CommandContext ctx)
    {
        _step = Step.Color;
        var current = ResolveColor(ctx.Settings);
        // Rewrites the prompt for the second step; _step then routes the next text to ApplyColor
        // or an Enter to Finish.
        Prompt = $"BACKGROUND màu <{current}>:";
        ctx.Msg($"BACKGROUND: Solid — nhập màu nền (Enter = giữ {current}).");
        return CommandResult.Continue;
    }

    private CommandResult ApplyColor(string input, CommandContext ctx)
    {
        if (!TryParseColor(input, out var color))
        {
            ctx.Msg("BACKGROUND: màu không hợp lệ (tên hoặc chỉ số ACI, hoặc None).");
            return CommandResult.Continue;
        }

        ctx.Settings.BackgroundColor = color;
        return Finish(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(ResolveType(ctx.Settings), ResolveColor(ctx.Settings)));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(ResolveType(ctx.Settings), ResolveColor(ctx.Settings)));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reuses the resolved current color, which must itself pass TryParseColor; the fallback
    /// "Black" does.
    /// </summary>
    public static CommandResult SetBackground(string type, CommandContext ctx)
        => SetBackground(type, ResolveColor(ctx.Settings), ctx);

    /// <summary>
    /// Both values are validated before either is stored, so a bad color leaves the type and color
    /// as they were.
    /// </summary>
    public static CommandResult SetBackground(string type, string color, CommandContext ctx)
    {
        if (!TryParseType(type, out var normalized))
        {
            ctx.Msg("BACKGROUND: dùng Solid, Gradient, Image (S/G/I).");
            return CommandResult.Continue;
        }

        if (!TryParseColor(color, out var normalizedColor))
        {
            ctx.Msg("BACKGROUND: màu không hợp lệ (tên hoặc chỉ số ACI, hoặc None).");
            return CommandResult.Continue;
        }

        ctx.Settings.BackgroundType = normalized;
        ctx.Settings.BackgroundColor = normalizedColor;
        return Finish(ctx);
    }

    public static bool TryParseType(string input, out string type)
    {
        // type is set to Solid even on failure, so callers must check the return value before
        // using it.
        type = DefaultType;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (trimmed.Equals("S", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals(DefaultType, StringComparison.OrdinalIgnoreCase))
        {
            type = DefaultType;
            return true;
        }

        if (trimmed.Equals("G", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Gradient", StringComparison.OrdinalIgnoreCase))
        {
            type = "Gradient";
            return true;
        }

        if (trimmed.Equals("I", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Image", StringComparison.OrdinalIgnoreCase))
        {
            type = "Image";
            return true;
        }

        return false;
    }

    public static bool TryParseColor(string input, out string color)
    {
        color = DefaultColor;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            color = "None";
            return true;
        }

        if (trimmed.Equals(DefaultColor, StringComparison.OrdinalIgnoreCase))
        {
            color = DefaultColor;
            return true;
        }

        if (trimmed.Equals("White", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Red", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Yellow", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Green", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Cyan", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Blue", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Magenta", StringComparison.OrdinalIgnoreCase))
        {
            // Gives canonical casing: "rED" becomes "Red" by upper-casing the first character and
            // lower-casing the rest.
            color = char.ToUpperInvariant(trimmed[0]) + trimmed[1..].ToLowerInvariant();
            return true;
        }

        // Numbers 0 to 256 are accepted as color indices and stored as invariant-culture digits;
        // "257" or "-1" return false. This parse uses the current culture.
        if (int.TryParse(trimmed, out var aci) && aci is >= 0 and <= 256)
        {
            color = aci.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    public static string ResolveType(DraftingSettings settings)
    {
        // A stored type that is not recognized, such as "Tile", is reported as Solid through
        // NormalizeType, but the stored string is not changed.
        if (!string.IsNullOrWhiteSpace(settings.BackgroundType))
        {
            return NormalizeType(settings.BackgroundType);
        }

        return DefaultType;
    }

    public static string ResolveColor(DraftingSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.BackgroundColor))
        {
            return settings.BackgroundColor.Trim();
        }

        return DefaultColor;
    }

    public static string FormatType(string? type)
    {
        if (!string.IsNullOrWhiteSpace(type))
        {
            return NormalizeType(type);
        }

        return DefaultType;
    }

    public static string FormatStatus(string? type, string? color)
    {
        var resolvedType = FormatType(type);
        var resolvedColor = string.IsNullOrWhiteSpace(color) ? DefaultColor : color.Trim();
        // Any type other than Gradient or Image, including the Solid fallback, takes the default
        // branch.
        return resolvedType switch
        {
            "Gradient" => $"BACKGROUND: Gradient — nền gradient (màu={resolvedColor})",
            "Image" => $"BACKGROUND: Image — nền ảnh (màu={resolvedColor})",
            _ => $"BACKGROUND: Solid — nền đơn màu (màu={resolvedColor})",
        };
    }

    private static string NormalizeType(string type)
    {
        if (TryParseType(type, out var normalized))
        {
            return normalized;
        }

        return DefaultType;
    }

    private enum Step
    {
        Type,
        Color,
    }
}
