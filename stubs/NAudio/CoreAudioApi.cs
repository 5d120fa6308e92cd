// Stand-in for the NAudio.Wasapi package's NAudio.CoreAudioApi on non-Windows builds: the Windows audio
// endpoint, with only the members VistaVolume uses. The default render endpoint's master volume and mute
// are kept in memory, shared by every enumerator in the process, as Windows keeps one endpoint for all.
using System;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private static readonly MMDevice DefaultRender = new MMDevice();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow != DataFlow.Render)
                throw new NotSupportedException("Only the render endpoint is stood in for.");
            return DefaultRender;
        }

        public void Dispose()
        {
        }
    }

    public class MMDevice : IDisposable
    {
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();

        public void Dispose()
        {
        }
    }

    public class AudioEndpointVolume : IDisposable
    {
        private float _level = 1f;

        public bool Mute { get; set; }

        // Like the Windows endpoint, a level outside 0..1 is refused with an invalid-argument error.
        public float MasterVolumeLevelScalar
        {
            get => _level;
            set
            {
                if (value < 0f || value > 1f)
                    throw new ArgumentException("Value does not fall within the expected range.");
                _level = value;
            }
        }

        public void Dispose()
        {
        }
    }
}
