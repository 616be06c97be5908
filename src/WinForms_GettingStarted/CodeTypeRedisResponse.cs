/*
 * Data shape for a reply with State, Message and a Content object holding one code record of
 * category, type, value and status.
 */
namespace WinForms_GettingStarted
{
    internal class CodeTypeRedisContent
    {
        public string CategroyType { get; set; }
        public string CodeType { get; set; }
        public string CodeValue { get; set; }
        public string Status { get; set; }
    }
    internal class CodeTypeRedisResponse
    {
        public string State { get; set; }
        public string Message { get; set; }
        public CodeTypeRedisContent Content { get; set; }
    }
}
