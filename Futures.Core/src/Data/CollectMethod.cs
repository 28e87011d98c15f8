namespace Futures.Core.Data
{
/// <summary>
/// 数据采集方式枚举
    /// </summary>
    public enum CollectMethod
    {
        /// <summary>
        /// HTTP 直接下载
        /// </summary>
        HttpDirect = 0,

        /// <summary>
        /// 内嵌 WebView 执行 JS
        /// </summary>
        BrowserJs = 1,

        /// <summary>
        /// WebSocket 实时推送
        /// </summary>
        WebSocket = 2,

        /// <summary>
        /// 调用第三方接口
        /// </summary>
        ThirdPartyApi = 3
    }
}
