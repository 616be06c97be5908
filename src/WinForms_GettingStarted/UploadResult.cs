/*
 * Plain data carried back from MachineApiService uploads, holding whether a send was attempted,
 * whether it succeeded, the HTTP status and a message.
 */
namespace WinForms_GettingStarted
{
    /// <summary>
    /// MachineApiService 上傳結果：Attempted=false 表示沒送出；StatusCode 0 表示未送達伺服器。
    /// </summary>
    public class UploadResult
    {
        public bool Attempted { get; set; }
        public bool Success { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
