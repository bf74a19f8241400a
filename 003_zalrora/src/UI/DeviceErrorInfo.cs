/*
 * Holds one device's identity fields together with its list of error groups, and builds a single
 * display label from those fields. Every string field starts as an empty string and the list
 * starts empty, so getters return non-null values until a caller assigns null. ToString returns
 * the same label as DisplayName.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace zalrora.UI
{
    /// <summary>
    /// 设备错误信息类，包含设备信息和对应的错误分组
    /// </summary>
    public class DeviceErrorInfo
    {
        /// <summary>
        /// Backing fields are hidden from the debugger view so only the properties appear when
        /// inspecting an instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string deviceId = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string deviceName = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string manufacturer = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string category = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<ErrorGroupInfo> errorGroups = new List<ErrorGroupInfo>();

        /// <summary>
        /// 设备ID
        /// </summary>
        public string DeviceId
        {
            get
            {
                return this.deviceId;
            }
            set
            {
                this.deviceId = value;
            }
        }

        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName
        {
            get
            {
                return this.deviceName;
            }
            set
            {
                this.deviceName = value;
            }
        }

        /// <summary>
        /// 制造商
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return this.manufacturer;
            }
            set
            {
                this.manufacturer = value;
            }
        }

        /// <summary>
        /// 设备分类
        /// </summary>
        public string Category
        {
            get
            {
                return this.category;
            }
            set
            {
                this.category = value;
            }
        }

        /// <summary>
        /// 错误分组列表
        /// </summary>
        public List<ErrorGroupInfo> ErrorGroups
        {
            // Returns the stored list itself, not a copy, so callers that add or remove groups
            // change this device's list directly.
            get
            {
                return this.errorGroups;
            }
            set
            {
                this.errorGroups = value;
            }
        }

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Empty or null name, manufacturer and category are skipped; the parts that remain
                // are joined with "|".
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(this.DeviceName))
                {
                    parts.Add(this.DeviceName);
                }
                if (!string.IsNullOrEmpty(this.Manufacturer))
                {
                    parts.Add("[" + this.Manufacturer);
                }
                if (!string.IsNullOrEmpty(this.Category))
                {
                    parts.Add("分类:" + this.Category);
                }
                // For example, name "Pump", manufacturer "M1", category "Valve" and id "7" give
                // "Pump|[M1|分类:Valve ID:7]". If all three are empty, the label is "未知设备 ID:7]".
                string text = parts.Count > 0 ? string.Join("|", parts) : "未知设备";
                // The id and closing bracket are appended in every case. A null DeviceId
                // concatenates as an empty string.
                return text + " ID:" + this.DeviceId + "]";
            }
        }

        /// <summary>
        /// Code that formats the object as text gets the composed label.
        /// </summary>
        public override string ToString()
        {
            return this.DisplayName;
        }
    }
}
