/*
 * Maps bit positions in the device's warning, protection, fault, status and function flag words to
 * resource keys, so each set bit can be turned into a localized label. A bit without an entry,
 * such as status bit 7 or warning bit 14, finds no key and has no label here. Each table is a
 * separate static dictionary with no link between them.
 */
using System.Collections.Generic;

namespace app_pc.Protocol
{
    /// <summary>
    /// 标志字各位对应的资源键（位号 → 键）
    /// </summary>
    public static class FlagDefinitions
    {
        /// <summary>
        /// Fourteen warning bits, numbered 0 to 13 with no gaps.
        /// </summary>
        public static readonly Dictionary<int, string> WarningFlags = new Dictionary<int, string>
        {
            { 0, "Warn_CellOverVoltage" },
            { 1, "Warn_CellUnderVoltage" },
            { 2, "Warn_PackOverVoltage" },
            { 3, "Warn_PackUnderVoltage" },
            { 4, "Warn_ChargeOverCurrent" },
            { 5, "Warn_DischargeOverCurrent" },
            { 6, "Warn_ChargeOverTemp" },
            { 7, "Warn_ChargeUnderTemp" },
            { 8, "Warn_DischargeOverTemp" },
            { 9, "Warn_DischargeUnderTemp" },
            { 10, "Warn_MosOverTemp" },
            { 11, "Warn_EnvOverTemp" },
            { 12, "Warn_EnvUnderTemp" },
            { 13, "Warn_LowSoc" }
        };

        /// <summary>
        /// Seventeen entries, bits 0 to 16, so a bit beyond the lowest 16 is used and the
        /// protection word needs more than 16 bits.
        /// </summary>
        public static readonly Dictionary<int, string> ProtectionFlags = new Dictionary<int, string>
        {
            { 0, "Prot_CellOverVoltage" },
            { 1, "Prot_CellUnderVoltage" },
            { 2, "Prot_PackOverVoltage" },
            { 3, "Prot_PackUnderVoltage" },
            { 4, "Prot_ChargeOverCurrent" },
            { 5, "Prot_ChargeOverCurrent2" },
            { 6, "Prot_DischargeOverCurrent" },
            { 7, "Prot_DischargeOverCurrent2" },
            { 8, "Prot_ShortCircuit" },
            { 9, "Prot_ChargeOverTemp" },
            { 10, "Prot_ChargeUnderTemp" },
            { 11, "Prot_DischargeOverTemp" },
            { 12, "Prot_DischargeUnderTemp" },
            { 13, "Prot_MosOverTemp" },
            { 14, "Prot_EnvOverTemp" },
            { 15, "Prot_EnvUnderTemp" },
            { 16, "Prot_DiffVoltage" }
        };

        /// <summary>
        /// Five fault bits, numbered 0 to 4.
        /// </summary>
        public static readonly Dictionary<int, string> FaultFlags = new Dictionary<int, string>
        {
            { 0, "Fault_CellVoltage" },
            { 1, "Fault_TempSensor" },
            { 2, "Fault_ChargeMos" },
            { 3, "Fault_DischargeMos" },
            { 4, "Fault_Afe" }
        };

        /// <summary>
        /// MonitorSnapshot 把第 1、2、8 位读作充电 MOS、放电 MOS 与测试模式开关
        /// </summary>
        public static readonly Dictionary<int, string> StatusFlags = new Dictionary<int, string>
        {
            { 0, "State_Charging" },
            { 1, "State_ChargeMos" },
            { 2, "State_DischargeMos" },
            { 3, "State_Discharging" },
            { 4, "State_Balancing" },
            { 5, "State_Heating" },
            { 6, "State_FullCharge" },
            { 8, "State_TestMode" }
        };

        /// <summary>
        /// Five function bits, numbered 0 to 4; lookups for any other bit find no key.
        /// </summary>
        public static readonly Dictionary<int, string> FunctionFlags = new Dictionary<int, string>
        {
            { 0, "Func_Heating" },
            { 1, "Func_AntiTheft" },
            { 2, "Func_Balance" },
            { 3, "Func_CurrentLimit" },
            { 4, "Func_Bluetooth" }
        };
    }
}
