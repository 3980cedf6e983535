/*
 * Defines the value types that carry mouse parameters: initialisation IDs, RFID, firmware version,
 * battery, DPI stages and colours, debounce, lift-off height, angle, click, sensor and connection
 * state. Most wrap private fields in properties whose setters throw ArgumentOutOfRangeException
 * for values outside a fixed range, while HtsClick, HtsSensor and HtsConnectState expose plain
 * public fields. Every type except HtsConnectState implements IEquatable with field-by-field
 * Equals, matching == and != operators and a hash that starts at 17 and multiplies by 23 per
 * field. default(T) and zero-filled fields bypass the setters, so a default value can hold numbers
 * a setter would reject, such as an RFID or lift-off height of 0. HtsDpiColor alone owns arrays
 * and a constructor that fills seven default stages.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace WinMouse.Models
{
    /// <summary>
    /// 设备初始化结构
    /// </summary>
    public struct HtsInit : IEquatable<HtsInit>
    {
        private int _code;
        private int _WL_pid;
        private int _WR_pid;
        private int _device_type;

        /// <summary>
        /// Not validated, and it takes no part in Equals or GetHashCode, so two values that differ
        /// only in code are equal.
        /// </summary>
        public int code
        {
            get => _code;
            set => _code = value;
        }

        public int WL_pid
        {
            get => _WL_pid;
            set
            {
                // Accepts 0 through 0xFFFF, the range of a ushort such as MouseDevice.PID; 65536
                // or -1 throws. WR_pid below uses the same bound.
                if (value < 0 || value > 0xFFFF)
                    throw new ArgumentOutOfRangeException(nameof(WL_pid), "PID必须在0-65535之间");
                _WL_pid = value;
            }
        }

        public int WR_pid
        {
            get => _WR_pid;
            set
            {
                if (value < 0 || value > 0xFFFF)
                    throw new ArgumentOutOfRangeException(nameof(WR_pid), "PID必须在0-65535之间");
                _WR_pid = value;
            }
        }

        public int device_type
        {
            get => _device_type;
            set
            {
                // Only negatives are rejected; there is no upper limit.
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(device_type), "设备类型不能为负数");
                _device_type = value;
            }
        }

        /// <summary>
        /// Compares the two PIDs and device_type; code is ignored.
        /// </summary>
        public bool Equals(HtsInit other)
        {
            return WL_pid == other.WL_pid &&
                   WR_pid == other.WR_pid &&
                   device_type == other.device_type;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsInit other && Equals(other);
        }

        /// <summary>
        /// For WL_pid 1, WR_pid 2 and device_type 3: 17*23+1 = 392, 392*23+2 = 9018, 9018*23+3 =
        /// 207417. Because int.GetHashCode returns the value itself, unchecked lets large inputs
        /// wrap silently instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + WL_pid.GetHashCode();
                hash = hash * 23 + WR_pid.GetHashCode();
                hash = hash * 23 + device_type.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(HtsInit left, HtsInit right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsInit left, HtsInit right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // X4 prints each PID as at least four upper-case hex digits: 255 becomes 00FF and
            // 0x1A2B becomes 1A2B.
            return $"无线PID:{WL_pid:X4},有线PID:{WR_pid:X4},类型:{device_type}";
        }
    }

    /// <summary>
    /// RFID信息结构
    /// </summary>
    public struct HtsRfId : IEquatable<HtsRfId>
    {
        private uint _rf_id;

        public uint rf_id
        {
            get => _rf_id;
            set
            {
                // Zero is refused here, yet default(HtsRfId) still reads 0 because the setter
                // never ran.
                if (value == 0)
                    throw new ArgumentOutOfRangeException(nameof(rf_id), "RFID不能为0");
                _rf_id = value;
            }
        }

        public bool Equals(HtsRfId other)
        {
            return rf_id == other.rf_id;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsRfId other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Equality and hash depend on rf_id alone.
            return rf_id.GetHashCode();
        }

        public static bool operator ==(HtsRfId left, HtsRfId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsRfId left, HtsRfId right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // X8 pads to eight hex digits, so 0x1A2B prints as RFID:00001A2B.
            return $"RFID:{rf_id:X8}";
        }
    }

    /// <summary>
    /// 版本和传感器信息结构
    /// </summary>
    public struct HtsVersion : IEquatable<HtsVersion>
    {
        /// <summary>
        /// Six separate version components plus a sensor type, each rejecting negatives in its
        /// setter.
        /// </summary>
        private int _version1;
        private int _version2;
        private int _version3;
        private int _version4;
        private int _version5;
        private int _version6;
        private int _sensor_type;

        public int version1
        {
            get => _version1;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version1), "版本号不能为负数");
                _version1 = value;
            }
        }
        public int version2
        {
            get => _version2;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version2), "版本号不能为负数");
                _version2 = value;
            }
        }
        public int version3
        {
            get => _version3;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version3), "版本号不能为负数");
                _version3 = value;
            }
        }
        public int version4
        {
            get => _version4;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version4), "版本号不能为负数");
                _version4 = value;
            }
        }
        public int version5
        {
            get => _version5;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version5), "版本号不能为负数");
                _version5 = value;
            }
        }
        public int version6
        {
            get => _version6;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(version6), "版本号不能为负数");
                _version6 = value;
            }
        }

        public int sensor_type
        {
            get => _sensor_type;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(sensor_type), "传感器类型不能为负数");
                _sensor_type = value;
            }
        }

        public bool Equals(HtsVersion other)
        {
            // All seven fields must match, including version4 to version6 and sensor_type.
            return version1 == other.version1 &&
                   version2 == other.version2 &&
                   version3 == other.version3 &&
                   version4 == other.version4 &&
                   version5 == other.version5 &&
                   version6 == other.version6 &&
                   sensor_type == other.sensor_type;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsVersion other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + version1.GetHashCode();
                hash = hash * 23 + version2.GetHashCode();
                hash = hash * 23 + version3.GetHashCode();
                hash = hash * 23 + version4.GetHashCode();
                hash = hash * 23 + version5.GetHashCode();
                hash = hash * 23 + version6.GetHashCode();
                hash = hash * 23 + sensor_type.GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            // Only version1 to version3 and sensor_type appear, so two values that differ only in
            // version4 to version6 print the same but compare unequal.
            return $"版本:{version1}.{version2}.{version3},传感器类型:{sensor_type}";
        }

        public static bool operator ==(HtsVersion left, HtsVersion right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsVersion left, HtsVersion right)
        {
            return !(left == right);
        }
    }

    /// <summary>
    /// 电池信息
    /// </summary>
    public struct HtsBattery : IEquatable<HtsBattery>
    {
        /// <summary>
        /// A 0/1 flag stored as a byte.
        /// </summary>
        private byte _charging;
        private int _percent;
        public byte charging
        {
            get => _charging;
            set
            {
                // A byte cannot be negative, so rejecting anything above 1 leaves exactly 0 and 1.
                if (value > 1)
                    throw new ArgumentOutOfRangeException(nameof(charging), "充电状态只能是0或1");
                _charging = value;
            }
        }

        public int percent
        {
            get => _percent;
            set
            {
                // Inclusive 0 to 100; 101 or -1 throws.
                if (value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException(nameof(percent), "电量百分比必须在0-100之间");
                _percent = value;
            }
        }

        public bool Equals(HtsBattery other)
        {
            return charging == other.charging && percent == other.percent;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsBattery other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + charging.GetHashCode();
                hash = hash * 23 + percent.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(HtsBattery left, HtsBattery right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsBattery left, HtsBattery right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Only 1 selects the charging text; 0 selects the not-charging text.
            return $"电量:{percent}%,充电状态:{(charging == 1 ? "充电中" : "未充电")}";
        }
    }

    /// <summary>
    /// DPI和颜色信息
    /// </summary>
    public struct HtsDpiColor : IEquatable<HtsDpiColor>
    {
        private int _dpi_level;
        private int _dpi_cur;

        /// <summary>
        /// For interop marshalling each array is laid out inline as exactly seven elements, one per
        /// DPI stage, and dpisY and colors below use the same size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public ushort[] dpis;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public ushort[] dpisY;

        /// <summary>
        /// One 24-bit RGB value per stage; the constructor sets 0xFF0000 in every slot.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public uint[] colors;

        public int dpi_level
        {
            get => _dpi_level;
            set
            {
                // Both ranges are 1 to 7 to match the seven array slots, but they are 1-based
                // while the arrays and the indexer are 0-based.
                if (value < 1 || value > 7)
                    throw new ArgumentOutOfRangeException(nameof(dpi_level), "DPI等级必须在1-7之间");
                _dpi_level = value;
            }
        }

        public int dpi_cur
        {
            get => _dpi_cur;
            set
            {
                if (value < 1 || value > 7)
                    throw new ArgumentOutOfRangeException(nameof(dpi_cur), "DPI挡位必须在1-7之间");
                _dpi_cur = value;
            }
        }

        /// <summary>
        /// The parameterless struct constructor runs only for new HtsDpiColor().
        /// default(HtsDpiColor) and array elements skip it, leaving null arrays and levels of 0,
        /// and Equals and GetHashCode then throw because they enumerate the arrays.
        /// </summary>
        public HtsDpiColor()
        {
            // 初始化为默认值
            dpi_level = 7;
            dpi_cur = 1;

            // 初始化数组
            dpis = new ushort[7];
            dpisY = new ushort[7];
            colors = new uint[7];

            // 设置默认值
            for (int i = 0; i < 7; i++)
            {
                // Every stage starts at 800 on both axes with colour 0xFF0000.
                dpis[i] = 800;
                dpisY[i] = 800;
                colors[i] = 0xFF0000;
            }
        }
        /// <summary>
        /// Inclusive bounds: 24 throws, while 25 and 40000 pass.
        /// </summary>
        private void ValidateDPI(ushort dpi, string paramName)
        {
            if (dpi < 25 || dpi > 40000)
                throw new ArgumentOutOfRangeException(paramName, "DPI值必须在25-40000之间");
        }

        /// <summary>
        /// Allows 0 through 0xFFFFFF; 0x1000000 and above throw.
        /// </summary>
        private void ValidateColor(uint color, string paramName)
        {
            if (color > 0xFFFFFF)
                throw new ArgumentOutOfRangeException(paramName, "颜色值必须是24位RGB值");
        }

        /// <summary>
        /// Reads and writes dpis, the X axis, only; dpisY and colors have no indexer, and writing
        /// any array element directly skips ValidateDPI. An index outside 0 to 6 throws
        /// IndexOutOfRangeException from the array. Arrays are reference types, so copies of this
        /// struct share them, and a write through one copy shows in every copy.
        /// </summary>
        public ushort this[int index]
        {
            get => dpis[index];
            set
            {
                ValidateDPI(value, $"dpis[{index}]");
                dpis[index] = value;
            }
        }

        public bool Equals(HtsDpiColor other)
        {
            // SequenceEqual compares array contents, so separate arrays holding the same numbers
            // are equal.
            return dpi_level == other.dpi_level &&
                   dpi_cur == other.dpi_cur &&
                   dpis.SequenceEqual(other.dpis) &&
                   dpisY.SequenceEqual(other.dpisY) &&
                   colors.SequenceEqual(other.colors);
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsDpiColor other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + dpi_level.GetHashCode();
                hash = hash * 23 + dpi_cur.GetHashCode();
                // Folds every element of the three arrays, 21 values in all, after the two levels,
                // so any stage change alters the hash.
                foreach (var dpi in dpis) hash = hash * 23 + dpi.GetHashCode();
                foreach (var dpiY in dpisY) hash = hash * 23 + dpiY.GetHashCode();
                foreach (var color in colors) hash = hash * 23 + color.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(HtsDpiColor left, HtsDpiColor right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsDpiColor left, HtsDpiColor right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Shows only the two levels; the per-stage DPI and colour values are not printed.
            return $"DPI等级:{dpi_level},当前DPI:{dpi_cur}";
        }
    }

    /// <summary>
    /// 防抖参数
    /// </summary>
    public struct HtsDebounce : IEquatable<HtsDebounce>
    {
        // 私有字段
        private byte _DC_Bef;
        private byte _DC_Aft;
        private byte _Up_Bef;
        private byte _Up_Aft;
        private byte _scrollDebounce;
        private byte _scrollRate;
        private byte _scrollMode;

        /// <summary>
        /// None of the seven byte properties validate, so each takes the full 0 to 255 range.
        /// </summary>
        public byte DC_Bef
        {
            get => _DC_Bef;
            set => _DC_Bef = value;
        }

        public byte DC_Aft
        {
            get => _DC_Aft;
            set => _DC_Aft = value;
        }

        public byte Up_Bef
        {
            get => _Up_Bef;
            set => _Up_Bef = value;
        }

        public byte Up_Aft
        {
            get => _Up_Aft;
            set => _Up_Aft = value;
        }

        public byte scrollDebounce
        {
            get => _scrollDebounce;
            set => _scrollDebounce = value;
        }

        public byte scrollRate
        {
            get => _scrollRate;
            set => _scrollRate = value;
        }

        public byte scrollMode
        {
            get => _scrollMode;
            set => _scrollMode = value;
        }

        public bool Equals(HtsDebounce other)
        {
            // Compares all seven fields, including the three scroll settings.
            return DC_Bef == other.DC_Bef &&
                   DC_Aft == other.DC_Aft &&
                   Up_Bef == other.Up_Bef &&
                   Up_Aft == other.Up_Aft &&
                   scrollRate == other.scrollRate &&
                   scrollDebounce == other.scrollDebounce &&
                   scrollMode == other.scrollMode;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsDebounce other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + DC_Bef.GetHashCode();
                hash = hash * 23 + DC_Aft.GetHashCode();
                hash = hash * 23 + Up_Bef.GetHashCode();
                hash = hash * 23 + Up_Aft.GetHashCode();
                hash = hash * 23 + scrollMode.GetHashCode();
                hash = hash * 23 + scrollDebounce.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(HtsDebounce left, HtsDebounce right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsDebounce left, HtsDebounce right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Prints only the four press and release fields; the scroll settings are left out.
            return $"按下前:{DC_Bef}, 按下后:{DC_Aft}, 抬起前:{Up_Bef}, 抬起后:{Up_Aft}";
        }
    }

    /// <summary>
    /// 抬升参数
    /// </summary>
    public struct HtsLiftOff : IEquatable<HtsLiftOff>
    {
        private int _height;
        public int height
        {
            get => _height;
            set
            {
                // Inclusive 1 to 5, yet a default value reads 0 because the setter never ran.
                if (value < 1 || value > 5)
                    throw new ArgumentOutOfRangeException(nameof(height), "抬升高度必须在1-5之间");
                _height = value;
            }
        }

        public bool Equals(HtsLiftOff other)
        {
            return height == other.height;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsLiftOff other && Equals(other);
        }

        public override int GetHashCode()
        {
            return height.GetHashCode();
        }

        public static bool operator ==(HtsLiftOff left, HtsLiftOff right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsLiftOff left, HtsLiftOff right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"抬升高度:{height}";
        }
    }

    /// <summary>
    /// 角度参数
    /// </summary>
    public struct HtsAngle : IEquatable<HtsAngle>
    {
        private int _angle;
        public int angle
        {
            get => _angle;
            set
            {
                // Inclusive -30 to 30: -31 or 31 throws, and 0 (the default) is valid.
                if (value < -30 || value > 30)
                    throw new ArgumentOutOfRangeException(nameof(angle), "角度必须在-30到30之间");
                _angle = value;
            }
        }

        public bool Equals(HtsAngle other)
        {
            // Equality and hash depend on angle alone.
            return angle == other.angle;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsAngle other && Equals(other);
        }

        public override int GetHashCode()
        {
            return angle.GetHashCode();
        }

        public static bool operator ==(HtsAngle left, HtsAngle right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsAngle left, HtsAngle right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"角度:{angle}";
        }
    }

    /// <summary>
    /// 点击参数
    /// </summary>
    public struct HtsClick : IEquatable<HtsClick>
    {
        /// <summary>
        /// Public fields with no validation, so any byte value is accepted.
        /// </summary>
        public byte click_param1;
        public byte click_param2;
        public byte click_param3;

        public bool Equals(HtsClick other)
        {
            return click_param1 == other.click_param1 &&
                   click_param2 == other.click_param2 &&
                   click_param3 == other.click_param3;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsClick other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + click_param1.GetHashCode();
                hash = hash * 23 + click_param2.GetHashCode();
                hash = hash * 23 + click_param3.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(HtsClick left, HtsClick right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsClick left, HtsClick right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"点击参数:{click_param1},{click_param2},{click_param3}";
        }
    }

    /// <summary>
    /// 传感器信息
    /// </summary>
    public struct HtsSensor : IEquatable<HtsSensor>
    {
        /// <summary>
        /// Public fields, unvalidated; all three take part in equality and hashing.
        /// </summary>
        public int sensor_type;
        public int sensor_pid;
        public int sensor_status;

        public bool Equals(HtsSensor other)
        {
            return sensor_type == other.sensor_type &&
                   sensor_pid == other.sensor_pid &&
                   sensor_status == other.sensor_status;
        }

        public override bool Equals(object? obj)
        {
            return obj is HtsSensor other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + sensor_type.GetHashCode();
                hash = hash * 23 + sensor_pid.GetHashCode();
                hash = hash * 23 + sensor_status.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(HtsSensor left, HtsSensor right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HtsSensor left, HtsSensor right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // sensor_pid prints as at least four hex digits, while type and status print as
            // decimals.
            return $"传感器类型:{sensor_type},PID:{sensor_pid:X4},状态:{sensor_status}";
        }
    }

    /// <summary>
    /// 连接状态
    /// </summary>
    public struct HtsConnectState
    {
        /// <summary>
        /// Has no equality overrides, so comparisons fall back to the default ValueType behaviour.
        /// </summary>
        public int state;

        public override string ToString()
        {
            // Only 0 selects the sleep text; every other value, negatives included, selects the
            // normal text.
            return $"连接状态: {(state == 0 ? "休眠" : "正常")}";
        }
    }
}
