using Futures.Core.Models;

namespace Futures.Core.Services;

/// <summary>
/// 授权管理服务接口：机器码生成、激活码校验、试用期管理
/// </summary>
public interface ILicenseManager
{
    /// <summary>获取当前设备机器码</summary>
    string GetMachineId();

    /// <summary>检查是否已激活</summary>
    bool IsActivated();

    /// <summary>获取当前授权信息（优先读 DB，其次读允许使用的本地 license.json）</summary>
    LicenseInfo GetCurrentLicense();

    /// <summary>激活：校验激活码、存入 DB、写入本地验证通过的 license.json</summary>
    (bool Success, string Message, LicenseInfo? License) Activate(string activationCode);

    /// <summary>获取试用期信息</summary>
    (bool Found, DateTime PeriodStart, DateTime PeriodEnd, bool ActiveForma) GetTrialInfo();

    /// <summary>当前是否处于可用授权周期（试用期内或已激活且 active_forma）；统一用 UTC。用于技术性支撑压力位等深度功能与 UI。</summary>
    bool IsUsable();

    /// <summary>试用剩余可用天数（无文件或无效时返回 0）</summary>
    int TrialRemainingDays();

    /// <summary>指定模块是否在授权业务范围内（空白或空业务范围表示全部模块）。</summary>
    bool IsModuleAuthorized(string module);
}
