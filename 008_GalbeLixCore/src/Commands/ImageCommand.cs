/*
 * Runs the IMAGE command as a two-step prompt. The user types an option, as a word or its first
 * letter, and may add a name or path after a space on the same line; with a name the action runs
 * at once, without one it is remembered and the next text is taken as the name. The attached
 * images are found again on every call by filtering the document's active entities for image
 * references, so nothing is cached between steps. Reload and unload change only the loaded flag
 * and push an undo entry that restores the earlier flag. Detach hands removal and its undo to the
 * context, and attach hands off to the image-attach command with a fixed origin and scale.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Quản lý ảnh tham chiếu đã gắn (IMAGE): liệt kê, gắn, nạp lại, gỡ nạp, tháo.
/// </summary>
public sealed class ImageCommand : CadCommandBase
{
    public override string Name => "IMAGE";

    /// <summary>
    /// Stays Option until an action needs a name; while it is Name, the next non-empty text goes to
    /// ApplyPending instead of being parsed as an option.
    /// </summary>
    private Step _step;
    /// <summary>
    /// The action chosen at the option step; it is only read while _step is Name.
    /// </summary>
    private PendingAction _pending;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // Both fields are reset so a reused instance starts at the option step with nothing
        // pending.
        _step = Step.Option;
        _pending = PendingAction.None;
        // The count is only reported here; the listing itself happens when Enter is pressed.
        var n = EnumerateImages(ctx).Count;
        Prompt = "IMAGE [L]ist / [A]ttach / [R]eload / [U]nload / [D]etach:";
        ctx.Msg($"IMAGE: {n} ảnh (Enter = liệt kê).");
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // In the name step, Enter neither lists nor completes; it repeats what is needed and keeps
        // waiting.
        if (_step == Step.Name)
        {
            ctx.Msg(NeedNameMessage(_pending));
            return CommandResult.Continue;
        }

        // At the option step, a bare Enter behaves like L and completes the command.
        return List(ctx);
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, so null and whitespace-only input both take the Enter path.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (_step == Step.Name)
            return ApplyPending(ctx, input);

        return HandleOption(input, ctx);
    }

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Splits at the first space: "R logo" gives option "R" and name "logo", while "R" alone
        // has no name, so the name is asked for next.
        var sp = input.IndexOf(' ');
        string opt;
        string? rest = null;
        if (sp > 0)
        {
            opt = input[..sp].Trim();
            rest = input[(sp + 1)..].Trim();
            if (rest.Length == 0) rest = null;
        }
        else
        {
            opt = input;
        }

        // Options match case-insensitively; an unknown option prints the help and stays at the
        // option step.
        switch (opt.ToUpperInvariant())
        {
            case "LIST" or "?" or "L":
                return List(ctx);
            case "ATTACH" or "A":
                return BeginOrRun(PendingAction.Attach, rest, ctx);
            case "RELOAD" or "R":
                return BeginOrRun(PendingAction.Reload, rest, ctx);
            case "UNLOAD" or "U":
                return BeginOrRun(PendingAction.Unload, rest, ctx);
            case "DETACH" or "D":
                return BeginOrRun(PendingAction.Detach, rest, ctx);
            default:
                ctx.Msg("IMAGE: dùng L (liệt kê), A (gắn), R (nạp lại), U (gỡ nạp), D (tháo).");
                return CommandResult.Continue;
        }
    }

    private CommandResult BeginOrRun(PendingAction action, string? rest, CommandContext ctx)
    {
        // A name on the same line runs the action directly and leaves _step unchanged.
        if (rest != null)
            return RunAction(action, rest, ctx);

        _pending = action;
        _step = Step.Name;
        // The prompt switches to ask for a path or name; the fallback arm keeps the current
        // prompt.
        Prompt = action switch
        {
            PendingAction.Attach => "IMAGE A — đường dẫn ảnh (hoặc dùng IMAGEATTACH):",
            PendingAction.Reload => "IMAGE R — tên ảnh cần nạp lại:",
            PendingAction.Unload => "IMAGE U — tên ảnh cần gỡ nạp:",
            PendingAction.Detach => "IMAGE D — tên ảnh cần tháo:",
            _ => Prompt
        };
        ctx.Msg(NeedNameMessage(action));
        return CommandResult.Continue;
    }

    /// <summary>
    /// _step is not reset here, so if the name is not found (Continue), the next text is tried as a
    /// name for the same action.
    /// </summary>
    private CommandResult ApplyPending(CommandContext ctx, string name)
        => RunAction(_pending, name, ctx);

    private static string NeedNameMessage(PendingAction action) => action switch
    {
        PendingAction.Attach => "IMAGE A: cần đường dẫn ảnh (hoặc dùng lệnh IMAGEATTACH).",
        PendingAction.Reload => "IMAGE R: cần tên ảnh để nạp lại.",
        PendingAction.Unload => "IMAGE U: cần tên ảnh để gỡ nạp.",
        PendingAction.Detach => "IMAGE D: cần tên ảnh để tháo.",
        _ => "IMAGE: cần tên ảnh."
    };

    /// <summary>IMAGE L — liệt kê tên, đường dẫn gốc và trạng thái.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        var images = EnumerateImages(ctx);
        if (images.Count == 0)
        {
            ctx.Msg("IMAGE L: chưa gắn ảnh nào (dùng A hoặc IMAGEATTACH để gắn).");
            return CommandResult.Completed;
        }

        ctx.Msg($"IMAGE L — {images.Count} ảnh:");
        foreach (var img in images)
        {
            var name = DeriveName(img);
            // The status is worked out again from disk for each image, resolving against the
            // document's file path.
            var status = FormatStatus(img, ctx.Document.FilePath);
            ctx.Msg($"  {name} | {img.Path} | {status}");
        }

        return CommandResult.Completed;
    }

    /// <summary>IMAGE A — gắn nhanh (điểm 0,0; tỷ lệ 1).</summary>
    public static CommandResult Attach(CommandContext ctx, string pathInput)
    {
        // Surrounding quotes are stripped so a pasted quoted path is accepted.
        var path = (pathInput ?? "").Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            ctx.Msg("IMAGE A: cần đường dẫn ảnh (hoặc dùng lệnh IMAGEATTACH).");
            return CommandResult.Continue;
        }

        ctx.Msg("IMAGE A: gắn nhanh (điểm 0,0; tỷ lệ 1) — dùng IMAGEATTACH để chọn điểm/tỷ lệ.");
        // Always inserts at (0,0) with scale 1.0; IMAGEATTACH is the route for choosing these.
        return ImageAttachCommand.Attach(path, new Geometry.Vec2(0, 0), 1.0, ctx);
    }

    /// <summary>IMAGE R — nạp lại theo file trên đĩa.</summary>
    public static CommandResult Reload(CommandContext ctx, string rawName)
    {
        var image = FindByName(ctx, rawName);
        if (image == null)
        {
            ctx.Msg($"IMAGE R: không tìm thấy ảnh '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // The loaded flag is set purely from whether the file is found now, so reloading an image
        // whose file has vanished leaves it Unloaded.
        var exists = image.TryCheckExists(ctx.Document.FilePath, out var resolved);
        var before = image.IsLoaded;
        var after = exists;
        // An undo entry is pushed only when the flag actually changes; for example, a loaded image
        // whose file is gone gives before=true, after=false, and undo sets it back to true.
        if (before != after)
        {
            image.IsLoaded = after;
            ctx.Undo.Push(new LambdaUndo("IMAGE-RELOAD",
                () =>
                {
                    image.IsLoaded = before;
                    ctx.Redraw();
                },
                () =>
                {
                    image.IsLoaded = after;
                    ctx.Redraw();
                }));
        }
        else
        {
            image.IsLoaded = after;
        }

        ctx.Msg(exists
            ? $"IMAGE R: đã nạp lại '{DeriveName(image)}' ({resolved})."
            : $"IMAGE R: không tìm thấy file '{resolved}' — Unloaded.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>IMAGE U — gỡ nạp (giữ tham chiếu, không tháo khỏi bản vẽ).</summary>
    public static CommandResult Unload(CommandContext ctx, string rawName)
    {
        var image = FindByName(ctx, rawName);
        if (image == null)
        {
            ctx.Msg($"IMAGE U: không tìm thấy ảnh '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // An image that is already unloaded completes without an undo entry.
        if (!image.IsLoaded)
        {
            ctx.Msg($"IMAGE U: '{DeriveName(image)}' đã ở trạng thái Unloaded.");
            return CommandResult.Completed;
        }

        // Because of the guard above, before is true here, so undo reloads the image.
        var before = image.IsLoaded;
        image.IsLoaded = false;
        ctx.Undo.Push(new LambdaUndo("IMAGE-UNLOAD",
            () =>
            {
                image.IsLoaded = before;
                ctx.Redraw();
            },
            () =>
            {
                image.IsLoaded = false;
                ctx.Redraw();
            }));

        ctx.Msg($"IMAGE U: đã gỡ nạp '{DeriveName(image)}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>IMAGE D — tháo khỏi bản vẽ (có Undo/Redo).</summary>
    public static CommandResult Detach(CommandContext ctx, string rawName)
    {
        var image = FindByName(ctx, rawName);
        if (image == null)
        {
            ctx.Msg($"IMAGE D: không tìm thấy ảnh '{rawName.Trim()}'.");
            return CommandResult.Continue;
        }

        // The name is taken before removal so the message can still show it.
        var name = DeriveName(image);
        ctx.RemoveWithUndo(new[] { image }, "IMAGE-DETACH");
        ctx.Msg($"IMAGE D: đã tháo '{name}'.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// None or any other value returns Continue without doing anything.
    /// </summary>
    private static CommandResult RunAction(PendingAction action, string name, CommandContext ctx) => action switch
    {
        PendingAction.Attach => Attach(ctx, name),
        PendingAction.Reload => Reload(ctx, name),
        PendingAction.Unload => Unload(ctx, name),
        PendingAction.Detach => Detach(ctx, name),
        _ => CommandResult.Continue
    };

    /// <summary>Duyệt ảnh trong các đối tượng đang hoạt động của bản vẽ.</summary>
    public static List<CadImageReference> EnumerateImages(CommandContext ctx)
        => ctx.Document.ActiveEntities.OfType<CadImageReference>().ToList();

    /// <summary>Tên ảnh hiển thị bởi IMAGE L (tên file không đuôi).</summary>
    public static string DeriveName(CadImageReference image)
    {
        // Quotes and spaces are stripped before the file name is taken; an empty path gives the
        // fallback "Image".
        var path = (image.Path ?? "").Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
            return "Image";

        // For example, "C:\img\logo.png" gives "logo"; a path with no file part falls back to
        // "Image".
        var name = Path.GetFileNameWithoutExtension(Path.GetFileName(path));
        return string.IsNullOrEmpty(name) ? "Image" : name;
    }

    /// <summary>Trạng thái hiển thị trong IMAGE L.</summary>
    public static string FormatStatus(CadImageReference image, string? documentFilePath)
    {
        // Unloaded takes precedence; a loaded image whose file cannot be found is reported as
        // Missing.
        if (!image.IsLoaded)
            return "Unloaded";

        return image.TryCheckExists(documentFilePath, out _) ? "Loaded" : "Missing";
    }

    /// <summary>Tìm ảnh theo tên, đường dẫn gốc hoặc tên file (case-insensitive).</summary>
    public static CadImageReference? FindByName(CommandContext ctx, string nameOrPath)
    {
        // An empty key matches nothing rather than the first image.
        var key = (nameOrPath ?? "").Trim().Trim('"');
        if (string.IsNullOrEmpty(key))
            return null;

        // Three passes run in priority order: display name, then full stored path, then file name
        // with extension. In each pass the first image in entity order wins, so images with the
        // same display name resolve to the earlier one.
        var images = EnumerateImages(ctx);
        foreach (var img in images)
        {
            if (string.Equals(DeriveName(img), key, StringComparison.OrdinalIgnoreCase))
                return img;
        }

        foreach (var img in images)
        {
            if (string.Equals(img.Path, key, StringComparison.OrdinalIgnoreCase))
                return img;
        }

        // So khớp tên file (script có thể viết "logo.png" thay vì "logo")
        string? keyFile = null;
        // If extracting the file name throws, the raw key is compared instead.
        try
        {
            keyFile = Path.GetFileName(key);
        }
        catch
        {
            keyFile = key;
        }

        // A key that ends in a separator, such as "C:\img\", has an empty file name and matches
        // nothing.
        if (string.IsNullOrEmpty(keyFile))
            return null;

        foreach (var img in images)
        {
            string? fileName;
            try
            {
                fileName = Path.GetFileName(img.Path);
            }
            catch
            {
                // If the stored path cannot be split, it is compared whole.
                fileName = img.Path;
            }

            if (string.Equals(fileName, keyFile, StringComparison.OrdinalIgnoreCase))
                return img;
        }

        return null;
    }

    /// <summary>
    /// Step drives the input routing in OnText; PendingAction selects the branch in RunAction.
    /// </summary>
    private enum Step { Option, Name }
    private enum PendingAction { None, Attach, Reload, Unload, Detach }
}
