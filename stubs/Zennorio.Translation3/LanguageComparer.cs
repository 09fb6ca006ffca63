// Stand-in for the Zennorio.Translation3 library (not available here): own code written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation3
{
    /// <summary>
    /// Cultures are equal when their languages are (TwoLetterISOLanguageName), so "de-AT" equals "de".
    /// Two nulls are equal; null never equals a culture.
    /// </summary>
    public sealed class LanguageComparer : IEqualityComparer<CultureInfo>
    {
        public static LanguageComparer Default { get; } = new LanguageComparer();

        private LanguageComparer()
        {
        }

        public bool Equals(CultureInfo x, CultureInfo y)
        {
            if (x == null || y == null)
                return x == null && y == null;
            return string.Equals(x.TwoLetterISOLanguageName, y.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(CultureInfo obj)
        {
            return obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TwoLetterISOLanguageName);
        }
    }
}
