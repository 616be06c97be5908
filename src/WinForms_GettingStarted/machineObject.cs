namespace WinForms_GettingStarted
{
    /// <summary>
    /// machine.txt（與 exe 同目錄）的內容：機台序號、交易金鑰、機台 token 與螢幕類型。
    /// </summary>
    public class machineObject
    {
        public string OutletId { get; set; }
        public string TransactionKey { get; set; }
        public string Token { get; set; }
        public int ScreenType { get; set; }
    }
}
