namespace PortableLumberGrader.ViewModel
{
    public partial class SettingsViewModel
    {
        /// <summary>
        /// The same rules OnOKClicked checks before it stores: every entry parses within its range
        /// and the minimum velocity is strictly below the maximum.
        /// </summary>
        public bool IsOkButtonEnabled =>
            TriggerSuppressionDurationMS.HasValue &&
            FFTSearchRange_MinVelocityMps.HasValue && FFTSearchRange_MaxVelocityMps.HasValue && FFTSearchRange_MinVelocityMps.Value < FFTSearchRange_MaxVelocityMps &&
            SecondaryPeakDetectionSensitivity_Percentage.HasValue && SecondaryPeakDetectionFrequencyRange_Percentage.HasValue &&
            MaxConiferousMoeCalcGPa.HasValue && MaxConiferousDensity_KgPerM3.HasValue && MaxDeciduousMoeCalcGPa.HasValue && MaxDeciduousDensity_KgPerM3.HasValue && MinSNR_dB.HasValue &&
            AutoIncrementOnGoodSampleCount != null;
    }
}
