/*
 * Defines a bindable parameter whose label is looked up from application resources by its key,
 * together with an editable text value, a unit, a visibility and a required permission level. The
 * extension methods find a field in a sequence by key or by displayed name and parse its text into
 * fixed-width integers with invariant culture. They return 0 when no field matches or when the
 * text does not parse, so a missing field looks the same as a real zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace app_pc.ViewModels
{
    /// <summary>
    /// 通用字段项
    /// </summary>
    public class FieldItem : ViewModelBase
    {
        private string _resourceKey;
        private string _value;
        private string _unit;
        private bool _isEditable;
        private Visibility _visibility;
        private PermissionLevel _requiredPermission;

        /// <summary>
        /// Only key, value and unit are set here: Visibility keeps its default Visible, IsEditable
        /// is false, and RequiredPermission holds the enum's zero value until assigned.
        /// </summary>
        public FieldItem(string resourceKey, string value, string unit)
        {
            _resourceKey = resourceKey;
            _value = value;
            _unit = unit;
        }

        /// <summary>
        /// Name is not stored; it calls MainWindow.GetString on every read. After a language
        /// switch, Refresh only has to raise PropertyChanged for Name. A null or empty key gives an
        /// empty name without any lookup.
        /// </summary>
        public string Name => string.IsNullOrEmpty(_resourceKey) ? "" : MainWindow.GetString(_resourceKey);

        public string ResourceKey => _resourceKey;

        public string Value 
        { 
            get => _value; 
            set { _value = value; OnPropertyChanged(nameof(Value)); } 
        }

        public string Unit 
        { 
            get => _unit; 
            set { _unit = value; OnPropertyChanged(nameof(Unit)); } 
        }

        public bool IsEditable
        {
            get => _isEditable;
            set { _isEditable = value; OnPropertyChanged(nameof(IsEditable)); }
        }

        public Visibility Visibility
        {
            get => _visibility;
            set { _visibility = value; OnPropertyChanged(nameof(Visibility)); }
        }

        public PermissionLevel RequiredPermission
        {
            get => _requiredPermission;
            set { _requiredPermission = value; OnPropertyChanged(nameof(RequiredPermission)); }
        }

        /// <summary>
        /// 刷新绑定 UI（语言变化时调用）
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// FieldItem 列表扩展方法
    /// </summary>
    public static class FieldItemExtensions
    {
        /// <summary>
        /// 按名称查找值并解析为 byte
        /// </summary>
        public static byte GetFieldUInt8(this IEnumerable<FieldItem> fields, string name)
        {
            // Takes the first field in sequence order whose ResourceKey or current localized Name
            // equals the argument, so among duplicates the earliest wins. Integer style allows
            // surrounding spaces and a sign: "200" gives 200, while "300", "-1" or "" give 0.
            var field = fields.FirstOrDefault(f => f.ResourceKey == name || f.Name == name);
            if (field == null) return 0;
            return byte.TryParse(field.Value, System.Globalization.NumberStyles.Integer, 
                                 System.Globalization.CultureInfo.InvariantCulture, out byte result) 
                   ? result : (byte)0;
        }

        /// <summary>
        /// 按名称查找值并解析为 ushort
        /// </summary>
        public static ushort GetFieldUInt16(this IEnumerable<FieldItem> fields, string name)
        {
            // The range is 0 to 65535; "70000" or "1.5" return 0.
            var field = fields.FirstOrDefault(f => f.ResourceKey == name || f.Name == name);
            if (field == null) return 0;
            return ushort.TryParse(field.Value, System.Globalization.NumberStyles.Integer,
                                   System.Globalization.CultureInfo.InvariantCulture, out ushort result)
                   ? result : (ushort)0;
        }

        /// <summary>
        /// 按名称查找值并解析为 short
        /// </summary>
        public static short GetFieldInt16(this IEnumerable<FieldItem> fields, string name)
        {
            // The range is -32768 to 32767; "-40" parses, while "40000" returns 0.
            var field = fields.FirstOrDefault(f => f.ResourceKey == name || f.Name == name);
            if (field == null) return 0;
            return short.TryParse(field.Value, System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out short result)
                   ? result : (short)0;
        }

        /// <summary>
        /// 按名称查找值并解析为 uint
        /// </summary>
        public static uint GetFieldUInt32(this IEnumerable<FieldItem> fields, string name)
        {
            // Name is read only for fields whose ResourceKey differs, so matching by displayed
            // text follows the current language; "4294967296" exceeds uint and returns 0.
            var field = fields.FirstOrDefault(f => f.ResourceKey == name || f.Name == name);
            if (field == null) return 0;
            return uint.TryParse(field.Value, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out uint result)
                   ? result : 0;
        }
    }
}
