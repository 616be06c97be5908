/*
 * Result of one BillCreate call: the HTTP status, or the kind of failure that stopped it, plus the
 * parsed response and detail text.
 */
namespace WinForms_GettingStarted
{
    public sealed class BillCreateOutcome
    {
        public int StatusCode { get; set; }
        public bool IsTransportError { get; set; }
        public bool ParseFailed { get; set; }
        public bool PreconditionFailed { get; set; }
        public JsHandler.CommonResponse Response { get; set; }
        public string Detail { get; set; }
    }
}
