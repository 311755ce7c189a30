/*
 * Command codes written into the two-byte command field of request frames.
 */
namespace app_pc.Protocol
{
    /// <summary>
    /// 协议命令字
    /// </summary>
    public enum BmsCommand : ushort
    {
        Recover = 0x0A00,
        Protection = 0x0B00,
        Upgrade = 0x0C00,
        UpgradeEnd = 0x0C01
    }
}
