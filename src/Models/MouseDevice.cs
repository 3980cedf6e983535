/*
 * Models one mouse as an observable object and keeps every registered instance in a static doubly
 * linked chain rooted at Head. Each property setter stores a new value and raises PropertyChanged
 * only when the value differs, so bound views get no redundant events. AddToList either appends an
 * instance at the tail or, when a node with the same RFID and PID already exists, copies
 * connection, config, version, sensor, timestamp and path data into that node instead. FindDevice
 * and GetAllDevices walk the chain from Head, and RemoveFromList unlinks a node.
 * UpdateDeviceStatus and NotifyConfigChanged also raise DeviceStatusChanged for listeners that
 * watch the whole device rather than single properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WinMouse.Models
{
    /// <summary>
    /// 鼠标设备类，用于表示和管理鼠标设备
    /// </summary>
    public class MouseDevice : INotifyPropertyChanged
    {

        /// <summary>
        /// 设备连接模式枚举
        /// </summary>
        public enum ConnectionModeType
        {
            Wired = 0,
            Wireless = 1
        }

        /// <summary>
        /// Sole store for the connection mode; IsWireless reads and writes through this field.
        /// </summary>
        private ConnectionModeType _connectionMode;
        private bool _isWireless;
        private bool _isConnected;
        private uint _rfid;
        private ushort _pid;
        private string? _version;
        private string? _sensorInfo;

        // 电池相关字段
        private int _batteryLevel;
        private bool _isCharging;
        private bool _isSleeping;

        /// <summary>
        /// Public field, so assigning it raises no PropertyChanged.
        /// </summary>
        public IntPtr Mouse_Handle;

        /// <summary>
        /// Plain per-instance field with no notification; AddToList and FindDevice never compare
        /// it, only RFID and PID.
        /// </summary>
        public uint VID = 0x33E4; // 鼠标的VID

        /// <summary>
        /// 设备列表
        /// </summary>
        public static List<MouseDevice> Devices { get; } = new List<MouseDevice>();

        /// <summary>
        /// 设备连接模式属性
        /// </summary>
        public ConnectionModeType ConnectionMode
        {
            get => _connectionMode;
            set
            {
                if (_connectionMode != value)
                {
                    _connectionMode = value;
                    OnPropertyChanged(nameof(ConnectionMode));
                }
            }
        }

        /// <summary>
        /// 设备是否无线连接
        /// </summary>
        public bool IsWireless
        {
            // Derived from ConnectionMode rather than stored, so it can never disagree with it.
            get => ConnectionMode == ConnectionModeType.Wireless;
            set
            {
                // Going through the ConnectionMode setter raises ConnectionMode only on a real
                // change, but IsWireless is raised on the next line every time, even when the mode
                // did not change.
                ConnectionMode = value ? ConnectionModeType.Wireless : ConnectionModeType.Wired;
                OnPropertyChanged(nameof(IsWireless));
            }
        }
        public uint RFID
        {
            get => _rfid;
            set
            {
                if (_rfid != value)
                {
                    _rfid = value;
                    OnPropertyChanged(nameof(RFID));
                }
            }
        }
        public ushort PID
        {
            get => _pid;
            set
            {
                if (_pid != value)
                {
                    _pid = value;
                    OnPropertyChanged(nameof(PID));
                }
            }
        }
        private string _name = string.Empty;
        private string _devicePath = string.Empty;
        private MouseConfig _config = new MouseConfig();

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public string DevicePath
        {
            get => _devicePath;
            set
            {
                if (_devicePath != value)
                {
                    _devicePath = value;
                    OnPropertyChanged(nameof(DevicePath));
                }
            }
        }
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }
        public string Version
        {
            get => _version;
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }
        public string SensorInfo
        {
            get => _sensorInfo;
            set
            {
                if (_sensorInfo != value)
                {
                    _sensorInfo = value;
                    OnPropertyChanged(nameof(SensorInfo));
                }
            }
        }

        private DateTime _lastConnected;
        public DateTime LastConnected
        {
            get => _lastConnected;
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                    OnPropertyChanged(nameof(LastConnected));
                }
            }
        }

        /// <summary>
        /// The != test means assigning the instance already held raises nothing, so edits made
        /// inside the current config are announced only by NotifyConfigChanged.
        /// </summary>
        public MouseConfig Config
        {
            get => _config;
            set
            {
                if (_config != value)
                {
                    _config = value;
                    OnPropertyChanged(nameof(Config));
                }
            }
        }

        public int BatteryLevel
        {
            get => _batteryLevel;
            set
            {
                if (_batteryLevel != value)
                {
                    _batteryLevel = value;
                    OnPropertyChanged(nameof(BatteryLevel));
                }
            }
        }

        public bool IsCharging
        {
            get => _isCharging;
            set
            {
                if (_isCharging != value)
                {
                    _isCharging = value;
                    OnPropertyChanged(nameof(IsCharging));
                }
            }
        }

        public bool IsSleeping
        {
            get => _isSleeping;
            set
            {
                if (_isSleeping != value)
                {
                    _isSleeping = value;
                    OnPropertyChanged(nameof(IsSleeping));
                }
            }
        }

        /// <summary>
        /// Raised only through OnDeviceStatusChanged, which UpdateDeviceStatus and
        /// NotifyConfigChanged call and which is public so outside code can raise it too.
        /// </summary>
        public event EventHandler? DeviceStatusChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        // 链表指针，用于构建设备链表
        public MouseDevice? Next { get; set; }
        /// <summary>
        /// Next and Previous have public setters; AddToList and RemoveFromList keep both directions
        /// consistent, but direct assignment from outside does not.
        /// </summary>
        public MouseDevice? Previous { get; set; }

        // 链表头指针
        public static MouseDevice? Head { get; private set; }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void OnDeviceStatusChanged()
        {
            DeviceStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 添加设备到设备链表
        /// </summary>
        public void AddToList()
        {
            // An empty chain needs no duplicate check, so this instance simply becomes Head.
            if (Head == null)
            {
                Head = this;
                return;
            }

            // 检查是否已存在相同设备（通过RFID和PID判断）
            MouseDevice? current = Head;
            while (current != null)
            {
                // The key is the RFID and PID pair: RFID 0x1234 with PID 5 and RFID 0x1234 with
                // PID 6 are separate nodes. On a match the passed instance stays unlinked and
                // FindDevice keeps returning the existing node. Calling AddToList twice on the
                // same instance matches itself and changes nothing. Changing RFID or PID after
                // insertion is not checked, so uniqueness holds only for the values at insertion
                // time.
                if (current.RFID == this.RFID && current.PID == this.PID)
                {
                    // 更新已有设备信息
                    current.UpdateFrom(this);
                    return;
                }

                // Stopping on the last node leaves current pointing at the tail instead of null,
                // so the append below has somewhere to attach.
                if (current.Next == null)
                {
                    break;
                }

                current = current.Next;
            }

            // 添加新设备到链尾
            if (current != null)
            {
                // Appends at the tail and links both directions so RemoveFromList can splice from
                // either neighbour.
                current.Next = this;
                this.Previous = current;
            }
        }

        /// <summary>
        /// 从设备链表中移除设备
        /// </summary>
        public void RemoveFromList()
        {
            // Removing the head moves Head to the second node and clears that node's back link;
            // with a single node Head becomes null.
            if (this == Head)
            {
                Head = this.Next;
                if (Head != null)
                {
                    Head.Previous = null;
                }
            }
            else
            {
                // Middle or tail node: each neighbour that exists is pointed past this node. A
                // node that was never in the chain changes nothing here.
                if (this.Previous != null)
                {
                    this.Previous.Next = this.Next;
                }

                if (this.Next != null)
                {
                    this.Next.Previous = this.Previous;
                }
            }

            // Clearing both links stops a removed node from still reaching the chain and lets it
            // be added again cleanly.
            this.Next = null;
            this.Previous = null;
        }

        /// <summary>
        /// 从另一个设备实例更新当前设备信息
        /// </summary>
        /// <param name="other">源设备</param>
        private void UpdateFrom(MouseDevice other)
        {
            // Copies six properties, and each raises PropertyChanged only if its value differs.
            // RFID, PID, Name, ConnectionMode, the battery, charging and sleep state, Mouse_Handle
            // and VID are not copied and keep the stored node's values.
            this.IsConnected = other.IsConnected;
            this.Config = other.Config;
            this.Version = other.Version;
            this.SensorInfo = other.SensorInfo;
            this.LastConnected = other.LastConnected;
            this.DevicePath = other.DevicePath;
        }

        /// <summary>
        /// 获取所有设备列表
        /// </summary>
        /// <returns>设备列表</returns>
        public static List<MouseDevice> GetAllDevices()
        {
            // Builds a fresh list in chain order, or an empty one when Head is null. Adding or
            // removing items in it does not change the chain, but the items are the same device
            // objects.
            var devices = new List<MouseDevice>();
            MouseDevice? current = Head;
            while (current != null)
            {
                devices.Add(current);
                current = current.Next;
            }
            return devices;
        }

        /// <summary>
        /// 根据RFID和PID查找设备
        /// </summary>
        /// <param name="rfid">设备RFID</param>
        /// <param name="pid">设备PID</param>
        /// <returns>匹配的设备，找不到则返回null</returns>
        public static MouseDevice? FindDevice(uint rfid, ushort pid)
        {
            // Linear walk that returns the first node matching both keys, or null when nothing
            // matches or the chain is empty.
            MouseDevice? current = Head;
            while (current != null)
            {
                if (current.RFID == rfid && current.PID == pid)
                {
                    return current;
                }
                current = current.Next;
            }
            return null;
        }

        /// <summary>
        /// 设备状态更新方法
        /// </summary>
        /// <param name="isConnected">连接状态</param>
        public void UpdateDeviceStatus(bool isConnected)
        {
            // LastConnected uses local time and is refreshed only on connect, so after a
            // disconnect it still holds the last connect moment. DeviceStatusChanged fires on
            // every call, even when IsConnected did not change.
            this.IsConnected = isConnected;
            if (isConnected)
            {
                this.LastConnected = DateTime.Now;
            }
            OnDeviceStatusChanged();
        }

        /// <summary>
        /// 通知外部代码当前配置已更改
        /// </summary>
        public void NotifyConfigChanged()
        {
            // Raises Config even though the reference is unchanged, so bindings re-read a config
            // that was edited in place.
            OnPropertyChanged(nameof(Config));
            OnDeviceStatusChanged();
        }
    }
}
