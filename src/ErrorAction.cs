/*
 * Three choices for reacting to an error: retry, restart or cancel.
 */
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public enum ErrorAction
{
    Retry,
    Restart,
    Cancel
}
