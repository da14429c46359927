namespace GalbeLix.App;

using System;
using System.Linq;
using System.Windows;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core.NgonNgu;

/// <summary>
/// Switches the application's own UI language at run time by swapping the
/// <c>pack://... /Themes/Strings.&lt;code&gt;.xaml</c> dictionary.
/// </summary>
public static class UiLanguageSwitcher
{
    public const string DefaultCode = "en";

    /// <summary>Fires after the UI language changes, on the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>The code of the UI language currently loaded; <c>"en"</c> by default.</summary>
    public static string Current => _current;

    /// <summary>
    /// Switches the whole application's UI language to <paramref name="code"/>.
    /// Returns <c>false</c> when the matching dictionary cannot be loaded or no WPF
    /// application is running.
    /// </summary>
    /// <param name="code">Any language code; an unsupported one falls back to the default.</param>
    public static bool Apply(string code)
    {
        // Unsupported codes fall back to "en"; the code is normalized before the comparison so an
        // equivalent code takes the early return.
        code = CatalogLanguages.IsSupported(code) ? CatalogLanguages.NormalizeCode(code) : DefaultCode;
        if (code == _current)
            return true;

        Application? app = Application.Current;
        if (app is null)
            return false;

        ResourceDictionary fresh;
        try
        {
            // Loading a missing or broken dictionary throws; returning here leaves the merged
            // dictionaries and Current unchanged.
            fresh = new ResourceDictionary { Source = StringsUri(code) };
        }
        catch (Exception)
        {
            return false;
        }

        var merged = app.Resources.MergedDictionaries;
        // Only the current language's dictionary is removed, matched by path suffix and ignoring
        // case, so other merged dictionaries stay in place.
        Uri oldUri = StringsUri(_current);
        ResourceDictionary? old = merged.FirstOrDefault(d => d.Source is not null && UriMatches(d.Source, oldUri));
        if (old is not null)
            merged.Remove(old);
        // If no old dictionary was found, the new one is simply added.
        merged.Add(fresh);

        // State is updated only after the swap succeeds, and Changed fires last so listeners read
        // the new Current.
        _current = code;
        NgonNguLenh.Ma = code;
        Changed?.Invoke();
        return true;
    }

    private static bool UriMatches(Uri source, Uri relative)
        => source.OriginalString.EndsWith(relative.OriginalString, StringComparison.OrdinalIgnoreCase);

    private static Uri StringsUri(string code)
        => new($"pack://application:,,,/ZalleTia;component/Themes/Strings.{code}.xaml", UriKind.Absolute);

    private static string _current = DefaultCode;
}
