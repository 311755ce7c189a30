/*
 * Device permission states ranked by value; two names share value 2 and compare equal.
 */
namespace app_pc.ViewModels
{
    /// <summary>
    /// 权限级别，数值即设备返回的权限状态（0–3），按权限高低排列
    /// </summary>
    public enum PermissionLevel
    {
        None = 0,
        普通 = 1,
        Production = 2,
        超级用户 = Production,
        Bms = 3
    }
}
