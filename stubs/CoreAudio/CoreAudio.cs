// Stand-in for the CoreAudio library (the Windows sound device API), with only what AudioApi calls:
// the default render endpoint's master volume scalar (0..1), kept in memory for this process.
namespace CoreAudio
{
    public enum DataFlow
    {
        Render,
        Capture
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice DefaultRender = new MMDevice();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return DefaultRender;
        }
    }

    public class MMDevice
    {
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
    }

    public class AudioEndpointVolume
    {
        public float MasterVolumeLevelScalar { get; set; } = 1f;
    }
}
