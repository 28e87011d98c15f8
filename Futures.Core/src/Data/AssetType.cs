namespace Futures.Core.Data
{
/// <summary>
/// 资产类型枚举
    /// </summary>
    public enum AssetType
    {
        /// <summary>
        /// 期货
        /// </summary>
        Futures = 0,

        /// <summary>
        /// 期权
        /// </summary>
        Option = 1,

        /// <summary>
        /// 股票
        /// </summary>
        Stock = 2
    }
}
