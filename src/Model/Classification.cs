/*
 * Grades a piece of wood into a strength class from its MOE and its density. Coniferous wood uses
 * table C and all other wood uses table D. Each value is first checked against the table's lowest
 * minimum and the maximum from the settings, and falls back to a band lookup only when it lies
 * inside that range. The weaker of the two resulting classes becomes the final class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PortableLumberGrader.Model;

public static class Classification
{
    /// <summary>
    /// Sentinel classes with infinite minima. They bound the outermost bands in Enumerate and stand
    /// for values below the lowest class or above the settings maximum.
    /// </summary>
    internal static readonly Class UnderRange = new(double.NegativeInfinity, double.NegativeInfinity, "-inf");
    internal static readonly Class OverRange = new(double.PositiveInfinity, double.PositiveInfinity, "+inf");

    /// <summary>
    /// Record equality compares all three fields, so any Class equal to a sentinel by value also
    /// counts as that sentinel.
    /// </summary>
    internal static bool IsUnderRange(Class c) => UnderRange == c;
    internal static bool IsOverRange(Class c) => OverRange == c;

    /// <summary>
    /// Minimum modulus of elasticity and minimum density that a piece needs for the named class.
    /// </summary>
    public record Class
        (double MinMOE, double MinDEN, string Name);

    internal static class Classes
    {
        /// <summary>
        /// Both tables are sorted by ascending minima. A class's index is its strength rank, which
        /// Classify compares, so reordering entries changes the grading.
        /// </summary>
        internal static readonly Class[] C =
                [
            new(7.0, 290, "C14"),
            new(8.0, 310, "C16"),
            new(9.0, 320, "C18"),
            new(9.5, 330, "C20"),
            new(10.0, 340, "C22"),
            new(11.0, 350, "C24"),
            new(11.5, 360, "C27"),
            new(12.0, 380, "C30"),
            new(13.0, 390, "C35"),
            new(14.0, 400, "C40"),
            new(15.0, 410, "C45"),
            new(16.0, 430, "C50")
                ];

        internal static readonly Class[] D =
                [
            new(9.5, 475, "D18"),
            new(10.0, 485, "D24"),
            new(10.5, 510, "D27"),
            new(11.0, 530, "D30"),
            new(12.0, 540, "D35"),
            new(13.0, 550, "D40"),
            new(13.5, 580, "D45"),
            new(14.0, 620, "D50"),
            new(15.5, 660, "D55"),
            new(17.0, 700, "D60"),
            new(18.5, 750, "D65"),
            new(20.0, 800, "D70"),
            new(22.0, 850, "D75"),
            new(24.0, 900, "D80")
                ];

        /// <summary>
        /// The first entry of each table sets the lower limit; anything below it is under range.
        /// </summary>
        internal static double RangeMinConiferousMOE_C_GPa => C[0].MinMOE;
        internal static double RangeMinDeciduousMOE_C_GPa => D[0].MinMOE;

        internal static double RangeMinConiferousDensity_KgPerM3 => C[0].MinDEN;
        internal static double RangeMinDeciduousDensity_KgPerM3 => D[0].MinDEN;

        internal static double GetRangeMinMOE_C_GPa(bool isConiferous) => isConiferous ? RangeMinConiferousMOE_C_GPa : RangeMinDeciduousMOE_C_GPa;
        internal static double GetRangeMinDensity_KgPerM3(bool isConiferous) => isConiferous ? RangeMinConiferousDensity_KgPerM3 : RangeMinDeciduousDensity_KgPerM3;

        /// <summary>
        /// Upper limits come from the settings rather than the tables, so they can change at run
        /// time.
        /// </summary>
        internal static double GetRangeMaxMOE_C_GPa(AppSettings settings) => settings.IsConiferous ? settings.RangeMaxConiferousMOE_C_GPa : settings.RangeMaxDeciduousMOE_C_GPa;
        internal static double GetRangeMaxDensity_KgPerM3(AppSettings settings) => settings.IsConiferous ? settings.RangeMaxConiferousDensity_KgPerM3 : settings.RangeMaxDeciduousDensity_KgPerM3;

        /// <summary>
        /// Yields half-open bands built from consecutive minima, each labelled with its lower
        /// class. For coniferous MOE with a maximum of 17 the bands are (-inf,7) UnderRange, then
        /// (7,8) C14, and so on up to (16,17) C50, then (17,+inf) OverRange.
        /// </summary>
        private static IEnumerable<(double Low, double High, Class Cls)> Enumerate(AppSettings settings, bool useMoe)
        {
            var classes = settings.IsConiferous ? C : D;

            var prev = UnderRange;
            double low, high;

            foreach (var next in classes)
            {
                low = useMoe ? prev.MinMOE : prev.MinDEN;
                high = useMoe ? next.MinMOE : next.MinDEN;

                yield return (low, high, prev);

                prev = next;
            }

            low = useMoe ? prev.MinMOE : prev.MinDEN;
            high = useMoe ? GetRangeMaxMOE_C_GPa(settings) : GetRangeMaxDensity_KgPerM3(settings);

            yield return (low, high, prev);

            low = high;
            high = useMoe ? OverRange.MinMOE : OverRange.MinDEN;

            yield return (low, high, OverRange);
        }

        internal static Class FindClass(AppSettings settings, double value, bool isMoe)
        {
            // Picks the first band with Low <= value < High. A MOE of 9.7 lands in (9.5,10.0) and
            // yields C20. A value exactly at the settings maximum falls in the last band and
            // yields OverRange. NaN matches no band, so First throws InvalidOperationException.
            var cls = Enumerate(settings, isMoe).First(t => t.Low <= value && value < t.High);

            return cls.Cls;
        }

        /// <summary>
        /// Searches C and then D by exact ordinal name, and throws ArgumentException when no class
        /// matches.
        /// </summary>
        internal static Class FindClass(string name)
            => (C.Concat(D).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal)))
                ?? throw new ArgumentException($"Could not find class name: \"{name}\"!");
    }

    /// <summary>
    /// Grades MOE and density separately and then returns the weaker of the two grades as the final
    /// class.
    /// </summary>
    internal static void Classify
        (double moe_c,
         double den,
         AppSettings settings,
         out Class moeClass,
         out Class denClass,
         out Class finalClass)
    {
        // Null means the value is not yet graded. Only values inside the range stay null and go on
        // to the band lookup.
        moeClass = null!;
        denClass = null!;

        if (settings.IsConiferous)
        {
            // The comparisons are strict, so a value equal to the lowest minimum or to the maximum
            // is left to FindClass.
            if (moe_c < Classes.RangeMinConiferousMOE_C_GPa) moeClass = UnderRange;
            else if (moe_c > settings.RangeMaxConiferousMOE_C_GPa) moeClass = OverRange;

            if (den < Classes.RangeMinConiferousDensity_KgPerM3) denClass = UnderRange;
            else if (den > settings.RangeMaxConiferousDensity_KgPerM3) denClass = OverRange;
        }
        else
        {
            if (moe_c < Classes.RangeMinDeciduousMOE_C_GPa) moeClass = UnderRange;
            else if (moe_c > settings.RangeMaxDeciduousMOE_C_GPa) moeClass = OverRange;

            if (den < Classes.RangeMinDeciduousDensity_KgPerM3) denClass = UnderRange;
            else if (den > settings.RangeMaxDeciduousDensity_KgPerM3) denClass = OverRange;
        }

        // The same table that FindClass used, so IndexOf gives each class's rank.
        var c = settings.IsConiferous ? Classes.C : Classes.D;
        if (moeClass is null) moeClass = Classes.FindClass(settings, moe_c, true);
        if (denClass is null) denClass = Classes.FindClass(settings, den, false);

        // An under-range value ranks below every class and an over-range value above them,
        // so the weaker grade stays the final class.
        int iMoe = IsUnderRange(moeClass) ? -1 : IsOverRange(moeClass) ? int.MaxValue : Array.IndexOf(c, moeClass);
        // For example, a MOE grade of C30 (index 7) and a density grade of C20 (index 3) give C20.
        // When the indexes are equal, the MOE class is taken.
        int iDen = IsUnderRange(denClass) ? -1 : IsOverRange(denClass) ? int.MaxValue : Array.IndexOf(c, denClass);

        // the lower class index becomes the final class:
        finalClass = iDen < iMoe ? denClass : moeClass;
    }
}
