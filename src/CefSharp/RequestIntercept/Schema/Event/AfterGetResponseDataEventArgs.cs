/*
 * Carries a schema name and response text, plus a settable Abort flag.
 */
namespace CefSharp.RequestIntercept.Schema.Event
{
    public class AfterGetResponseDataEventArgs
    {
        public string SchemaName { get; set; }

        public string ResponseData { get; set; }

        public bool Abort { get; set; }
    }
}
