/*
 * Holds device information for display. Parse decodes a device-info reply into a fresh instance,
 * with fixed-offset ASCII fields and a hex UID. Apply copies those values into an existing bound
 * instance, so each property raises its change notification. A null or short reply gives empty
 * strings rather than partly filled fields.
 */
using System;
using System.Text;
using app_pc.Protocol;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 设备信息（0x0100 应答）。Parse 生成新实例，Apply 复制到窗口绑定的实例。
    /// </summary>
    public class InfoSnapshot : ViewModelBase
    {
        private string _softwareVersion = string.Empty;
        private string _hardwareVersion = string.Empty;
        private string _modelSn = string.Empty;
        private string _packSn = string.Empty;
        private string _uid = string.Empty;

        /// <summary>
        /// Property names are passed explicitly, and each setter notifies even when the value is
        /// unchanged.
        /// </summary>
        public string SoftwareVersion { get { return _softwareVersion; } set { _softwareVersion = value; OnPropertyChanged("SoftwareVersion"); } }
        public string HardwareVersion { get { return _hardwareVersion; } set { _hardwareVersion = value; OnPropertyChanged("HardwareVersion"); } }
        public string ModelSn { get { return _modelSn; } set { _modelSn = value; OnPropertyChanged("ModelSn"); } }
        public string PackSn { get { return _packSn; } set { _packSn = value; OnPropertyChanged("PackSn"); } }
        public string Uid { get { return _uid; } set { _uid = value; OnPropertyChanged("Uid"); } }

        public void Apply(InfoSnapshot snapshot)
        {
            // A null snapshot leaves the current values in place.
            if (snapshot == null)
            {
                return;
            }

            SoftwareVersion = snapshot.SoftwareVersion;
            HardwareVersion = snapshot.HardwareVersion;
            ModelSn = snapshot.ModelSn;
            PackSn = snapshot.PackSn;
            Uid = snapshot.Uid;
        }

        /// <summary>
        /// 布局：软件版本 16 字节 ASCII、硬件版本 16、型号 SN 30、电池包 SN 30、UID 12 字节（显示为十六进制）、
        /// 保留 7。文本去掉尾部 NUL；不足 104 字节时返回空快照。
        /// </summary>
        public static InfoSnapshot Parse(byte[] data)
        {
            InfoSnapshot snapshot = new InfoSnapshot();
            // Fields sit at offsets 0, 16, 32, 62 and 92, and the UID ends at 104, so the 7
            // reserved bytes after it are not required.
            if (data == null || data.Length < 104)
            {
                return snapshot;
            }

            snapshot.SoftwareVersion = ReadText(data, 0, 16);
            snapshot.HardwareVersion = ReadText(data, 16, 16);
            snapshot.ModelSn = ReadText(data, 32, 30);
            snapshot.PackSn = ReadText(data, 62, 30);
            byte[] uid = new byte[12];
            Array.Copy(data, 92, uid, 0, uid.Length);
            // The 12 UID bytes become 35 characters: two hex digits each, with 11 spaces between
            // them.
            snapshot.Uid = ByteUtils.ToHex(uid);
            return snapshot;
        }

        private static string ReadText(byte[] data, int offset, int length)
        {
            // Only trailing NULs are removed; ASCII decoding turns bytes above 0x7F into '?'.
            return Encoding.ASCII.GetString(data, offset, length).TrimEnd('\0');
        }
    }
}
