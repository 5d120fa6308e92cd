using System;
using NAudio.CoreAudioApi;

namespace MediaMonkey_Remote_Library.Windows.Volume
{
    /// <summary>
    /// The system master volume (0..100) and mute of the default playback device (Windows Vista and later).
    /// </summary>
    public class VistaVolume : IVolume
    {
        private readonly AudioEndpointVolume _endpoint;

        public VistaVolume()
        {
            using (var enumerator = new MMDeviceEnumerator())
                _endpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
        }

        public bool Mute
        {
            get => _endpoint.Mute;
            set => _endpoint.Mute = value;
        }

        // Rounded, so a level written as 39 reads back as 39.
        public int Volume
        {
            get => (int)Math.Round(_endpoint.MasterVolumeLevelScalar * 100);
            set => _endpoint.MasterVolumeLevelScalar = value / 100f;
        }
    }
}
