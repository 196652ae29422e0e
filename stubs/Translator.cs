// Stand-in for the game: translation through the Keyed language files, tagged strings and text helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string text) { rawText = text; }

        public string RawText => rawText ?? "";

        /// <summary>
        /// Resolve returns the raw text, with any tags left as they are. The game's TaggedString
        /// resolves its tags.
        /// </summary>
        public string Resolve() => RawText;

        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());

        public bool NullOrEmpty() => string.IsNullOrEmpty(rawText);

        public static implicit operator string(TaggedString t) => t.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);

        public override string ToString() => RawText;
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }

        public override string ToString() => arg?.ToString() ?? "";
    }

    // The loaded language: the game's own keys and every loaded mod's Keyed files.
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>
        {
            ["Confirm"] = "Confirm",
            ["GoBack"] = "Go back",
            ["CancelButton"] = "Cancel",
            ["CloseButton"] = "Close",
            ["StoragePriorityUnstored"] = "unstored",
            ["StoragePriorityLow"] = "low",
            ["StoragePriorityNormal"] = "normal",
            ["StoragePriorityPreferred"] = "preferred",
            ["StoragePriorityImportant"] = "important",
            ["StoragePriorityCritical"] = "critical",
            ["Priority"] = "Priority",
            ["HitPoints"] = "Hit points",
        };

        public static void LoadKeyedFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    if (node is XmlElement e)
                        Keyed[e.Name] = e.InnerText.Replace("\\n", "\n");
            }
        }
    }

    public static class Translator
    {
        static readonly Regex Placeholder = new Regex(@"\{([A-Za-z0-9_]+)\}");

        public static bool CanTranslate(this string key) => key != null && LanguageDatabase.Keyed.ContainsKey(key);

        public static TaggedString Translate(this string key)
        {
            if (key != null && LanguageDatabase.Keyed.TryGetValue(key, out var text)) return text;
            Log.Warning("Translation key not found: " + key);
            return key;
        }

        public static TaggedString Translate(this string key, params object[] args)
        {
            string text = Translate(key);
            args ??= Array.Empty<object>();
            return Placeholder.Replace(text, m =>
            {
                var name = m.Groups[1].Value;
                if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                    return i < args.Length ? Format(args[i]) : m.Value;
                foreach (var a in args)
                    if (a is NamedArgument n && string.Equals(n.label, name, StringComparison.OrdinalIgnoreCase))
                        return Format(n.arg);
                return m.Value;
            });
        }

        static string Format(object o) => o switch
        {
            NamedArgument n => Format(n.arg),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => o?.ToString() ?? "",
        };
    }

    public static class TranslatorFormattedStringExtensions
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string CapitalizeFirst(this string s)
            => string.IsNullOrEmpty(s) || char.IsUpper(s[0]) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Both Colorize overloads return the text unchanged. The game wraps it in a rich text
        /// colour tag.
        /// </summary>
        public static string Colorize(this string s, Color color) => s;

        public static TaggedString Colorize(this TaggedString s, Color color) => s;

        public static string ToCommaList(this IEnumerable<string> items, bool useAnd = false)
        {
            var list = items?.ToList() ?? new List<string>();
            if (list.Count == 0) return "";
            if (list.Count == 1) return list[0];
            if (!useAnd) return string.Join(", ", list);
            return string.Join(", ", list.Take(list.Count - 1)) + " and " + list[list.Count - 1];
        }
    }

    public abstract class LanguageWorker
    {
        public virtual string Pluralize(string str, int count = -1) => str;
    }

    public class LanguageWorker_English : LanguageWorker
    {
        public override string Pluralize(string str, int count = -1)
        {
            if (str.NullOrEmpty() || count == 1) return str;
            char last = str[^1];
            char before = str.Length > 1 ? str[^2] : ' ';
            if (last == 'y' && "aeiou".IndexOf(before) < 0) return str[..^1] + "ies";
            if (last == 's' || last == 'x' || str.EndsWith("ch") || str.EndsWith("sh")) return str + "es";
            return str + "s";
        }
    }
}
