using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GuitarVideoBuilder2.Tests;

/// <summary>
/// A key missing from a dictionary shows up only at run time, as the bare key in the UI, so the
/// sources are scanned here for every key they use. WPF is not needed: the dictionaries are read
/// as plain XML.
/// </summary>
public class LocalizationKeysTests
{
    private static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string[] Cultures = { "ja-JP", "en-US" };

    private static string SrcDirectory([CallerFilePath] string testFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "src"));

    private static Dictionary<string, string> ReadStrings(string culture)
    {
        var document = XDocument.Load(Path.Combine(SrcDirectory(), "Localization", $"Strings.{culture}.xaml"));
        var entries = document.Root!.Elements()
            .Select(e => (Key: (string?)e.Attribute(XamlNamespace + "Key"), e.Value))
            .ToList();
        Assert.All(entries, entry => Assert.False(string.IsNullOrEmpty(entry.Key)));
        // ToDictionary throws on a duplicate key, which WPF would reject when loading.
        return entries.ToDictionary(entry => entry.Key!, entry => entry.Value);
    }

    private static IEnumerable<string> SourceFiles(string pattern) =>
        Directory.EnumerateFiles(SrcDirectory(), pattern, SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                           && !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    private static IEnumerable<string> Literals(string code) =>
        Regex.Matches(code, "\"([A-Za-z0-9_]+)\"").Select(m => m.Groups[1].Value);

    /// <summary>
    /// L("Key"), L(flag ? "A" : "B"), L(variable) with the literals assigned to that variable,
    /// SetResourceReference(property, "Key" or a ternary), and {DynamicResource Key} in XAML.
    /// </summary>
    private static SortedSet<string> UsedKeys()
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in SourceFiles("*.cs"))
        {
            var code = File.ReadAllText(file);
            foreach (Match call in Regex.Matches(code, @"\bL\(([^()]*)\)"))
            {
                var argument = call.Groups[1].Value.Trim();
                keys.UnionWith(Literals(argument));
                if (Regex.IsMatch(argument, @"^\w+$"))
                {
                    foreach (Match assignment in Regex.Matches(code, $@"\b{argument}\s*=(?!=)([^;]*);"))
                    {
                        keys.UnionWith(Literals(assignment.Groups[1].Value));
                    }
                }
            }

            foreach (Match call in Regex.Matches(code, @"SetResourceReference\(([^;]*)\);"))
            {
                keys.UnionWith(Literals(call.Groups[1].Value));
            }
        }

        foreach (var file in SourceFiles("*.xaml"))
        {
            keys.UnionWith(Regex.Matches(File.ReadAllText(file), @"\{DynamicResource\s+(\w+)\}")
                .Select(m => m.Groups[1].Value));
        }

        return keys;
    }

    [Fact]
    public void EveryKeyTheSourcesUseIsDefinedInEachLanguage()
    {
        var used = UsedKeys();
        // Spot checks that the scan sees each kind of use.
        Assert.Superset(
            new SortedSet<string>
            {
                "Error_FFmpegMissing", "Fmt_InKeyframe", "Fmt_In", "MuxDialog_Filter_Mov",
                "Mux_RunningReencode", "Mux_Running", "Tab_Cut", "About_Version",
            },
            used);

        var missing = Cultures.SelectMany(
            culture => used.Except(ReadStrings(culture).Keys).Select(key => $"{culture}: {key}"));
        Assert.Empty(missing);
    }

    [Fact]
    public void BothLanguagesHoldTheSameKeysAndFormatArguments()
    {
        var ja = ReadStrings("ja-JP");
        var en = ReadStrings("en-US");
        Assert.Equal(ja.Keys.Order(StringComparer.Ordinal), en.Keys.Order(StringComparer.Ordinal));

        static string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());
        Assert.All(ja.Keys, key => Assert.Equal(Placeholders(ja[key]), Placeholders(en[key])));
    }
}
