/*
 * Keeps the program's settings in one shared instance, reads them from and writes them to a JSON
 * file under the user's local application data folder, and also makes separate per-measurement
 * copies. Loading runs every Load helper, and each helper passes the value it finds, or a default,
 * through the public setter, so a file value is checked the same way as a value set in code. Every
 * setter returns without storing or marking anything when the value is out of range or equal to
 * the current one. A real change sets HasChanged, and TrySaveCurrentSettingsIfChanged writes the
 * file only while that flag is set. A measurement instance swaps the user and device fields for
 * board dimensions in its JSON and accepts nulls where the shared instance throws.
 */
using Newtonsoft.Json.Linq;
using UnitsNet;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Zennorio.Log;
using Zennorio.Translation3;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Zennorio.WPF.Utils;
using System.Xaml;

namespace PortableLumberGrader.Model
{
  /// <summary>
  /// One class covers two roles, told apart by IsMeasurementSettings: the shared application
  /// settings and the per-measurement copies, which also carry board dimensions.
  /// </summary>
  public class AppSettings
  {
    // Declared before Current, whose language field is initialised from it.
    private static readonly CultureInfo DefaultCurrentLanguage =
      Translations.AllTranslations.GetDefaultLanguageForCurrentSystem();

    /// <summary>
    /// The single shared instance used by the static load and save methods. Code outside this class
    /// reaches it through this field only, because the constructor is private.
    /// </summary>
    internal static readonly AppSettings Current = new AppSettings(false);

    /// <summary>
    /// Set once, during static initialization, from the version text embedded in the assembly.
    /// </summary>
    public static Version CurrentAppVersion { get; } = LoadVersion();

    /// <summary>
    /// Lock guarding HasChanged and the properties that lock explicitly. Other properties read and
    /// write their fields without it. Monitor locks are reentrant, so a setter that holds this lock
    /// can still call MarkAsChanged, which takes it again.
    /// </summary>
    private readonly object syncLock = new object();

    /// <summary>
    /// Private: instances come only from Current and FromJsonString, which includes
    /// CloneForMeasurement.
    /// </summary>
    private AppSettings(bool isMeasurementSettings)
    {
      this.IsMeasurementSettings = isMeasurementSettings;
    }

    /// <summary>
    /// Copies through a JSON round trip, so the copy gets exactly what SaveToJson_Unlocked writes
    /// for this instance. When the source is the shared instance, no length_cm, width_cm or
    /// height_cm keys are written, so the copy starts with null dimensions. Dimensions carry over
    /// only when the source is itself a measurement instance.
    /// </summary>
    internal AppSettings CloneForMeasurement()
    {
      return AppSettings.FromJsonString(this.ToJsonString(indent: false), isMeasurementSettings: true);
    }

    /// <summary>
    /// Fixed at construction. It decides which groups of keys are saved and loaded, and whether the
    /// nullable moisture and CKDR setters accept null.
    /// </summary>
    public bool IsMeasurementSettings { get; }

    /// <summary>
    /// The folder under the per-user local application data folder that holds settings.json. It is
    /// built again on each read.
    /// </summary>
    internal static string SettingsDirPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennorio PortableLumberGrader");

    private static string SettingsFilePath => Path.Combine(AppSettings.SettingsDirPath, "settings.json");

    /// <summary>
    /// GetManifestResourceStream returns null for a missing resource, and the StreamReader
    /// constructor then throws. Because this runs in a static initializer, that failure stops the
    /// type from initializing at all.
    /// </summary>
    private static Version LoadVersion()
    {
      using Stream s = typeof( AppSettings ).Assembly.GetManifestResourceStream( "PortableLumberGrader.version.txt" );
      using StreamReader sr = new StreamReader( s );

      return new Version( sr.ReadToEnd() );
    }

    /// <summary>
    /// Dirty flag. Every setter that stores a new value sets it through MarkAsChanged. Only
    /// TryLoadCurrentSettings and a successful save clear it.
    /// </summary>
    private bool _hasChanged;
    public bool HasChanged
    {
      get { lock( this.syncLock ) return this._hasChanged;  }
      private set { lock( this.syncLock ) this._hasChanged = value; }
    }

    private void MarkAsChanged()
    {
      this.HasChanged = true;
    }

    /// <summary>
    /// The lock on Current is held for the whole save, so setters that take the same lock can't
    /// change values while the JSON is being built and written.
    /// </summary>
    public static void TrySaveCurrentSettingsIfChanged()
    {
      lock( AppSettings.Current.syncLock )
      {
        try
        {
          // Nothing new since the last load or save, so the file is left as it is.
          if( !AppSettings.Current.HasChanged )
            return;

          JObject jsonObj = AppSettings.Current.SaveToJson_Unlocked();

          // Creates the settings folder on first use. If the folder already exists, nothing
          // happens.
          Directory.CreateDirectory( Path.GetDirectoryName(AppSettings.SettingsFilePath)! );
          using StreamWriter sw = new StreamWriter( AppSettings.SettingsFilePath, append: false );
          JsonHelper.WriteJson( jsonObj, indent: true, sw );

          // Cleared only after a complete write. If anything throws before this, the flag stays
          // set and the next call tries the save again.
          AppSettings.Current.HasChanged = false;
        }
        catch( Exception ex )
        {
          // Save errors are logged and swallowed, so a failed save never reaches the caller.
          FLog.Error( "Failed to save settings file!", ex );
        }
      }
    }

    /// <summary>
    /// Takes this instance's lock, not the one on Current, while the properties are read into JSON.
    /// The result has the same shape as the settings file.
    /// </summary>
    public string ToJsonString( bool indent )
    {
      lock( this.syncLock )
      {
        JObject jsonObj = this.SaveToJson_Unlocked();

        StringBuilder sb = new StringBuilder();
        using( StringWriter sw = new StringWriter( sb ) )
          JsonHelper.WriteJson( jsonObj, indent: indent, sw );

        return sb.ToString();
      }
    }

    /// <summary>
    /// Replaces the shared settings with the file's contents. Any failure, such as a missing file,
    /// malformed JSON or a loader that throws, falls back to loading an empty object, which gives
    /// each setting its default.
    /// </summary>
    public static void TryLoadCurrentSettings()
    {
      lock( AppSettings.Current.syncLock )
      {
        try
        {
          using StreamReader sr = new StreamReader( AppSettings.SettingsFilePath );
          JObject jsonObj = JsonHelper.ParseJsonObject( sr, loadLineInfo: true );

          // The loaders run one after another, so an exception in any of them skips the ones after
          // it. The catch block then overwrites the partial result with defaults.
          AppSettings.Current.LoadFrom_Unlocked( jsonObj );
        }
        catch( Exception ex )
        {
          FLog.Error( "Failed to load settings file!", ex );
          try
          {
            // An empty object makes every Find call come back without a value, so each loader
            // applies its default or clears the value. Email and the range-checked setters still
            // keep their previous value when the fallback is rejected.
            AppSettings.Current.LoadFrom_Unlocked( new JObject() );
          }
          catch( Exception e )
          {
            FLog.Error( "Failed to load empty settings!", e );
          }
        }
        finally
        {
          // Loading goes through the public setters, and they mark the settings as changed.
          // Clearing the flag here keeps a load from counting as an unsaved edit, whether it
          // succeeded or failed.
          AppSettings.Current.HasChanged = false;
        }
      }
    }

    /// <summary>
    /// HasChanged is not reset here, so a new instance reports a change whenever a loaded value
    /// differs from its field initializer. Parse or load exceptions reach the caller, unlike in
    /// TryLoadCurrentSettings.
    /// </summary>
    public static AppSettings FromJsonString( string json, bool isMeasurementSettings )
    {
      AppSettings result = new AppSettings( isMeasurementSettings: isMeasurementSettings );
      using StringReader sr = new StringReader( json );
      JObject obj = JsonHelper.ParseJsonObject( sr, loadLineInfo: true );

      result.LoadFrom_Unlocked( obj );

      return result;
    }

    /// <summary>
    /// Writes one property per setting into a new JObject. The caller holds the lock; this method
    /// takes none itself, apart from what individual getters do.
    /// </summary>
    private JObject SaveToJson_Unlocked()
    {
      JObject obj = new JObject();

      // The shared instance saves the device, window, project, language and user fields. A
      // measurement instance saves only its dimensions in their place.
      if( !this.IsMeasurementSettings )
      {
        this.SaveLastScalePortName( obj );
        this.SaveLastAudioDeviceID( obj );
        this.SaveTriggerLevelDB( obj );
        this.SaveRecentProjects( obj );
        this.SaveCurrentLanguage( obj );
        this.SaveMainWindowBounds( obj );
        this.SaveEmail( obj );
        this.SaveAutoIncrementOnGoodSampleCount( obj );
        this.SaveIsSampleIdAutoIncrementEnabled( obj );
        this.SaveLastProjectDirectoryUsed( obj );
        this.SaveMuteSoundPlayback( obj );
      }
      else
      {
        this.SaveLengthCM( obj );
        this.SaveWidthCM( obj );
        this.SaveHeightCM( obj );
      }
      // Shared by both kinds of instance: the species, moisture, grading-range and detection
      // settings.
      this.SaveIsHalfWeight( obj );
      this.SaveIsConiferous( obj );
      this.SaveMoistureContentPercentages( obj );
      this.SaveCKDR( obj );
      this.SaveRangeMaxConiferousMOE_C( obj );
      this.SaveRangeMaxConiferousDensity( obj );
      this.SaveRangeMaxDeciduousMOE_C( obj );
      this.SaveRangeMaxDeciduousDensity( obj );
      this.SaveTriggerSuppressionDurationMS( obj );
      this.SaveIsSecondaryPeakDetectionEnabled( obj );
      this.SaveSecondaryPeakDetectionSensitivity( obj );
      this.SaveSecondaryPeakDetectionFrequencyRange( obj );
      this.SaveFFTSearchRange_MinVelocityMps( obj );
      this.SaveFFTSearchRange_MaxVelocityMps( obj );
      this.SaveMinimumSNR( obj );

      return obj;
    }

    /// <summary>
    /// Unlike saving, this always runs the user and device loaders, even for a measurement
    /// instance. Keys missing from a measurement JSON therefore become their defaults or null.
    /// </summary>
    private void LoadFrom_Unlocked( JObject settings )
    {
      if( settings == null )
        throw new ArgumentNullException( nameof( settings ) );

      this.LoadLastScalePortName( settings );
      this.LoadLastAudioDeviceID( settings );
      this.LoadTriggerLevelDB( settings );
      this.LoadRecentProjects( settings );
      this.LoadCurrentLanguage( settings );
      this.LoadMainWindowBounds( settings );
      this.LoadEmail( settings );
      this.LoadAutoIncrementOnGoodSampleCount( settings );
      this.LoadIsSampleIdAutoIncrementEnabled( settings );
      this.LoadLastProjectDirectoryUsed( settings );
      this.LoadMuteSoundPlayback( settings );

      this.LoadIsHalfWeight( settings );
      this.LoadIsConiferous( settings );
      // Only a measurement instance reads dimensions. The shared instance clears them, even when
      // the JSON contains length_cm and the related keys.
      if( this.IsMeasurementSettings )
      {
        this.LoadLengthCM( settings );
        this.LoadWidthCM( settings );
        this.LoadHeightCM( settings );
      }
      else
      {
        this.LengthCM = null;
        this.WidthCM = null;
        this.HeightCM = null;
      }
      this.LoadMoistureContentPercentages( settings );
      this.LoadCKDR( settings );
      this.LoadRangeMaxConiferousMOE_C( settings );
      this.LoadRangeMaxConiferousDensity( settings );
      this.LoadRangeMaxDeciduousMOE_C( settings );
      this.LoadRangeMaxDeciduousDensity( settings );
      this.LoadTriggerSuppressionDurationMS( settings );
      this.LoadIsSecondaryPeakDetectionEnabled( settings );
      this.LoadSecondaryPeakDetectionSensitivity( settings );
      this.LoadSecondaryPeakDetectionFrequencyRange( settings );
      this.LoadFFTSearchRange_MinVelocityMps( settings );
      this.LoadFFTSearchRange_MaxVelocityMps( settings );
      this.LoadMinimumSNR( settings );
    }

    private string _lastAudioDeviceID;
    public string LastAudioDeviceID
    {
      get { return this._lastAudioDeviceID; }
      set
      {
        // Ordinal comparison, so a change of letter case alone counts as a change and marks the
        // settings dirty.
        if( string.Equals( this._lastAudioDeviceID, value, StringComparison.Ordinal ) )
          return;

        this._lastAudioDeviceID = value;
        this.MarkAsChanged();
      }
    }

    private void SaveLastAudioDeviceID( JObject obj )
    {
      // Null or empty IDs add no key. On load, FindString then finds nothing, so the value comes
      // back the same as before the save.
      if( !string.IsNullOrEmpty( this.LastAudioDeviceID ) )
        obj.Add( JsonHelper.JProperty( "lastAudioDeviceID", this.LastAudioDeviceID ) );
    }

    private void LoadLastAudioDeviceID( JObject obj )
    {
      this.LastAudioDeviceID = JsonHelper.FindString( obj, "lastAudioDeviceID" );
    }

    private string _lastScalePortName;
    public string LastScalePortName
    {
      get { return this._lastScalePortName; }
      set
      {
        if( string.Equals( this._lastScalePortName, value, StringComparison.Ordinal ) )
          return;

        this._lastScalePortName = value;
        this.MarkAsChanged();
      }
    }

    private void SaveLastScalePortName( JObject obj )
    {
      if( !string.IsNullOrEmpty( this.LastScalePortName ) )
        obj.Add( JsonHelper.JProperty( "lastScalePortName", this.LastScalePortName ) );
    }

    private void LoadLastScalePortName( JObject obj )
    {
      this.LastScalePortName = JsonHelper.FindString( obj, "lastScalePortName" );
    }

    private const double DefaultTriggerLevelDB = 0.0;
    private double _triggerLevelDB;
    public double TriggerLevelDB
    {
      get { return this._triggerLevelDB; }
      set
      {
        // NaN and infinities are dropped so the saved JSON always holds a finite number.
        if( double.IsNaN( value ) || double.IsInfinity( value ) ||
            this._triggerLevelDB == value )
          return;

        // Positive values are clamped to 0, so the stored level is never above 0. For example,
        // setting 3 stores 0, and setting -12 stores -12. The equality test above compares the
        // value before it is clamped.
        this._triggerLevelDB = Math.Min( 0, value );
        this.MarkAsChanged();
      }
    }

    private void SaveTriggerLevelDB( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "triggerLevel_dB", this.TriggerLevelDB ) );
    }

    private void LoadTriggerLevelDB( JObject obj )
    {
      // A missing or non-number key gives 0, which is also the field's starting value.
      this.TriggerLevelDB = JsonHelper.FindDouble( obj, "triggerLevel_dB" ) ?? DefaultTriggerLevelDB;
    }


    private const bool DefaultIsHalfWeight = false;
    private bool _isHalfWeight = false;
    public bool IsHalfWeight
    {
      get
      {
        return this._isHalfWeight;
      }
      set
      {
        if( this._isHalfWeight == value )
          return;

        this._isHalfWeight = value;
        this.MarkAsChanged();
      }
    }

    private void SaveIsHalfWeight( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "isHalfWeight", this.IsHalfWeight ) );
    }

    private void LoadIsHalfWeight( JObject obj )
    {
      // GetValueOrDefault gives false for a missing key, the same as DefaultIsHalfWeight.
      this.IsHalfWeight = JsonHelper.FindBoolean( obj, "isHalfWeight" ).GetValueOrDefault() ;
    }


    private const bool DefaultIsConiferous = true;

    private bool _isConiferous = AppSettings.DefaultIsConiferous;
    public bool IsConiferous
    {
      get
      {
        return this._isConiferous;
      }
      set
      {
        if( this._isConiferous == value )
          return;

        this._isConiferous = value;
        this.MarkAsChanged();
      }
    }

    private void SaveIsConiferous( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "isConiferous", this.IsConiferous ) );
    }

    private void LoadIsConiferous( JObject obj )
    {
      this.IsConiferous = JsonHelper.FindBoolean( obj, "isConiferous" ) ?? AppSettings.DefaultIsConiferous;
    }

    private double? _lengthCM;
    public double? LengthCM
    {
      get
      {
        return this._lengthCM;
      }
      set
      {
        // Null is allowed and means no length. A non-null value must be finite and above 0;
        // anything else is ignored, and the old value stays.
        if( value != null &&
            ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value <= 0 ) )
          return;

        // The nullable == is true when both sides are null, so setting null twice marks a change
        // only once.
        if( this._lengthCM == value )
          return;

        this._lengthCM = value;
        this.MarkAsChanged();
      }
    }

    /// <summary>
    /// Converts the stored centimetres into a UnitsNet Length; no length gives null. For example,
    /// 250 gives a Length of 250 cm.
    /// </summary>
    public Length? Length
    {
      get
      {
        if( this.LengthCM == null )
          return null;

        return UnitsNet.Length.FromCentimeters(this.LengthCM.Value);
      }
    }

    private void SaveLengthCM( JObject obj )
    {
      // No key is written for a missing length, and LoadLengthCM turns a missing key back into
      // null.
      if( this.LengthCM == null )
        return;

      obj.Add( JsonHelper.JProperty( "length_cm", this.LengthCM.Value ) );
    }

    private void LoadLengthCM( JObject obj )
    {
      // The explicit JToken-to-double cast throws for a value that can't convert, which aborts the
      // rest of the load. A converted value of 0 or less is rejected by the setter, and the
      // previous length stays.
      if( obj.ContainsKey( "length_cm" ) )
        this.LengthCM = (double)obj["length_cm"]!;
      else
        this.LengthCM = null;
    }

    private double? _widthCM;
    public double? WidthCM
    {
      get
      {
        return this._widthCM;
      }
      set
      {
        // Same rules as LengthCM: null is allowed, and a non-null value must be finite and above
        // 0.
        if( value != null &&
            ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value <= 0 ) )
          return;

        if( this._widthCM == value )
          return;

        this._widthCM = value;
        this.MarkAsChanged();
      }
    }

    public Length? Width
    {
      get
      {
        if( this.WidthCM == null )
          return null;

        return UnitsNet.Length.FromCentimeters(this.WidthCM.Value);
      }
    }

    private void SaveWidthCM( JObject obj )
    {
      if( this.WidthCM == null )
        return;

      obj.Add( JsonHelper.JProperty( "width_cm", this.WidthCM.Value ) );
    }

    private void LoadWidthCM( JObject obj )
    {
      // Same handling as LoadLengthCM, but for the width_cm key.
      if( obj.ContainsKey( "width_cm" ) )
        this.WidthCM = (double)obj["width_cm"]!;
      else
        this.WidthCM = null;
    }

    private double? _heightCM;
    public double? HeightCM
    {
      get
      {
        return this._heightCM;
      }
      set
      {
        // Same rules as LengthCM: null is allowed, and a non-null value must be finite and above
        // 0.
        if( value != null &&
            ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value <= 0 ) )
          return;

        if( this._heightCM == value )
          return;

        this._heightCM = value;
        this.MarkAsChanged();
      }
    }

    public Length? Height
    {
      get
      {
        if( this.HeightCM == null )
          return null;

        return UnitsNet.Length.FromCentimeters(this.HeightCM.Value);
      }
    }

    private void SaveHeightCM( JObject obj )
    {
      if( this.HeightCM == null )
        return;

      obj.Add( JsonHelper.JProperty( "height_cm", this.HeightCM.Value ) );
    }

    private void LoadHeightCM( JObject obj )
    {
      // Same handling as LoadLengthCM, but for the height_cm key.
      if( obj.ContainsKey( "height_cm" ) )
        this.HeightCM = (double)obj["height_cm"]!;
      else
        this.HeightCM = null;
    }


    /// <summary>
    /// Moisture percentages must lie in [7, 30] inclusive. Both current and service moisture start
    /// at 12.
    /// </summary>
    internal const double DefaultMoistureContentPercentage = 12;
    internal const double MaxMoistureContentPercentage = 30;
    internal const double MinMoistureContentPercentage = 7;

    private double? _moistureContent_CurrentPercentage = AppSettings.DefaultMoistureContentPercentage;
    public double? MoistureContent_CurrentPercentage
    {
      get
      {
        return this._moistureContent_CurrentPercentage;
      }
      set
      {
        // Only measurement instances may hold null here. The shared instance throws on null before
        // any range check.
        if( !this.IsMeasurementSettings && value == null )
          throw new ArgumentNullException( nameof( value ) );

        // Out-of-range values are ignored rather than clamped. For example, 35 leaves the previous
        // value in place, while 30 is accepted.
        if( value != null &&
          ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value < AppSettings.MinMoistureContentPercentage || value.Value > MaxMoistureContentPercentage ) )
          return;

        if( this._moistureContent_CurrentPercentage == value )
          return;

        this._moistureContent_CurrentPercentage = value;
        this.MarkAsChanged();
      }
    }

    private double? _moistureContent_ServicePercentage = AppSettings.DefaultMoistureContentPercentage;
    public double? MoistureContent_ServicePercentage
    {
      get
      {
        return this._moistureContent_ServicePercentage;
      }
      set
      {
        // Same null and range rules as MoistureContent_CurrentPercentage.
        if( !this.IsMeasurementSettings && value == null )
          throw new ArgumentNullException( nameof( value ) );

        if( value != null &&
            ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value < AppSettings.MinMoistureContentPercentage || value.Value > MaxMoistureContentPercentage ) )
          return;

        if( this._moistureContent_ServicePercentage == value )
          return;

        this._moistureContent_ServicePercentage = value;
        this.MarkAsChanged();
      }
    }

    /// <summary>
    /// Each percentage is written only when it is not null, so a measurement instance holding null
    /// leaves its key out.
    /// </summary>
    private void SaveMoistureContentPercentages( JObject obj )
    {
      if( this.MoistureContent_CurrentPercentage != null )
        obj.Add( JsonHelper.JProperty( "moistureContent_CurrentPercentage", this.MoistureContent_CurrentPercentage.Value ) );

      if( this.MoistureContent_ServicePercentage != null )
        obj.Add( JsonHelper.JProperty( "moistureContent_ServicePercentage", this.MoistureContent_ServicePercentage.Value ) );
    }

    private void LoadMoistureContentPercentages( JObject obj )
    {
      // A missing key loads 12, never null, so the shared instance's null check is never triggered
      // from a file.
      this.MoistureContent_CurrentPercentage = JsonHelper.FindDouble( obj, "moistureContent_CurrentPercentage") ?? AppSettings.DefaultMoistureContentPercentage;

      this.MoistureContent_ServicePercentage = JsonHelper.FindDouble( obj, "moistureContent_ServicePercentage") ?? AppSettings.DefaultMoistureContentPercentage;
    }


    private const double DefaultCKDR = 0.0;
    private double? _ckdr = AppSettings.DefaultCKDR;
    public double? CKDR
    {
      get
      {
        return this._ckdr;
      }
      set
      {
        // Null is allowed only for measurement instances, as with the moisture percentages.
        if( !this.IsMeasurementSettings && value == null )
          throw new ArgumentNullException( nameof( value ) );

        // Accepted range is [0, 2] inclusive. For example, 2.5 is ignored, and the previous value
        // stays.
        if( value != null &&
          ( double.IsNaN( value.Value ) || double.IsInfinity( value.Value ) || value.Value < 0 || value.Value > 2 ) )
          return;

        if( this._ckdr == value )
          return;

        this._ckdr = value;
        this.MarkAsChanged();
      }
    }

    private void SaveCKDR( JObject obj )
    {
      if( this.CKDR == null )
        return;

      obj.Add( JsonHelper.JProperty( "ckdr", this.CKDR.Value ) );
    }

    private void LoadCKDR( JObject obj )
    {
      this.CKDR = JsonHelper.FindDouble( obj, "ckdr" ) ?? AppSettings.DefaultCKDR;
    }


    private const double DefaultRangeMaxConiferousMOE_C = 25;

    private double _rangeMaxConiferousMOE_C = AppSettings.DefaultRangeMaxConiferousMOE_C;
    public double RangeMaxConiferousMOE_C_GPa
    {
      get
      {
        return this._rangeMaxConiferousMOE_C;
      }
      set
      {
        // Values outside [0, 100], and NaN or infinite values, are ignored.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 100 ||
          this._rangeMaxConiferousMOE_C == value )
          return;

        this._rangeMaxConiferousMOE_C = value;
        this.MarkAsChanged();
      }
    }

    private void SaveRangeMaxConiferousMOE_C( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "rangeMaxConiferousMOE_C_GPa", this.RangeMaxConiferousMOE_C_GPa ) );
    }

    private void LoadRangeMaxConiferousMOE_C( JObject obj )
    {
      this.RangeMaxConiferousMOE_C_GPa = JsonHelper.FindDouble( obj, "rangeMaxConiferousMOE_C_GPa" ) ?? AppSettings.DefaultRangeMaxConiferousMOE_C;
    }

    private const double DefaultRangeMaxDeciduousMOE_C = 36;

    private double _rangeMaxDeciduousMOE_C = AppSettings.DefaultRangeMaxDeciduousMOE_C;
    public double RangeMaxDeciduousMOE_C_GPa
    {
      get
      {
        return this._rangeMaxDeciduousMOE_C;
      }
      set
      {
        // Same range as the coniferous value, [0, 100], with a default of 36 instead of 25.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 100 ||
            this._rangeMaxDeciduousMOE_C == value)
          return;

        this._rangeMaxDeciduousMOE_C = value;
        this.MarkAsChanged();
      }
    }

    private void SaveRangeMaxDeciduousMOE_C( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "rangeMaxDeciduousMOE_C_GPa", this.RangeMaxDeciduousMOE_C_GPa ) );
    }

    private void LoadRangeMaxDeciduousMOE_C( JObject obj )
    {
      this.RangeMaxDeciduousMOE_C_GPa = JsonHelper.FindDouble( obj, "rangeMaxDeciduousMOE_C_GPa" ) ?? AppSettings.DefaultRangeMaxDeciduousMOE_C;
    }

    private const double DefaultRangeMaxConiferousDensity = 1_100.0;

    private double _rangeMaxConiferousDensity_KgPerM3 = AppSettings.DefaultRangeMaxConiferousDensity;
    public double RangeMaxConiferousDensity_KgPerM3
    {
      get
      {
        return this._rangeMaxConiferousDensity_KgPerM3;
      }
      set
      {
        // The upper bound is DefaultRangeMaxDeciduousDensity, which is 1,500. For example, 1,400
        // is stored and 1,600 is ignored.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > AppSettings.DefaultRangeMaxDeciduousDensity ||
            this._rangeMaxConiferousDensity_KgPerM3 == value)
          return;

        this._rangeMaxConiferousDensity_KgPerM3 = value;
        this.MarkAsChanged();
      }
    }

    private void SaveRangeMaxConiferousDensity( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "rangeMaxConiferousDensity_kgPerM3", this.RangeMaxConiferousDensity_KgPerM3 ) );
    }

    private void LoadRangeMaxConiferousDensity( JObject obj )
    {
      this.RangeMaxConiferousDensity_KgPerM3 = JsonHelper.FindDouble( obj, "rangeMaxConiferousDensity_kgPerM3" ) ?? AppSettings.DefaultRangeMaxConiferousDensity;
    }


    private const double DefaultRangeMaxDeciduousDensity = 1_500.0;

    private double _rangeMaxDeciduousDensity_KgPerM3 = AppSettings.DefaultRangeMaxDeciduousDensity;
    public double RangeMaxDeciduousDensity_KgPerM3
    {
      get
      {
        return this._rangeMaxDeciduousDensity_KgPerM3;
      }
      set
      {
        // Accepted range is [0, 2,000], independent of the coniferous limit.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 2_000 ||
            this._rangeMaxDeciduousDensity_KgPerM3 == value)
          return;

        this._rangeMaxDeciduousDensity_KgPerM3 = value;
        this.MarkAsChanged();
      }
    }

    private void SaveRangeMaxDeciduousDensity( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "rangeMaxDeciduousDensity_kgPerM3", this.RangeMaxDeciduousDensity_KgPerM3 ) );
    }

    private void LoadRangeMaxDeciduousDensity( JObject obj )
    {
      this.RangeMaxDeciduousDensity_KgPerM3 = JsonHelper.FindDouble( obj, "rangeMaxDeciduousDensity_kgPerM3" ) ?? AppSettings.DefaultRangeMaxDeciduousDensity;
    }

    private const double DefaultTriggerSuppressionDurationMS = 5_000.0;

    private double _triggerSuppressionDurationMS = AppSettings.DefaultTriggerSuppressionDurationMS;
    public double TriggerSuppressionDurationMS
    {
      get
      {
        return this._triggerSuppressionDurationMS;
      }
      set
      {
        // Accepted range is [0, 10,000]. The default of 5,000 is in the middle of it.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 10_000 ||
            this._triggerSuppressionDurationMS == value )
          return;

        this._triggerSuppressionDurationMS = value;
        this.MarkAsChanged();
      }
    }

    private void SaveTriggerSuppressionDurationMS( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "triggerSuppressionDuration_ms", this.TriggerSuppressionDurationMS ) );
    }

    private void LoadTriggerSuppressionDurationMS( JObject obj )
    {
      this.TriggerSuppressionDurationMS = JsonHelper.FindDouble( obj, "triggerSuppressionDuration_ms" ) ?? AppSettings.DefaultTriggerSuppressionDurationMS;
    }


    private string _email;
    public string Email
    {
      get
      {
        return this._email;
      }
      set
      {
        // Null, empty or whitespace input is ignored, so this setter can't clear an email that is
        // already stored. Loading a file without an email therefore keeps the current one.
        if( string.IsNullOrWhiteSpace( value ) ||
            string.Equals( this._email, value, StringComparison.Ordinal ) )
          return;

        this._email = value;
        this.MarkAsChanged();
      }
    }

    private void SaveEmail( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "email", this.Email ) );
    }

    private void LoadEmail( JObject obj )
    {
      this.Email = JsonHelper.FindString( obj, "email" );
    }

    private const bool DefaultIsSecondaryPeakDetectionEnabled = true;

    private bool _isSecondaryPeakDetectionEnabled = AppSettings.DefaultIsSecondaryPeakDetectionEnabled;
    public bool IsSecondaryPeakDetectionEnabled
    {
      get
      {
        // This property and the ones below that lock do so on every read and write. The simpler
        // properties above do not.
        lock( this.syncLock )
          return this._isSecondaryPeakDetectionEnabled;
      }
      set
      {
        lock( this.syncLock )
        {
          if( this._isSecondaryPeakDetectionEnabled == value )
            return;

          this._isSecondaryPeakDetectionEnabled = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveIsSecondaryPeakDetectionEnabled( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "isSecondaryPeakDetectionEnabled", this.IsSecondaryPeakDetectionEnabled ) );
    }

    private void LoadIsSecondaryPeakDetectionEnabled( JObject obj )
    {
      this.IsSecondaryPeakDetectionEnabled = JsonHelper.FindBoolean( obj, "isSecondaryPeakDetectionEnabled" ) ?? AppSettings.DefaultIsSecondaryPeakDetectionEnabled;
    }

    private const double DefaultSecondaryPeakDetectionSensitivity_Percentage = 66;

    private double _secondaryPeakDetectionSensitivity_Percentage = AppSettings.DefaultSecondaryPeakDetectionSensitivity_Percentage;
    public double SecondaryPeakDetectionSensitivity_Percentage
    {
      get
      {
        lock( this.syncLock )
          return this._secondaryPeakDetectionSensitivity_Percentage;
      }
      set
      {
        // The range check runs before the lock, because it only looks at the incoming value.
        // Accepted range is [0, 100].
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 100 )
          return;

        lock( this.syncLock )
        {
          if( this._secondaryPeakDetectionSensitivity_Percentage == value )
            return;

          this._secondaryPeakDetectionSensitivity_Percentage = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveSecondaryPeakDetectionSensitivity( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "secondaryPeakDetectionSensitivity_percentage", this.SecondaryPeakDetectionSensitivity_Percentage ) );
    }

    private void LoadSecondaryPeakDetectionSensitivity( JObject obj )
    {
      this.SecondaryPeakDetectionSensitivity_Percentage = JsonHelper.FindDouble( obj, "secondaryPeakDetectionSensitivity_percentage" ) ?? AppSettings.DefaultSecondaryPeakDetectionSensitivity_Percentage;
    }

    private const double DefaultSecondaryPeakDetectionFrequencyRange_Percentage = 3;

    private double _secondaryPeakDetectionFrequencyRange_Percentage = AppSettings.DefaultSecondaryPeakDetectionFrequencyRange_Percentage;
    public double SecondaryPeakDetectionFrequencyRange_Percentage
    {
      get
      {
        lock( this.syncLock )
          return this._secondaryPeakDetectionFrequencyRange_Percentage;
      }
      set
      {
        // Accepted range is [0.1, 50], so 0 is rejected here, unlike most other percentages.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0.1 || value > 50 )
          return;

        lock( this.syncLock )
        {
          if( this._secondaryPeakDetectionFrequencyRange_Percentage == value )
            return;

          this._secondaryPeakDetectionFrequencyRange_Percentage = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveSecondaryPeakDetectionFrequencyRange( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "secondaryPeakDetectionFrequencyRange_percentage", this.SecondaryPeakDetectionFrequencyRange_Percentage ) );
    }

    private void LoadSecondaryPeakDetectionFrequencyRange( JObject obj )
    {
      this.SecondaryPeakDetectionFrequencyRange_Percentage = JsonHelper.FindDouble( obj, "secondaryPeakDetectionFrequencyRange_percentage" ) ?? AppSettings.DefaultSecondaryPeakDetectionFrequencyRange_Percentage;
    }

    private const double DefaultFFTSearchRange_MinVelocityMps = 2500;

    private double _fftSearchRange_MinVelocityMps = AppSettings.DefaultFFTSearchRange_MinVelocityMps;
    public double FFTSearchRange_MinVelocityMps
    {
      get
      {
        lock( this.syncLock )
          return this._fftSearchRange_MinVelocityMps;
      }
      set
      {
        // Accepted range is [0, 99,999]. The setter doesn't compare it with
        // FFTSearchRange_MaxVelocityMps.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 99_999 )
          return;

        lock( this.syncLock )
        {
          if( this._fftSearchRange_MinVelocityMps == value )
            return;

          this._fftSearchRange_MinVelocityMps = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveFFTSearchRange_MinVelocityMps( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "fftSearchRangeMinVelocity_mps", this.FFTSearchRange_MinVelocityMps ) );
    }

    private void LoadFFTSearchRange_MinVelocityMps( JObject obj )
    {
      this.FFTSearchRange_MinVelocityMps = JsonHelper.FindDouble( obj, "fftSearchRangeMinVelocity_mps" ) ?? AppSettings.DefaultFFTSearchRange_MinVelocityMps;
    }


    private const double DefaultFFTSearchRange_MaxVelocityMps = 6000;

    private double _fftSearchRange_MaxVelocityMps = AppSettings.DefaultFFTSearchRange_MaxVelocityMps;
    public double FFTSearchRange_MaxVelocityMps
    {
      get
      {
        lock( this.syncLock )
          return this._fftSearchRange_MaxVelocityMps;
      }
      set
      {
        // Same [0, 99,999] check as the minimum, applied to this value alone.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 0 || value > 99_999 )
          return;

        lock( this.syncLock )
        {
          if( this._fftSearchRange_MaxVelocityMps == value )
            return;

          this._fftSearchRange_MaxVelocityMps = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveFFTSearchRange_MaxVelocityMps( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "fftSearchRangeMaxVelocity_mps", this.FFTSearchRange_MaxVelocityMps ) );
    }

    private void LoadFFTSearchRange_MaxVelocityMps( JObject obj )
    {
      this.FFTSearchRange_MaxVelocityMps = JsonHelper.FindDouble( obj, "fftSearchRangeMaxVelocity_mps" ) ?? AppSettings.DefaultFFTSearchRange_MaxVelocityMps;
    }


    /// <summary>
    /// The stored list keeps up to 11 paths, one more than the 10 the menu list returns.
    /// </summary>
    private const int MaxSettingsFileCount = 11;
    private const int MaxMenuItemCount = 10;

    /// <summary>
    /// Raw list as loaded or last updated. It may include paths that no longer exist until
    /// AddOrUpdateRecentProjectPath filters it.
    /// </summary>
    private string[] _recentProjectFilePaths = Array.Empty<string>();

    /// <summary>
    /// Filtered on every read: empty entries are dropped, paths are made absolute, missing files
    /// are removed, duplicates that differ only in case are merged, and the first 10 are kept.
    /// </summary>
    public string[] RecentProjectFilePaths => GetExistingFilesFrom( this._recentProjectFilePaths, AppSettings.MaxMenuItemCount );

    private void SaveRecentProjects( JObject obj )
    {
      // Saves the raw list, not the filtered one, so entries for missing files stay in the file
      // until the next update.
      obj.Add( new JProperty( "recentProjects", new JArray( this._recentProjectFilePaths ) ) );
    }

    private void LoadRecentProjects( JObject obj )
    {
      if( !obj.ContainsKey( "recentProjects" ) )
      {
        this._recentProjectFilePaths = Array.Empty<string>();
        return;
      }

      // Throws if the value is not a JSON array, which aborts the rest of the load. Null tokens in
      // the array become null strings, and GetExistingFilesFrom skips them later.
      JArray arr = (JArray)obj["recentProjects"]!;
      this._recentProjectFilePaths = arr.Select( t => (string)t! ).ToArray();
    }

    /// <summary>
    /// Puts the path first, then filters and deduplicates with a cap of 11. The result is both
    /// stored and returned. For example, with stored [C:\b.lgp, C:\a.lgp], adding C:\A.lgp gives
    /// [C:\A.lgp, C:\b.lgp], because the first spelling in each case-insensitive group wins.
    /// </summary>
    public string[] AddOrUpdateRecentProjectPath( string projectFilePath )
    {
      this._recentProjectFilePaths = AppSettings.GetExistingFilesFrom(
        AppSettings.InsertFilePath( this._recentProjectFilePaths, projectFilePath ),
        AppSettings.MaxSettingsFileCount );

      // A null or empty path leaves the list unchanged apart from filtering, and the settings are
      // not marked dirty.
      if( !string.IsNullOrEmpty( projectFilePath ) )
        this.MarkAsChanged();

      // Returns the stored list, which can hold 11 entries, not the 10-entry list from
      // RecentProjectFilePaths.
      return this._recentProjectFilePaths;
    }

    private static string[] InsertFilePath( string[] filePaths, string newFilePath )
    {
      if( string.IsNullOrEmpty( newFilePath ) )
        return filePaths;

      // The new path goes first, so it wins the case-insensitive deduplication and ends up at the
      // top of the list.
      return
        new[] { Path.GetFullPath( newFilePath ) }.Concat( filePaths ?? Array.Empty<string>() ).ToArray();
    }

    /// <summary>
    /// Path.GetFullPath and File.Exists run for each entry. An entry GetFullPath can't handle makes
    /// it throw, and that exception reaches the caller.
    /// </summary>
    private static string[] GetExistingFilesFrom( string[] filePaths, int maxCount )
    {
      if( filePaths == null || filePaths.Length == 0 )
        return Array.Empty<string>();

      // GroupBy yields groups in the order their keys first appear, and First takes the earliest
      // entry in each group, so the original order is kept.
      return
        filePaths.
        Where( path => !string.IsNullOrEmpty( path ) ).
        Select( path => Path.GetFullPath( path ) ).
        Where( path => File.Exists( path ) ).
        GroupBy( a => a, StringComparer.OrdinalIgnoreCase ).Select( group => group.First() ). // Remove duplicated path entries that are just differnt in case
        Take( maxCount ).
        ToArray();
    }

    /// <summary>
    /// Starts from the default language for the current system, read during static initialization.
    /// </summary>
    private CultureInfo _currentLanguage = AppSettings.DefaultCurrentLanguage;
    public CultureInfo CurrentLanguage
    {
      get
      {
        lock( this.syncLock )
          return this._currentLanguage;
      }
      set
      {
        // Unlike most setters, null throws instead of being ignored.
        if( value == null )
          throw new ArgumentNullException( nameof( value ) );

        lock( this.syncLock )
        {
          // Equality is decided by LanguageComparer.Default instead of reference equality.
          if( LanguageComparer.Default.Equals( this._currentLanguage, value ) )
            return;

          this._currentLanguage = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveCurrentLanguage( JObject obj )
    {
      // Stored as the culture's name, which CultureInfo.GetCultureInfo reads back in
      // LoadCurrentLanguage.
      obj.Add( JsonHelper.JProperty( "currentLanguage", this.CurrentLanguage.Name ) );
    }

    private void LoadCurrentLanguage( JObject obj )
    {
      // A missing or empty name keeps the system default.
      CultureInfo lang = AppSettings.DefaultCurrentLanguage;
      string l = JsonHelper.FindString( obj, "currentLanguage" );
      try
      {
        if( !string.IsNullOrEmpty( l ) )
          lang = CultureInfo.GetCultureInfo( l! );
      }
      catch( Exception ex )
      {
        // An unknown culture name makes GetCultureInfo throw. The error is logged as a warning
        // only, and the default language is used instead of aborting the whole load.
        FLog.Warn( $"Failed to load current language! ({l})", ex );
        this.CurrentLanguage = AppSettings.DefaultCurrentLanguage;
        return;
      }

      this.CurrentLanguage = lang;
    }

    private WindowRect _mainWindowBounds;
    public WindowRect MainWindowBounds
    {
      get
      {
        return this._mainWindowBounds;
      }
      set
      {
        // Setting the same value again returns early and does not mark the settings as changed.
        if( this._mainWindowBounds == value )
          return;

        this._mainWindowBounds = value;
        this.MarkAsChanged();
      }
    }

    private void SaveMainWindowBounds( JObject obj )
    {
      WindowRect r = this.MainWindowBounds;
      // Null bounds write no key, and LoadMainWindowBounds turns a missing key back into null.
      if( r == null )
        return;

      obj.Add( new JProperty( "mainWindowBounds", r.ToJSON() ) );
    }

    private void LoadMainWindowBounds( JObject obj )
    {
      if( !obj.ContainsKey( "mainWindowBounds" ) )
      {
        this.MainWindowBounds = null;
        return;
      }

      // The cast throws if the value is not a JSON object, which aborts the rest of the load.
      WindowRect r = WindowRect.Parse( (JObject)obj["mainWindowBounds"]! );

      this.MainWindowBounds = r;
    }

    private const double DefaultMinimumSNR_dB = 18.0;

    private double _minimumSNR_dB = AppSettings.DefaultMinimumSNR_dB;
    public double MinimumSNR_dB
    {
      get
      {
        return this._minimumSNR_dB;
      }
      set
      {
        // Accepts any finite value of 1 or more. There is no upper bound, and the default is 18.
        if( double.IsNaN( value ) || double.IsInfinity( value ) || value < 1 ||
            this._minimumSNR_dB == value)
          return;

        this._minimumSNR_dB = value;
        this.MarkAsChanged();
      }
    }

    private void SaveMinimumSNR( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "minimumSNR_dB", this.MinimumSNR_dB ) );
    }

    private void LoadMinimumSNR( JObject obj )
    {
      this.MinimumSNR_dB = JsonHelper.FindDouble( obj, "minimumSNR_dB" ) ?? AppSettings.DefaultMinimumSNR_dB;
    }


    private const int DefaultAutoIncrementOnGoodSampleCount = 1;

    private int _autoIncrementOnGoodSampleCount = AppSettings.DefaultAutoIncrementOnGoodSampleCount;
    public int AutoIncrementOnGoodSampleCount
    {
      get
      {
        return this._autoIncrementOnGoodSampleCount;
      }
      set
      {
        // Values below 1 are ignored. For example, loading 0 keeps the previous count.
        if( value < 1 ||
            this._autoIncrementOnGoodSampleCount == value )
          return;

        this._autoIncrementOnGoodSampleCount = value;
        this.MarkAsChanged();
      }
    }

    private void SaveAutoIncrementOnGoodSampleCount( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "autoIncrementOnGoodSampleCount", this.AutoIncrementOnGoodSampleCount ) );
    }

    private void LoadAutoIncrementOnGoodSampleCount( JObject obj )
    {
      // A missing or non-integer key gives 1.
      this.AutoIncrementOnGoodSampleCount = JsonHelper.FindInt32( obj, "autoIncrementOnGoodSampleCount" ) ?? AppSettings.DefaultAutoIncrementOnGoodSampleCount;
    }

    private const bool DefaultIsSampleIdAutoIncrementEnabled = true;

    private bool _isSampleIdAutoIncrementEnabled = AppSettings.DefaultIsSampleIdAutoIncrementEnabled;
    public bool IsSampleIdAutoIncrementEnabled
    {
      get
      {
        lock( this.syncLock )
          return this._isSampleIdAutoIncrementEnabled;
      }
      set
      {
        lock( this.syncLock )
        {
          if( this._isSampleIdAutoIncrementEnabled == value )
            return;

          this._isSampleIdAutoIncrementEnabled = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveIsSampleIdAutoIncrementEnabled( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "isSampleIdAutoIncrementEnabled", this.IsSampleIdAutoIncrementEnabled ) );
    }

    private void LoadIsSampleIdAutoIncrementEnabled( JObject obj )
    {
      this.IsSampleIdAutoIncrementEnabled = JsonHelper.FindBoolean( obj, "isSampleIdAutoIncrementEnabled" ) ?? AppSettings.DefaultIsSampleIdAutoIncrementEnabled;
    }

    private string _lastProjectDirectoryUsed;
    public string LastProjectDirectoryUsed
    {
      get { return this._lastProjectDirectoryUsed; }
      set
      {
        // Ordinal comparison, as with the other string settings. Null is accepted and stored.
        if( string.Equals( this._lastProjectDirectoryUsed, value, StringComparison.Ordinal ) )
          return;

        this._lastProjectDirectoryUsed = value;
        this.MarkAsChanged();
      }
    }

    private void SaveLastProjectDirectoryUsed( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "lastProjectDirectoryUsed", this.LastProjectDirectoryUsed ) );
    }

    private void LoadLastProjectDirectoryUsed( JObject obj )
    {
      this.LastProjectDirectoryUsed = JsonHelper.FindString( obj, "lastProjectDirectoryUsed" );
    }

    private const bool DefaultMuteSoundPlayback = false;

    private bool _muteSoundPlayback = AppSettings.DefaultMuteSoundPlayback;
    public bool MuteSoundPlayback
    {
      get
      {
        lock( this.syncLock )
          return this._muteSoundPlayback;
      }
      set
      {
        // Uses the same check-then-store pattern as the other locked boolean settings, inside one
        // lock.
        lock( this.syncLock )
        {
          if( this._muteSoundPlayback == value )
            return;

          this._muteSoundPlayback = value;
          this.MarkAsChanged();
        }
      }
    }

    private void SaveMuteSoundPlayback( JObject obj )
    {
      obj.Add( JsonHelper.JProperty( "muteSoundPlayback", this.MuteSoundPlayback ) );
    }

    private void LoadMuteSoundPlayback( JObject obj )
    {
      this.MuteSoundPlayback = JsonHelper.FindBoolean( obj, "muteSoundPlayback" ) ?? AppSettings.DefaultMuteSoundPlayback;
    }
  }
}
