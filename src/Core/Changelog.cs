/*
 * Reads the changelog markdown embedded in the assembly and splits it into entries at lines
 * starting "##", collecting the "- " lines under each heading as items. The first heading in the
 * text counts as the latest version, and ModInstaller uses it as the bundled mod version.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Журнал версий: один md-файл для всех частей. Сборка тянет его весь,
/// версия сборки — из его верха. Формат записи:
///   ## 1.3.10 — загадочное название
///   - пункт
///   - пункт
/// </summary>
public static class Changelog
{
    public class Entry
    {
        public string Version { get; set; }
        public string Title { get; set; }
        public List<string> Items { get; set; } = new();
        public string Header => "Версия " + Version + (string.IsNullOrEmpty(Title) ? "" : " — " + Title);
    }

    public static string Bundled
    {
        get
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Changelog.md");
            // A missing resource gives empty text, so Parse returns no entries and LatestVersion
            // returns "?".
            if (s == null) return "";
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }
    }

    public static List<Entry> Parse(string md)
    {
        var entries = new List<Entry>();
        Entry? cur = null;
        foreach (var raw in (md ?? "").Split('\n'))
        {
            var line = raw.Trim();
            // The version is the first run with no whitespace, em dash or hyphen, then an optional
            // dash; e.g. "## 1.3.10 — Title" gives "1.3.10" and "Title", while "## 1.3.10-beta"
            // gives "1.3.10" with title "beta".
            var m = Regex.Match(line, @"^##\s*([^\s—-]+)\s*[—-]?\s*(.*)$");
            if (m.Success)
            {
                cur = new Entry { Version = m.Groups[1].Value, Title = m.Groups[2].Value.Trim() };
                entries.Add(cur);
            }
            else if (cur != null && line.StartsWith("- "))
            {
                cur.Items.Add(line.Substring(2));
            }
        }
        return entries;
    }

    public static string LatestVersion(string md) => Parse(md).FirstOrDefault()?.Version ?? "?";
}
