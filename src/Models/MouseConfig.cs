/*
 * Holds one mouse's settings as a bindable object. Each property setter stores its value and
 * raises PropertyChanged under the property's own name. Scalar and string setters first compare
 * against the stored field and stay silent when nothing changed. The array setters raise on every
 * assignment. Setting CurrentDPIIndex also pushes the matching DPIStages entry into CurrentDPI.
 * ClickDebounceMode is read back from the three Debounce timing fields whenever they match a known
 * preset. ScrollConfig is a plain holder that raises no notifications of its own.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using Newtonsoft.Json;

namespace WinMouse.Models
{
    // 鼠标配置模型
    public class MouseConfig : INotifyPropertyChanged
    {
        private int _currentDPI;
        private int _currentDPIIndex;
        private int _angle;
        private bool _motionSync;
        private HtsDebounce _debounce;
        /// <summary>
        /// All three arrays start as six zero-filled slots. A replacement array may have any
        /// length, because nothing here checks it.
        /// </summary>
        private int[] _dpiStages = new int[6];
        private int[] _dpiStagesY = new int[6];
        private uint[] _dpiColors = new uint[6];
        /// <summary>
        /// These are the defaults a fresh instance reports until a setter overwrites them.
        /// </summary>
        private int _pollingRate = 1000;
        private int _liftOffHeight = 2;
        private int _sleepTime = 10;
        private ScrollConfig _scrollConfig = new ScrollConfig();
        /// <summary>
        /// The getter returns this stored letter only when Debounce matches none of the six
        /// presets.
        /// </summary>
        private string _clickDebounceMode = "A";
        private string _scrollDebounceMode = "A";
        private int _currentDPIX ;
        private int _currentDPIY ;
        private int _scrollDebounceTime = 8;
        private int _validDPILevels;
        private int _sensorAngle;
        private int _clickDebounceTime;

        /// <summary>
        /// 当前DPI值
        /// </summary>
        public int CurrentDPI
        {
            get => _currentDPI;
            set
            {
                // Because of this equality check, assigning the same value again raises no event;
                // every scalar setter in this class follows the same pattern.
                if (_currentDPI != value)
                {
                    _currentDPI = value;
                    OnPropertyChanged(nameof(CurrentDPI));
                }
            }
        }
        /// <summary>
        /// 当前传感器角度
        /// </summary>
        public int SensorAngle
        {
            get => _sensorAngle;
            set
            {
                if (_sensorAngle != value)
                {
                    _sensorAngle = value;
                    OnPropertyChanged(nameof(SensorAngle));
                }
            }
        }
       /// <summary>
       /// 当前DPI索引
       /// </summary>
        public int CurrentDPIIndex
        {
            get => _currentDPIIndex;
            set
            {
                if (_currentDPIIndex != value)
                {
                    _currentDPIIndex = value;
                    // 当索引改变时更新CurrentDPI
                    if (value >= 0 && value < DPIStages.Length)
                    {
                        CurrentDPI = DPIStages[value];
                    }
                    OnPropertyChanged(nameof(CurrentDPIIndex));
                }
            }
        }

        /// <summary>
        /// 当前DPI阶段设置
        /// </summary>
        public int[] DPIStages
        {
            get => _dpiStages;
            set
            {
                // There is no equality check, so assigning the same array raises again. Changing
                // an element in place raises nothing, so assign a new array to notify bindings;
                // the same holds for DPIStagesY and DPIColors.
                _dpiStages = value;
                OnPropertyChanged(nameof(DPIStages));
            }
        }

        public int[] DPIStagesY
        {
            get => _dpiStagesY;
            set
            {
                _dpiStagesY = value;
                OnPropertyChanged(nameof(DPIStagesY));
            }
        }

        /// <summary>
        /// 当前DPI颜色设置
        /// </summary>
        public uint[] DPIColors
        {
            get => _dpiColors;
            set
            {
                _dpiColors = value;
                OnPropertyChanged(nameof(DPIColors));
            }
        }

        /// <summary>
        /// 当前回报率设置
        /// </summary>
        public int PollingRate
        {
            get => _pollingRate;
            set
            {
                if (_pollingRate != value)
                {
                    _pollingRate = value;
                    OnPropertyChanged(nameof(PollingRate));
                }
            }
        }

        /// <summary>
        /// 当前起飞高度或距离
        /// </summary>
        public int LiftOffHeight
        {
            get => _liftOffHeight;
            set
            {
                if (_liftOffHeight != value)
                {
                    _liftOffHeight = value;
                    OnPropertyChanged(nameof(LiftOffHeight));
                }
            }
        }

        /// <summary>
        /// 当前休眠时间
        /// </summary>
        public int SleepTime
        {
            get => _sleepTime;
            set
            {
                if (_sleepTime != value)
                {
                    _sleepTime = value;
                    OnPropertyChanged(nameof(SleepTime));
                }
            }
        }

        /// <summary>
        /// 当前角度设置
        /// </summary>
        public int Angle
        {
            get => _angle;
            set
            {
                if (_angle != value)
                {
                    _angle = value;
                    OnPropertyChanged(nameof(Angle));
                }
            }
        }

        /// <summary>
        /// 动静同步设置
        /// </summary>
        public bool MotionSync
        {
            get => _motionSync;
            set
            {
                if (_motionSync != value)
                {
                    _motionSync = value;
                    OnPropertyChanged(nameof(MotionSync));
                }
            }
        }

        /// <summary>
        /// 滚轮配置
        /// </summary>
        public ScrollConfig ScrollConfig
        {
            get => _scrollConfig;
            set
            {
                // ScrollConfig does not override Equals, so this compares references: a new
                // instance with identical values still counts as a change. Edits to ScrollRate or
                // ScrollDebounce on the existing instance raise nothing.
                if (_scrollConfig != value)
                {
                    _scrollConfig = value;
                    OnPropertyChanged(nameof(ScrollConfig));
                }
            }
        }

        /// <summary>
        /// 防抖设置
        /// </summary>
        public HtsDebounce Debounce
        {
            get => _debounce;
            set
            {
                if (_debounce != value)
                {
                    _debounce = value;
                    OnPropertyChanged(nameof(Debounce));
                }
            }
        }

        public int CurrentDPIX
        {
            get => _currentDPIX;
            set
            {
                if (_currentDPIX != value)
                {
                    _currentDPIX = value;
                    OnPropertyChanged(nameof(CurrentDPIX));
                }
            }
        }

        public int CurrentDPIY
        {
            get => _currentDPIY;
            set
            {
                if (_currentDPIY != value)
                {
                    _currentDPIY = value;
                    OnPropertyChanged(nameof(CurrentDPIY));
                }
            }
        }


        public string ClickDebounceMode
        {
            get
            {
                
                // The six triples of DC_Aft, Up_Bef and Up_Aft are checked in order, and the first
                // match wins. For example, 25/45/30 skips "E" because Up_Bef is not 40, and
                // returns "F". Debounce is read on every get, so it must be assigned before this
                // property is read.
                if (Debounce.DC_Aft == 5 && Debounce.Up_Bef == 35 && Debounce.Up_Aft == 10)
                {
                    return "A";
                }
                if (Debounce.DC_Aft == 10 && Debounce.Up_Bef == 35 && Debounce.Up_Aft == 20)
                {
                    return "B";
                }
                if (Debounce.DC_Aft == 15 && Debounce.Up_Bef == 40 && Debounce.Up_Aft == 20)
                {
                    return "C";
                }
                if (Debounce.DC_Aft == 20 && Debounce.Up_Bef == 40 && Debounce.Up_Aft == 30)
                {
                    return "D";
                }
                if (Debounce.DC_Aft == 25 && Debounce.Up_Bef == 40 && Debounce.Up_Aft == 30)
                {
                    return "E";
                }
                if (Debounce.DC_Aft == 25 && Debounce.Up_Bef == 45 && Debounce.Up_Aft == 30)
                {
                    return "F";
                }
                return _clickDebounceMode;
            }
            set
            {
                // The comparison is against the stored field, not the derived value. After the
                // event, the getter can still report a preset letter other than the one just set,
                // whenever Debounce matches that preset.
                if (_clickDebounceMode != value)
                {
                    _clickDebounceMode = value;
                    OnPropertyChanged(nameof(ClickDebounceMode));
                }
            }
        }


        /// <summary>
        /// This is stored independently; the ClickDebounceMode getter never reads it.
        /// </summary>
        public int ClickDebounceTime
        {
            get => _clickDebounceTime;
            set
            {
                if (_clickDebounceTime != value)
                {
                    _clickDebounceTime = value;
                    OnPropertyChanged(nameof(ClickDebounceTime));
                }
            }
        }
        public string ScrollDebounceMode
        {
            get => _scrollDebounceMode;
            set
            {
                if (_scrollDebounceMode != value)
                {
                    _scrollDebounceMode = value;
                    OnPropertyChanged(nameof(ScrollDebounceMode));
                }
            }
        }

        public int ScrollDebounceTime
        {
            get => _scrollDebounceTime;
            set
            {
                if (_scrollDebounceTime != value)
                {
                    _scrollDebounceTime = value;
                    OnPropertyChanged(nameof(ScrollDebounceTime));
                }
            }
        }

        /// <summary>
        /// This is a plain stored count; nothing in this class compares it with DPIStages or
        /// CurrentDPIIndex.
        /// </summary>
        public int ValidDPILevels
        {
            get => _validDPILevels;
            set
            {
                if (_validDPILevels != value)
                {
                    _validDPILevels = value;
                    OnPropertyChanged(nameof(ValidDPILevels));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter passes nameof of its own property. The null-conditional call makes raising
        /// with no subscribers a no-op.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    /// <summary>
    /// A plain value holder with no change notification, no validation and reference equality; both
    /// properties default to 0.
    /// </summary>
    public class ScrollConfig {
        public int ScrollRate { get; set; }
        public int ScrollDebounce { get; set; }
    }
}
