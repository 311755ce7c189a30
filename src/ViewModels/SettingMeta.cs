/*
 * Immutable description of one device setting: the command word and byte length used to access it,
 * how its bytes are typed, a scale factor, and the permission it requires.
 */
namespace app_pc.ViewModels
{
    /// <summary>
    /// Value kinds a setting can hold; the integer kinds name their widths in bits.
    /// </summary>
    public enum SettingValueType
    {
        UInt8,
        UInt16,
        UInt32,
        String,
        Date
    }

    /// <summary>
    /// 一个设置项的描述：资源键、单位、命令字、字节长度、值类型、缩放系数与所需权限
    /// </summary>
    public class SettingMeta
    {
        public SettingMeta(string resourceKey, string unit, ushort command, ushort length,
            SettingValueType valueType, int scaleFactor, PermissionLevel requiredPermission)
        {
            ResourceKey = resourceKey;
            Unit = unit;
            Command = command;
            Length = length;
            ValueType = valueType;
            ScaleFactor = scaleFactor;
            RequiredPermission = requiredPermission;
        }

        public string ResourceKey { get; }
        public string Unit { get; }
        public ushort Command { get; }
        public ushort Length { get; }
        public SettingValueType ValueType { get; }
        public int ScaleFactor { get; }
        public PermissionLevel RequiredPermission { get; }
    }
}
