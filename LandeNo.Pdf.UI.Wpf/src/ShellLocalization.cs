/*
 * Picks the UI text for a language. English returns the given English string, Traditional Chinese
 * converts the simplified string through a JSON table embedded in the assembly, and any other
 * value returns the simplified string. The conversion first tries an exact key. It then tries
 * templates built from keys that contain braces, where each placeholder becomes a lazy regex
 * capture and the captured text is spliced into the translated text. Both tables are built once,
 * during static initialization.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO;
using System.Reflection;

namespace LandeNo.Pdf.UI.Wpf;

public static class ShellLocalization
{
    private static readonly IReadOnlyDictionary<string, string> Traditional = LoadTraditional();
    /// <summary>
    /// Sorting by longest source first means a more specific template is tried before a shorter one
    /// that could also match.
    /// </summary>
    private static readonly IReadOnlyList<TemplateTranslation> TraditionalTemplates = Traditional
        .Where(static pair => pair.Key.Contains('{', StringComparison.Ordinal))
        .Select(static pair => TemplateTranslation.Create(pair.Key, pair.Value))
        .OrderByDescending(static template => template.SourceLength)
        .ToArray();

    public static string Text(ShellLanguage language, string simplifiedChinese, string english) => language switch
    {
        ShellLanguage.TraditionalChinese => TraditionalText(simplifiedChinese),
        ShellLanguage.English => english,
        _ => simplifiedChinese
    };

    public static string TraditionalText(string simplifiedChinese)
    {
        if (Traditional.TryGetValue(simplifiedChinese, out var exact))
        {
            return exact;
        }

        // The first matching template wins, so the source-length order decides which template is
        // used.
        foreach (var template in TraditionalTemplates)
        {
            var match = template.Pattern.Match(simplifiedChinese);
            if (match.Success)
            {
                return template.Apply(match);
            }
        }

        // Text with no translation falls back to the input unchanged.
        return simplifiedChinese;
    }

    public static bool HasTraditionalResource(string simplifiedChinese) =>
        Traditional.ContainsKey(simplifiedChinese) ||
        TraditionalTemplates.Any(template => template.Pattern.IsMatch(simplifiedChinese));

    private static IReadOnlyDictionary<string, string> LoadTraditional()
    {
        var assembly = typeof(ShellLocalization).Assembly;
        // Single throws if no resource name, or more than one, ends with this suffix, so the type
        // initializer fails instead of choosing a resource.
        var resourceName = assembly.GetManifestResourceNames()
            .Single(static name => name.EndsWith("Localization.TraditionalChinese.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Traditional Chinese localization resource is unavailable.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidOperationException("Traditional Chinese localization resource is invalid.");
    }

    private sealed record TemplateTranslation(Regex Pattern, string[] Segments, int SourceLength)
    {
        private static readonly Regex Placeholder = new(@"\{[^{}]+\}", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static TemplateTranslation Create(string source, string target)
        {
            var pattern = new StringBuilder("^");
            var start = 0;
            foreach (Match placeholder in Placeholder.Matches(source))
            {
                pattern.Append(Regex.Escape(source[start..placeholder.Index]));
                // With the ^ and $ anchors, a source "a {n} b" matches only text that starts with
                // "a ", ends with " b", and has at least one character between them.
                pattern.Append("(.+?)");
                start = placeholder.Index + placeholder.Length;
            }

            pattern.Append(Regex.Escape(source[start..]));
            pattern.Append('$');
            return new(
                new(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.Singleline),
                Placeholder.Split(target),
                source.Length);
        }

        public string Apply(Match match)
        {
            // For example, the target "X{0}Y" splits into ["X","Y"], and a match that captures "5"
            // produces "X5Y".
            var text = new StringBuilder(Segments[0]);
            for (var index = 1; index < Segments.Length; index++)
            {
                text.Append(match.Groups[index].Value);
                text.Append(Segments[index]);
            }

            return text.ToString();
        }
    }
}
