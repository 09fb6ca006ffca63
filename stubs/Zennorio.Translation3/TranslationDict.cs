// Stand-in for the Zennorio.Translation3 library (not available here): own code written from its callers.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zennorio.Translation3
{
    /// <summary>
    /// The texts of one language, by category and key. The null category holds the keys that are
    /// looked up without a category ("Error", "Open", status keys, ...).
    /// </summary>
    public sealed class TranslationDict
    {
        // The null category is stored under "", which the CSV writes as an empty category cell.
        private readonly Dictionary<string, Dictionary<string, string>> categories = new Dictionary<string, Dictionary<string, string>>();

        internal TranslationDict(CultureInfo language)
        {
            this.Language = language;
        }

        public CultureInfo Language { get; }

        /// <summary>
        /// The text of key in category. A null category or key never throws. When there is no text:
        /// with returnNullIfMissing false (what the program passes) the key itself is returned, so a
        /// missing text shows up as its key and the result is never null (a null key gives "");
        /// with true, null is returned.
        /// </summary>
        public string this[string category, string key, bool returnNullIfMissing]
        {
            get
            {
                if (key != null &&
                    this.categories.TryGetValue(category ?? string.Empty, out var texts) &&
                    texts.TryGetValue(key, out var text))
                {
                    return text;
                }
                return returnNullIfMissing ? null : key ?? string.Empty;
            }
        }

        /// <summary>The text of key in the null category; see the other indexer.</summary>
        public string this[string key, bool returnNullIfMissing] => this[null, key, returnNullIfMissing];

        internal void Set(string category, string key, string text)
        {
            category = category ?? string.Empty;
            if (!this.categories.TryGetValue(category, out var texts))
            {
                texts = new Dictionary<string, string>();
                this.categories.Add(category, texts);
            }
            texts[key] = text;
        }

        /// <summary>The keys and texts of one category (none when it is missing); used to label the views.</summary>
        internal IEnumerable<KeyValuePair<string, string>> GetCategory(string category)
        {
            return this.categories.TryGetValue(category ?? string.Empty, out var texts)
                ? texts
                : Enumerable.Empty<KeyValuePair<string, string>>();
        }
    }
}
