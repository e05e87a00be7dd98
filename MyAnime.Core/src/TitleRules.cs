using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MyAnime.Core;

/// <summary>Titre d'affichage et clé de tri alphabétique / lettre d'accès rapide A-Z.</summary>
public static partial class TitleRules
{
    // Article français initial (l', le, la, les) retiré pour le tri.
    [GeneratedRegex(@"^(l['’]\s*|le\s+|la\s+|les\s+)", RegexOptions.IgnoreCase)]
    private static partial Regex LeadingArticle();

    /// <summary>Custom manuel → FR → EN → original.</summary>
    public static string DisplayTitle(string? custom, string? fr, string? en, string original) =>
        (new[] { custom, fr, en, original }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim()) ?? "(sans titre)";

    /// <summary>Comparateur texte : culture fr-FR, casse ignorée.</summary>
    public static readonly StringComparer SortComparer = StringComparer.Create(new CultureInfo("fr-FR"), ignoreCase: true);

    /// <summary>
    /// The article is removed before accents, so "L’Été" becomes "ETE". A word such as "Lesson" is
    /// kept because "les" must be followed by whitespace.
    /// </summary>
    public static string SortKey(string title)
    {
        // NormalizationForm.FormD décompose é → e + accent (strip accents analogue)
        var stripped = LeadingArticle().Replace(title.Trim(), "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(stripped.Length);
        foreach (var c in stripped)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Characters are recomposed after the marks are dropped, then upper-cased with invariant
        // rules.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>Lettre barre de lettres : chiffre/symbole/autre script → #.</summary>
    public static char Letter(string title)
    {
        var k = SortKey(title);
        // Only A to Z gets its own letter. Digits, symbols, other scripts and an empty key all map
        // to '#'.
        return k.Length > 0 && k[0] is >= 'A' and <= 'Z' ? k[0] : '#';
    }
}
