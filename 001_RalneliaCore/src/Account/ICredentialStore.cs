namespace Ralnelia.Core.Account;

/// <summary>
/// 登录凭据保险箱。
/// 单独抽成接口，是为了可以不碰系统凭据管理器来测试登录流程。
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Returns null when nothing is stored. The Windows store also returns null for an empty blob.
    /// </summary>
    string? Read();
    void Write(string token);
    /// <summary>
    /// Must not fail when nothing is stored, because sign-out can call it repeatedly.
    /// </summary>
    void Delete();
}
