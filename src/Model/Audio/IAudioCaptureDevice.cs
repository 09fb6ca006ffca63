using System;

namespace PortableLumberGrader.Model.Audio
{
    /// <summary>
    /// A sound input that an <see cref="IAudioCaptureAPI"/> can record from.
    /// </summary>
    internal interface IAudioCaptureDevice : IDisposable
    {
        /// <summary>
        /// Stays the same for the same input across enumerations, so it can be remembered in the
        /// settings.
        /// </summary>
        string ID { get; }

        string DisplayName { get; }
    }
}
