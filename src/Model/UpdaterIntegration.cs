/*
 * Adapts the app to the updater library's IUpdaterIntegration interface. It sends the updater's
 * warnings and errors to FLog and reports the current language from AppSettings, so the updater
 * follows the app's language setting.
 */
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.Updater2.WPF;
using System;
using System.Globalization;

namespace PortableLumberGrader.Model
{
    internal class UpdaterIntegration : IUpdaterIntegration
    {
        public void LogWarning(string message, Exception exception)
        {
            FLog.Warn(message, exception);
        }

        public void LogError(string message, Exception exception)
        {
            FLog.Error(message, exception);
        }

        public CultureInfo CurrentLanguage
        {
            get
            {
                return AppSettings.Current.CurrentLanguage;
            }
        }
    }
}
