/*
 * Keeps the known devices in a static list that is backed by a JSON file. Each KnownDevice raises
 * change notifications. Every public static member of KnownDevices except GetFirst and GetLast
 * first calls loadKnownDevicesJson. That call fills the list from the file only while the list is
 * empty or the last read failed. Devices are matched by name, ignoring case. Adding a name that is
 * already present either updates its address and nickname or does nothing, depending on the
 * overload. Each change to the list or to a device is written back at once through
 * saveKnownDevicesJson.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CydaRia.Storage;

namespace CydaRia.Core
{
    public class KnownDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters turn null into an empty string and raise nothing when the value is
        /// unchanged. A change to nickname or name also raises a change for DisplayName, because
        /// DisplayName is built from them.
        /// </summary>
        public string nickname
        {
            get => _nickname;
            set
            {
                if (_nickname == value) return;
                _nickname = value ?? string.Empty;
                OnPropertyChanged(nameof(nickname));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public string name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value ?? string.Empty;
                OnPropertyChanged(nameof(name));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public string ipAddress
        {
            get => _ipAddress;
            set
            {
                if (_ipAddress == value) return;
                _ipAddress = value ?? "";
                OnPropertyChanged(nameof(ipAddress));
            }
        }

        public string serialNum
        {
            get => _serialNum;
            set
            {
                if (_serialNum == value) return;
                _serialNum = value ?? "";
                OnPropertyChanged(nameof(serialNum));
            }
        }

        public string modelNum
        {
            get => _modelNum;
            set
            {
                if (_modelNum == value) return;
                _modelNum = value ?? "";
                OnPropertyChanged(nameof(modelNum));
            }
        }

        /// <summary>
        /// JsonIgnore keeps this out of the file, so DisplayName is always recomputed from the two
        /// stored names.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrEmpty(nickname) ? name : nickname;

        void OnPropertyChanged([CallerMemberName] string prop = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        private string _nickname = string.Empty;
        private string _name = string.Empty;
        private string _ipAddress = string.Empty;
        private string _serialNum = string.Empty;
        private string _modelNum = string.Empty;

        /// <summary>
        /// The empty strings match the field initializers, so each setter returns early and no
        /// change events fire.
        /// </summary>
        public KnownDevice()
        {
            nickname = string.Empty;
            name = string.Empty;
            ipAddress = string.Empty;
            serialNum = string.Empty;
            modelNum = string.Empty;
        }

        public KnownDevice(string device_name,
                           string device_sn = "",
                           string device_mn = "",
                           string device_ip = "",
                           string nick_name = "")
        {
            // name must be set first, because guessSerialNumber falls back to it when given an
            // empty string. guessModelNumber then reads the serialNum set on the next line.
            name = device_name;
            serialNum = device_sn != "" ? device_sn : guessSerialNumber("");
            modelNum = device_mn != "" ? device_mn : guessModelNumber("");
            ipAddress = device_ip;
            nickname = nick_name != "" ? nick_name : device_name;
        }

        /// <summary>
        /// Returns "RE" followed by the last ten characters of the name, and only for names longer
        /// than ten characters. For example, "DEVICE-ABCDEFGH12" (17 characters) gives
        /// "REABCDEFGH12". Shorter names give an empty string.
        /// </summary>
        private string guessSerialNumber(string device_name = "")
        {
            string serial_number = "";

            if (device_name == "")
                device_name = name;

            if (device_name.Length > 10)
            {
                serial_number = "RE" + device_name.Substring(device_name.Length - 10);
            }
            return serial_number;
        }

        /// <summary>
        /// Returns REPT2501 only when the serial number is longer than eleven characters and its
        /// characters at index 4 and 5 are "02"; every other case gives REPT2401. For example,
        /// "REAB0201CDEF" gives REPT2501, and "REABCDEFGH12" ("CD") gives REPT2401. The result is
        /// never empty, so a constructed device always has a model number.
        /// </summary>
        private string guessModelNumber(string device_sn = "")
        {
            string pid = "REPT2401";
            if (device_sn == "")
                device_sn = serialNum;

            if (device_sn.Length > 11)
            {
                switch (device_sn.Substring(4, 2))
                {
                    case "01":
                        pid = "REPT2401";
                        break;
                    case "02":
                        pid = "REPT2501";
                        break;
                }
            }
            return pid;
        }
    }

    public class KnownDevices
    {
        public static int Count
        {
            get
            {
                loadKnownDevicesJson();
                return _devices.Count;
            }
        }

        public KnownDevices()
        { }

        /// <summary>
        /// Returns the cached list itself, so any change a caller makes alters the cache, and the
        /// next save writes it out.
        /// </summary>
        public static List<KnownDevice> Get()
        {
            loadKnownDevicesJson();
            return _devices;
        }

        /// <summary>
        /// Does not load, so it sees only what an earlier call cached. With an empty cache it
        /// returns a new device with empty fields, not null. GetLast works the same way.
        /// </summary>
        public static KnownDevice GetFirst()
        {
            KnownDevice kd = new KnownDevice();
            if (_devices.Count > 0)
            {
                kd = _devices[0];
            }
            return kd;
        }

        public static KnownDevice GetLast()
        {
            KnownDevice kd = new KnownDevice();
            if (_devices.Count > 0)
            {
                kd = _devices[_devices.Count - 1];
            }
            return kd;
        }

        /// <summary>
        /// Nothing happens unless the serial and model numbers are both non-empty. A new name is
        /// appended and saved, and the result says whether the file was written. A name that is
        /// already present only gets its address and nickname updated, and the result stays false.
        /// </summary>
        public static bool AddKnownDevice(KnownDevice known_device)
        {
            bool result = false;
            loadKnownDevicesJson();
            if (!known_device.serialNum.Equals(String.Empty) && !known_device.modelNum.Equals(String.Empty))
            {
                KnownDevice existing_device = new KnownDevice();
                if (!GetKnownDevice(known_device.name, ref existing_device))
                {
                    _devices.Add(known_device);
                    result = saveKnownDevicesJson();
                }
                else
                {
                    updateKnownDevice(known_device.name, known_device.ipAddress, known_device.nickname);
                }

            }
            return result;
        }

        /// <summary>
        /// Unlike the other overloads, this one leaves a name that is already present untouched. A
        /// new device gets an empty address and a nickname equal to its name.
        /// </summary>
        public static bool AddKnownDevice(string name, string serial_num, string model_num)
        {
            bool result = false;
            loadKnownDevicesJson();
            if (!serial_num.Equals(String.Empty) && !model_num.Equals(String.Empty))
            {
                KnownDevice existing_device = new KnownDevice();
                if (!GetKnownDevice(name, ref existing_device))
                {
                    KnownDevice k_device = new KnownDevice(name, serial_num, model_num);
                    _devices.Add(k_device);
                    result = saveKnownDevicesJson();
                }
            }
            return result;
        }

        public static bool AddKnownDevice(string name, string serial_num, string model_num,
                                          string ip_address, string nick_name = "")
        {
            bool result = false;
            loadKnownDevicesJson();
            if (!serial_num.Equals(String.Empty) && !model_num.Equals(String.Empty))
            {
                KnownDevice existing_device = new KnownDevice();
                if (!GetKnownDevice(name, ref existing_device))
                {
                    KnownDevice k_device = new KnownDevice(name, serial_num, model_num, ip_address, nick_name);
                    _devices.Add(k_device);
                    result = saveKnownDevicesJson();
                }
                else
                {
                    updateKnownDevice(name, ip_address, nick_name);
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the first device whose name matches, ignoring case. When none matches,
        /// known_device is left as it was passed in.
        /// </summary>
        public static bool GetKnownDevice(string name, ref KnownDevice known_device)
        {
            bool result = false;
            loadKnownDevicesJson();
            foreach (KnownDevice k_device in _devices)
            {
                if (k_device.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    known_device = k_device;
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Removes only the first match and then saves. Removing the last device empties the cache,
        /// so the next call reads the file again, and the file now holds [].
        /// </summary>
        public static void RemoveKnownDevice(string name)
        {
            loadKnownDevicesJson();
            for (int i = 0; i < _devices.Count; i++)
            {
                if (_devices[i].name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    _devices.RemoveAt(i);
                    saveKnownDevicesJson();
                    return;
                }
            }
        }

        /// <summary>
        /// Expects the caller to have loaded the cache. An empty ip_address keeps the stored
        /// address. An empty nick_name keeps the stored nickname, or uses the name when the stored
        /// nickname is also empty; for device "X" with both empty, the nickname becomes "X".
        /// </summary>
        private static void updateKnownDevice(string name, string ip_address, string nick_name = "")
        {
            for (int i = 0; i < _devices.Count; i++)
            {
                KnownDevice kd = _devices[i];
                if (kd.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    kd.ipAddress = ip_address != "" ? ip_address : kd.ipAddress;
                    kd.nickname = nick_name != "" ? nick_name : (kd.nickname != String.Empty ? kd.nickname : kd.name);
                    _devices[i] = kd;
                    saveKnownDevicesJson();
                    return;
                }
            }
        }

        /// <summary>
        /// The file is read only while the cache is empty or the file was unreadable. A missing or
        /// unreadable file gives an empty list; an unreadable one is then not overwritten.
        /// </summary>
        private static void loadKnownDevicesJson()
        {
            // Because an empty cache always triggers a read, a file that holds [] is read again on
            // every call.
            if (_devices.Count < 1 || _fileUnreadable)
            {
                string contents = string.Empty;
                try
                {
                    contents = File.ReadAllText(REPaths.KnownDevicesFile);
                    _fileUnreadable = false;
                }
                catch { _fileUnreadable = File.Exists(REPaths.KnownDevicesFile); }
                if (contents != String.Empty)
                {
                    // Values are set through the property setters, so JSON nulls become empty
                    // strings.
                    _devices = JsonSerializer.Deserialize<List<KnownDevice>>(contents)!;
                }
                else
                {
                    _devices = new List<KnownDevice>();
                }
            }
        }

        /// <summary>
        /// An empty list is written as []. Returns true only when the file was written.
        /// </summary>
        private static bool saveKnownDevicesJson()
        {
            bool result = false;
            if (_fileUnreadable)
                return result;
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json_record_set = JsonSerializer.Serialize(_devices, options);
                File.WriteAllText(REPaths.KnownDevicesFile, json_record_set);
                result = true;
            }
            catch { }
            return result;
        }

        private static List<KnownDevice> _devices = new List<KnownDevice>();
        /// <summary>
        /// This is true only after an existing file failed to read. While it is true, every load
        /// reads again and saving is blocked.
        /// </summary>
        private static bool _fileUnreadable = false;
    }

}
