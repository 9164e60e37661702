namespace Antlion.Logic;

/// <summary>
/// 表格操作失敗的分類，Ui 層 switch 得到對應的引導。
/// </summary>
public enum SheetsFailure
{
    /// <summary>
    /// Default member, so an uninitialized or unclassified failure falls here and the Ui shows
    /// generic guidance.
    /// </summary>
    Unknown,
    NeedsSignIn,     // 沒登入 / token 拿不到 → 去首頁登入
    Dns,             // DNS 解析失敗（沒網路、VPN 不對）
    Tls,             // 憑證 / TLS 握手失敗
    Proxy,           // 407 或代理拒絕
    Unauthorized,    // 401：token 無效或過期
    Forbidden,       // 403：沒權限打開這份表格
    Timeout,         // 逾時（表格太大、網路慢）
    /// <summary>
    /// Catch-all for status codes without their own member; 401, 403 and 407 map above instead.
    /// </summary>
    Http,            // 其他 HTTP 錯誤（碼見 Message）
    Local,           // 檔案找不到、目錄壞掉等本機問題
}
