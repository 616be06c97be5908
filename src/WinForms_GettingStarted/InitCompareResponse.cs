/*
 * Reply shape with only State and Message strings and nothing else.
 */
namespace WinForms_GettingStarted
{
    internal class InitCompareResponse
    {
        public string State { get; set; }
        public string Message { get; set; }
    }
}
