// Stand-in for the Zennorio.Translation3 library (not available here): own code written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zennorio.Translation3
{
    /// <summary>
    /// All languages of a translation table, read from CSV: UTF-8, comma-separated, RFC 4180 quoting
    /// (a field may be in double quotes, "" is a quote inside it, quoted fields may hold commas and
    /// line breaks). The first row is `category,key,` followed by one culture name per language
    /// (e.g. `category,key,en-US,de-DE`); the first language is the default. Every further row is the
    /// category (empty = the null category), the key and one text per language; an empty text
    /// means the language has none. Blank lines are ignored.
    /// </summary>
    public sealed class TranslationDictList
    {
        private readonly TranslationDict[] dicts;

        private TranslationDictList(TranslationDict[] dicts)
        {
            this.dicts = dicts;
            this.SupportedLanguages = dicts.Select(d => d.Language).ToArray();
        }

        /// <summary>In CSV column order; the first is the default language.</summary>
        public IReadOnlyList<CultureInfo> SupportedLanguages { get; }

        public static TranslationDictList LoadFromCSV(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                text = reader.ReadToEnd();

            var rows = ParseCsv(text).Where(r => !(r.Count == 1 && r[0].Length == 0)).ToList();
            if (rows.Count == 0 || rows[0].Count < 3)
                throw new InvalidDataException("The translation CSV needs a header row: category,key,<language>,...");

            var header = rows[0];
            var dicts = header.Skip(2).Select(name => new TranslationDict(CultureInfo.GetCultureInfo(name.Trim()))).ToArray();
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                if (row.Count < 2 || row[1].Length == 0)
                    throw new InvalidDataException($"Translation CSV row {r + 1} has no key.");
                var category = row[0].Length == 0 ? null : row[0];
                for (int i = 0; i < dicts.Length && i + 2 < row.Count; i++)
                {
                    if (row[i + 2].Length != 0)
                        dicts[i].Set(category, row[1], row[i + 2]);
                }
            }
            return new TranslationDictList(dicts);
        }

        /// <summary>The supported language of CultureInfo.CurrentUICulture, else the first one.</summary>
        public CultureInfo GetDefaultLanguageForCurrentSystem()
        {
            return this.SupportedLanguages.FirstOrDefault(l => LanguageComparer.Default.Equals(l, CultureInfo.CurrentUICulture))
                ?? this.SupportedLanguages[0];
        }

        /// <summary>
        /// The dictionary of language (matched by LanguageComparer). For a language that is not
        /// supported (or null): the first language's dictionary when fallBackToDefault is true,
        /// else null.
        /// </summary>
        public TranslationDict GetDict(CultureInfo language, bool fallBackToDefault)
        {
            return this.dicts.FirstOrDefault(d => LanguageComparer.Default.Equals(d.Language, language))
                ?? (fallBackToDefault ? this.dicts[0] : null);
        }

        /// <summary>RFC 4180 records; a line break is CRLF or LF.</summary>
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
                i++;
            }
            if (inQuotes)
                throw new InvalidDataException("The translation CSV ends inside a quoted field.");
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
