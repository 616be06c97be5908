/*
 * Reply shape that holds only a State and a Message string.
 */
namespace WinForms_GettingStarted
{
    internal class DeviceLogResponse
    {
        public string State { get; set; }
        public string Message { get; set; }
    }
}
