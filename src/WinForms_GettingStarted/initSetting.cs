namespace WinForms_GettingStarted
{
    /// <summary>
    /// initSetting.json（與 exe 同目錄）的內容，由 Program 啟動時讀入 AppGlobals.InitSettingObj。
    /// </summary>
    public class initSetting
    {
        // 登入畫面
        public string mainScreenUrl { get; set; }
        // 遊戲伺服器 API
        public string apiUrl { get; set; }
        // screenType 10 的第二視窗（Form2）活動頁
        public string eventUrl { get; set; }
        public string lobbyUrl { get; set; }
        public string invoiceUrl { get; set; }
        // AutoUpdater 的更新 XML
        public string updateXmlUrl { get; set; }
        public bool enable502AutoRetry { get; set; }
        public bool debugMode { get; set; }
    }
}
