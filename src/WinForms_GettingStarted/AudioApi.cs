/*
 * Reads and writes the master volume of the default multimedia playback device through CoreAudio,
 * enumerating the device anew on every access.
 */
using CoreAudio;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// 系統音量（預設播放裝置的主音量）。設定時給百分比 0~100，讀取時回傳 0~1 的比例。
    /// </summary>
    public static class AudioApi
    {
        public static float Volumn
        {
            get { return DefaultRenderDevice().AudioEndpointVolume.MasterVolumeLevelScalar; }
            // The setter takes a percentage: setting 50 stores a scalar of 0.5, which the getter
            // then returns.
            set { DefaultRenderDevice().AudioEndpointVolume.MasterVolumeLevelScalar = value / 100f; }
        }

        private static MMDevice DefaultRenderDevice()
        {
            return new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
    }
}
