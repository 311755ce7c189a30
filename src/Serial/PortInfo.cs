/*
 * Pairs a serial port name with a readable device description.
 */
namespace app_pc.Serial
{
    /// <summary>
    /// 串口名与设备描述
    /// </summary>
    public class PortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
