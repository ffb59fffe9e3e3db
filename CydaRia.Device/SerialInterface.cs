/*
 * Talks to a putting device over a serial COM port using one-line text requests: "GET/key",
 * "SET/key:value" or "CMD/key", each answered by one line. connectToDevice finds the device by
 * trying the remembered portID, then the port saved in app settings, then each WMI-listed port
 * whose caption looks like a USB serial adapter. A port is accepted when it answers "TRUE" to
 * "GET/IS_RE_DEVICE". The fields serialPort, portID and isConnected are shared by all methods: the
 * handshake sets them, and every request returns early unless isConnected is true. Public device
 * actions wrap the private request helpers and turn replies into response structs.
 */
using CydaRia.Storage;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Management;
using CydaRia.Core;

namespace CydaRia.Device
{
    internal partial class SerialInterface
    {
        #region Variables

        /// <summary>
        /// The port every request writes to. getSerialPort replaces it when a different port id is
        /// asked for, and connectToDevice sets it from a successful handshake.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Gate checked by every request. A successful handshake sets it; requests clear it on
        /// empty replies or unexpected exceptions. requestGET and requestCMDv2 clear it before the
        /// exchange and set it again on a reply or a read timeout.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// COM port name that last passed the handshake. It stays empty until then, so
        /// connectToDevice falls through to the full search.
        /// </summary>
        private string portID = string.Empty;

        #endregion Variables
        #region Constructors

        /// <summary>
        /// Starts with an unopened SerialPort with default settings, so Close and the IsOpen checks
        /// have an object before any connection exists.
        /// </summary>
        public SerialInterface()
        {
            portID = string.Empty;
            serialPort = new SerialPort();
            isConnected = false;
        }

        #endregion Constructors
        #region Private Utility Functions

        /// <summary>
        /// Returns the current serialPort when port_id equals portID; in that case baud_rate is not
        /// applied. Otherwise it closes the old port and builds a new one at baud_rate. Settings
        /// are chosen from the caption test in isCH9102Device. ConnectToDevice reads Handshake back
        /// from the result to decide how long to wait after opening.
        /// </summary>
        private SerialPort getSerialPort(string port_id, int baud_rate)
        {
            // Always create a new serialPort, to avoid problems with ports known to be busy.
            if (!port_id.Equals(portID) || serialPort == null) // Don't need new serialPort?
            {
                // The port being replaced may still be open from a timed-out handshake; close it so
                // it is not left locked.
                serialPort?.Close();
                // ConnectToDevice always passes 9600 here, with names such as "COM5".
                serialPort = new SerialPort(port_id, baud_rate);

                // Set special CH9102 port characteristics, if CH9102 hardware

                if (isCH9102Device(port_id))
                {
                    // Caption-matched ports get explicit 8N1, no flow control, DTR and RTS off,
                    // and ASCII text. Handshake.None makes ConnectToDevice wait at least 5000 ms
                    // after opening.
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.Handshake = Handshake.None;
                    serialPort.DtrEnable = false;
                    serialPort.RtsEnable = false;
                    serialPort.Encoding = Encoding.ASCII;

                    RELogger.addEntry(RELogs.USB, "In getSerialPort(): port_id = " + port_id +
                        " is a CH9102 device, so applied special setup to the serialPort object.");
                }
                else
                {
                    // Other ports get DTR off and RTS/CTS hardware flow control.
                    serialPort.DtrEnable = false;
                    serialPort.RtsEnable = true;
                    serialPort.Handshake = Handshake.RequestToSend;
                    serialPort.RtsEnable = false;
                }
            }
            return serialPort;
        }

        /// <summary>
        /// Queries WMI Win32_SerialPort for the entry whose DeviceID equals port_id, ignoring case.
        /// It reports whether that entry's uppercased Description contains the word in the check.
        /// The result is false when no entry matches or reading the Description throws.
        /// </summary>
        private bool isArduinoDevice(string port_id)
        {
            bool isArduino = false;
            var scope = new ManagementScope();
            var q = new SelectQuery("SELECT * FROM Win32_SerialPort");
            var searcher = new ManagementObjectSearcher(scope, q);
            string searchPort = port_id.ToUpper();
            // An entry with a null DeviceID throws on Equals, and the empty catch skips it.
            foreach (ManagementObject device1 in searcher.Get())
            {
                try
                {
                    // Check to see if this is the port we're looking for.
                    if (((string)device1["DeviceID"]).Equals(port_id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Yes, this is the port, lets see if it's our Arduino Nano.
                        try
                        {
                            isArduino = ((string)device1["Description"]).ToUpper().Contains("ARDUINO");
                        }
                        catch { isArduino = false; } // no, just ignore it.

                        // Only the first matching entry is examined.
                        break; // found our port, stop the device tree.
                    }
                }
                catch { }
            }
            return isArduino;
        }

        /// <summary>
        /// Lists working Ports-class PnP entities through WMI (ConfigManagerErrorCode 0) and pulls
        /// the COM name out of each caption. It returns whether the caption of the entry matching
        /// port_id contains the model text. Each check is logged, and the result is false when no
        /// entry matches.
        /// </summary>
        private bool isCH9102Device(string port_id)
        {
            bool isCH9102 = false;

            RELogger.addEntry(RELogs.USB, "In isCH9102Device(): Checking to see if " + port_id + " is a CH9102 device...");

            var scope = new ManagementScope();
            var q = new SelectQuery("SELECT * FROM Win32_PnPEntity WHERE " +
                "ConfigManagerErrorCode = 0 AND " +
                "PNPClass = \"Ports\"");
            var searcher = new ManagementObjectSearcher(scope, q);
            string searchPort = port_id.ToUpper();
            string description = string.Empty;
            string caption = string.Empty;
            string deviceId = string.Empty;
            foreach (ManagementObject device1 in searcher.Get())
            {
                try
                {
                    // Null properties become empty strings, so ToUpper never sees null.
                    // Uppercasing makes the "(COM" search and the model test case-insensitive.
                    description = device1["Description"] != null ? ((string)device1["Description"]).ToUpper() : string.Empty;
                    caption = device1["Caption"] != null ? ((string)device1["Caption"]).ToUpper() : string.Empty;

                    // Keeps the text from the last "(COM" and strips the parentheses: "USB-SERIAL
                    // ADAPTER (COM7)" gives "COM7". A caption without "(COM" makes LastIndexOf
                    // return -1 and Substring throw. The outer catch then records false for that
                    // entry and the loop continues.
                    deviceId = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);

                    RELogger.addEntry(RELogs.USB, "In isCH9102Device(), looping ports: Checking " +
                        caption + ", which should be on " + deviceId);

                    // Check to see if this is the port we're looking for.
                    if (deviceId.Equals(port_id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Yes, this is the port, lets see if it's named CH9102
                        try
                        {
                            isCH9102 = caption.Contains("CH9102");
                            if (!isCH9102)
                            {
                                RELogger.addEntry(RELogs.USB, "In isCH9102Device(): Found port_id = " + port_id +
                                    ", and it's caption is: " + caption + ", so it is NOT a CH9102 device.");
                            }
                            else
                            {
                                RELogger.addEntry(RELogs.USB, "In isCH9102Device(): Found port_id = " + port_id +
                                    ", and it's caption is: " + caption + ", so it IS a CH9102 device.");
                            }
                        }
                        catch { isCH9102 = false; } // no, just ignore it.

                        // Stops at the first caption whose COM name matches; later entries are not
                        // read.
                        break; // found our port, stop the device tree.
                    }
                }
                catch { isCH9102 = false; }
            }
            return isCH9102;
        }

        /// <summary>
        /// Same Win32_SerialPort lookup as isArduinoDevice, but it reads Description before
        /// comparing DeviceID. Any entry with a null Description throws and is skipped, whether or
        /// not it is the wanted port.
        /// </summary>
        private bool isArduinoDeviceX(string port_id)
        {
            bool isConnectedToIotDevice = false;
            var scope = new ManagementScope();
            var q = new SelectQuery("SELECT * FROM Win32_SerialPort");
            var searcher = new ManagementObjectSearcher(scope, q);
            string searchPort = port_id.ToUpper();
            string desc = "";
            foreach (ManagementObject device1 in searcher.Get())
            {
                try
                {
                    desc = ((string)device1["Description"]).ToUpper();
                    if (((string)device1["DeviceID"]).Equals(port_id, StringComparison.OrdinalIgnoreCase))
                    {
                        isConnectedToIotDevice = desc.Contains("ARDUINO");

                        break;
                    }
                }
                catch { }
            }
            return isConnectedToIotDevice;
        }
        #endregion Private Utility Functions
        #region Connection to device

        /// <summary>
        /// Reports the flag without attempting a connection.
        /// </summary>
        public async Task<bool> connected()
        {
            return await connected(false);
        }

        /// <summary>
        /// Calls connectToDevice only when the flag is false and the caller asks. The value
        /// returned is whatever isConnected holds afterwards, which the handshake updates.
        /// </summary>
        public async Task<bool> connected(bool try_connect_if_not)
        {
            // If our flag says we're not connected, and we've been asked to try, then attempt a device connection...
            if (!isConnected & try_connect_if_not)
            {
                await connectToDevice();
            }

            // and return the final device connection status.
            return isConnected;
        }

        /// <summary>
        /// Defaults to two full connection passes.
        /// </summary>
        public async Task<bool> connectToDevice()
        {
            return await connectToDevice(2);
        }

        /// <summary>
        /// Each pass retries the remembered portID and, if that fails, runs the full
        /// FindAndConnectToDevice search. Passes are 3000 ms apart, with no wait after the last.
        /// With no device and num_tries 2: pass 1 fails, wait 3 s, pass 2 fails, return false. A
        /// num_tries of 0 or less skips the loop and returns false.
        /// </summary>
        public async Task<bool> connectToDevice(int num_tries)
        {
            SerialConnectResult connResult = new SerialConnectResult();

            int num_tried = 0;

            while (num_tried < num_tries)
            {
                if (portID != "")
                {
                    // FindAndConnectToDevice tries portID first as well, so on a failed pass the
                    // remembered port is probed twice.
                    connResult = await ConnectToDevice(portID);
                    isConnected = connResult.success;
                }

                if (!isConnected)
                {
                    connResult = await FindAndConnectToDevice();
                }

                num_tried += 1;

                if (connResult.success)
                {
                    break;
                }
                else
                {
                    if (num_tried < num_tries)
                    {
                        await Task.Delay(3000);
                    }
                }
            }

            // On success the port object from the winning handshake becomes serialPort.
            // getSerialPort already stored it, so this keeps the field and the result in step.
            if (connResult.success)
            {
                isConnected = connResult.success;
                serialPort = connResult.serialPort;
            }

            return connResult.success;
        }

        /// <summary>
        /// Only closes the port; isConnected is not reset here, so later requests still pass the
        /// flag check and then meet the IsOpen test.
        /// </summary>
        public void Close()
        {
            serialPort.Close();
        }

        /// <summary>
        /// Returns a port name such as "COM5", or an empty string before any handshake.
        /// </summary>
        public string getCommPortDesc()
        {
            return portID;
        }

        #endregion Connection to device
        #region Device Actions

        /// <summary>
        /// Waits up to 31000 ms for the reply. A read timeout is reported as success with a blank
        /// JSON constant, so callers see an empty result rather than a failure. Other failures,
        /// such as no connection or a closed port, keep success false.
        /// </summary>
        public async Task<SerialInterfaceGETResponse> getLastPutt()
        {
            SerialInterfaceGETResponse getResponse = await requestGET("LASTPUTT", 31000);

            if (getResponse.timedout)
            {
                getResponse.success = true;
                getResponse.value = REConstants.BLANK_LASTPUTT_RESPONSE_JSON;
            }

            return getResponse;
        }

        /// <summary>
        /// Builds the command from its arguments: ("left", true) gives "PUTTRESET:LEFT:GAMEMODE",
        /// and ("", false) gives "PUTTRESET". It uses the polling requestCMDv2 with 35000 ms. A
        /// null hand_direction throws on Equals.
        /// </summary>
        public async Task<SerialInterfaceResponse> puttReset(string hand_direction, bool game_mode = false)
        {
            string command = "PUTTRESET";

            if (!hand_direction.Equals(string.Empty))
            {
                command = command + ":" + hand_direction.ToUpper();
            }

            if (game_mode)
            {
                command += ":GAMEMODE";
            }
            return await requestCMDv2(command, 35000);
        }

        /// <summary>
        /// Timeout 0, which requestGET replaces with its 5000 ms default.
        /// </summary>
        public async Task<CydaRiaDeviceInfo> getDeviceInfo()
        {
            return await getDeviceInfo(0);
        }

        [JsonSerializable(typeof(SerialCydaRiaDeviceInfo))]
        internal partial class SerialCydaRiaDeviceInfoSourceGenerationContext : JsonSerializerContext
        {
        }

        /// <summary>
        /// Sends GET/DEVICE_INFO and deserializes the reply line as JSON through the
        /// source-generated context. It maps the fields into CydaRiaDeviceInfo and registers the
        /// device in KnownDevices. If the request fails, the default-constructed info, with success
        /// unset, is returned. Malformed JSON makes Deserialize throw out of this method.
        /// </summary>
        public async Task<CydaRiaDeviceInfo> getDeviceInfo(int time_out_ms)
        {
            CydaRiaDeviceInfo device_info = new CydaRiaDeviceInfo();
            SerialInterfaceGETResponse response = await requestGET("DEVICE_INFO", time_out_ms);
            if (response.success)
            {
                string di = response.value;

                JsonTypeInfo<SerialCydaRiaDeviceInfo> ser_re_dev_info_tInfo =
                        SerialCydaRiaDeviceInfoSourceGenerationContext.Default.SerialCydaRiaDeviceInfo;
                SerialCydaRiaDeviceInfo ser_dev_info = JsonSerializer.Deserialize<SerialCydaRiaDeviceInfo>(di, ser_re_dev_info_tInfo);

                device_info.modelNumber = ser_dev_info.mn;
                device_info.serialNumber = ser_dev_info.sn;
                device_info.firmwareVersion = ser_dev_info.firmware_version;
                device_info.name = ser_dev_info.name;
                // Empty SSID or password becomes "[Not Set]". A property missing from the JSON
                // stays null, is not equal to "", and passes through as null.
                device_info.wifiSSID = ser_dev_info.wifi_ssid != "" ? ser_dev_info.wifi_ssid : "[Not Set]";
                device_info.wifiPassword = ser_dev_info.wifi_password != "" ? ser_dev_info.wifi_password : "[Not Set]";
                // The flag arrives as a string; "true" in any case maps to true, and a null value
                // throws on ToUpper.
                device_info.wifiConnected = ser_dev_info.wifi_connected.ToUpper() == "TRUE";
                device_info.signalStrength = ser_dev_info.wifi_signalstrength;
                device_info.lanIP = ser_dev_info.lan_ip;
                // 0 maps to "RIGHT"; any other number maps to "LEFT".
                device_info.defaultPuttDir = ser_dev_info.default_puttdir == 0 ? "RIGHT" : "LEFT";
                device_info.success = true;

                // Each successful read registers the device by name, serial number, model number
                // and LAN IP.
                KnownDevices.AddKnownDevice(device_info.name, device_info.serialNumber, device_info.modelNumber, device_info.lanIP, "");
            }

            return device_info;
        }

        /// <summary>
        /// These getters use requestGET's 5000 ms default and return the raw trimmed reply line in
        /// value.
        /// </summary>
        public async Task<SerialInterfaceGETResponse> getWifiConnected()
        {
            return await requestGET("IS_WIFICONNECTED");
        }

        public async Task<SerialInterfaceGETResponse> getWifiSSID()
        {
            return await requestGET("WIFISSID");
        }

        public async Task<SerialInterfaceGETResponse> getWifiPassword()
        {
            return await requestGET("WIFIPW");
        }

        public async Task<SerialInterfaceGETResponse> getIP()
        {
            return await requestGET("IP");
        }

        /// <summary>
        /// Joins both parts with "|" into one value, for example "SET/WIFICREDS:home|secret". Like
        /// the other synchronous setters, it blocks the calling thread on a read of up to 5000 ms.
        /// </summary>
        public bool setWifiCredentials(string ssid, string password)
        {
            return requestSET("WIFICREDS", ssid + "|" + password);
        }

        public bool setWifiSSID(string ssid)
        {
            return requestSET("WIFISSID", ssid);
        }

        public bool setWifiPassword(string password)
        {
            return requestSET("WIFIPW", password);
        }

        /// <summary>
        /// Accepts only values strictly between 5 and 18; others return false without sending. The
        /// value is formatted in invariant culture with at most one decimal: 10.0 sends "10", and
        /// 9.5 sends "9.5".
        /// </summary>
        public async Task<bool> setPuttSurfaceStimp(double putt_surface_stimp)
        {
            if (!(putt_surface_stimp > 5 && putt_surface_stimp < 18))
                return false;

            return await requestSET_Async("PUTT_SURFACE_STIMP", putt_surface_stimp.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }
        #endregion Device Actions

        #region Device Commands

        /// <summary>
        /// These commands use requestCMD, a single blocking read with a 5000 ms default timeout.
        /// </summary>
        public async Task<SerialInterfaceResponse> requestWifiConnect()
        {
            return await requestCMD("WIFICONNECT");
        }

        /// <summary>
        /// Allows 120000 ms for the reply; the file name follows a colon in the command.
        /// </summary>
        public async Task<SerialInterfaceResponse> requestFirmwareUpdate(string image_filename)
        {
            return await requestCMD("FLASHUPDATE:" + image_filename, 120000);
        }

        public async Task<SerialInterfaceResponse> requestSensorCalibration()
        {
            return await requestCMD("CALIBRATE");
        }

        public async Task<SerialInterfaceResponse> requestSensorCalibrationClear()
        {
            return await requestCMD("CALIBRATE:CLEAR");
        }

        #endregion Device Commands
        #region Low Level Private Connection Functions

        /// <summary>
        /// Tries, in order, portID, the lastSerialPortId from app settings, then each working
        /// Ports-class PnP entity whose caption has "(COM" and names USB or the model. It stops at
        /// the first handshake success and saves that port to settings. If every step fails, it
        /// returns the last failed result, or a default with success false.
        /// </summary>
        private async Task<SerialConnectResult> FindAndConnectToDevice()
        {
            SerialConnectResult retObj = new SerialConnectResult();

            await Task.Delay(500);

            if (!portID.Equals(string.Empty))
            {
                RELogger.addEntry(RELogs.USB, "portID = " + portID + " so trying to connect there first...");

                retObj = await ConnectToDevice(portID);
            }

            if (!retObj.success)
            {
                // A null or empty setting skips this step.
                string lastSerialId = RESettings.CurrentAppSettings.lastSerialPortId;
                if (lastSerialId != null && !lastSerialId.Equals(string.Empty))
                {
                    RELogger.addEntry(RELogs.USB, "lastSerialportID = " +  lastSerialId + " in app config, so trying to connect there...");

                    retObj = await ConnectToDevice(lastSerialId);
                }
            }

            // Couldn't find device on port previously connected. Search all ports.
            if (!retObj.success)
            {
                RELogger.addEntry(RELogs.USB, "About to get list of communication ports, and try to connect to each....");

                // create a management scope with a query for working devices of the Ports class
                var scope = new ManagementScope();
                var q = new SelectQuery("SELECT * FROM Win32_PnPEntity WHERE " +
                    "ConfigManagerErrorCode = 0 AND " +
                    "PNPClass = \"Ports\"");
                var searcher = new ManagementObjectSearcher(scope, q);

                try
                {
                    string portName = string.Empty;
                    string description = string.Empty;
                    string caption = string.Empty;
                    string deviceId = string.Empty;

                    foreach (ManagementObject device1 in searcher.Get())
                    {
                        var properties = device1.Properties;

                        description = device1["Description"] != null ? ((string)device1["Description"]).ToUpper() : string.Empty;
                        caption = device1["Caption"] != null ? ((string)device1["Caption"]).ToUpper() : string.Empty;

                        RELogger.addEntry(RELogs.USB, "Serial port with Caption: " + caption + "....");

                        // Only try ports whose caption names CH9102 or USB, and a COM port:
                        if (caption.Contains("(COM") && (caption.Contains("CH9102") || caption.Contains("USB")))
                        {
                            // Pull the COM port name out of the caption.
                            deviceId = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);

                            RELogger.addEntry(RELogs.USB, "Trying to connect to serial port " + deviceId + " with Caption: " + caption + "....");

                            retObj = await ConnectToDevice(deviceId);
                            // A failed probe closes its port, so it is not left open while the
                            // next candidate is tried.
                            if (!retObj.success)
                            {
                                if (retObj.serialPort.IsOpen)
                                {
                                    retObj.serialPort.Close();
                                }
                            }
                            else
                            {
                                // Saving the port lets a later run with an empty portID try it
                                // before scanning.
                                isConnected = true;
                                portID = deviceId;

                                RESettings.Update(settings =>
                                {
                                    settings.lastSerialPortId = portID;
                                });

                                break;
                            }
                        }
                    }
                }
                catch (ManagementException management_e)
                {
                    // A WMI failure ends the scan and is logged; retObj keeps the last probe's
                    // result.
                    RELogger.addEntry(RELogs.USB, management_e, "Looping through COM ports returned from Win32_SerialPort query");
                }
            }

            RELogger.addEntry(RELogs.USB, "End Device Search Log");
            return retObj;
        }

        /// <summary>
        /// Default delays: 1000 ms after opening and 1000 ms between send and read.
        /// </summary>
        private async Task<SerialConnectResult> ConnectToDevice(string port_id)
        {
            return await ConnectToDevice(port_id, 1000, 1000);
        }

        /// <summary>
        /// Gets a port through getSerialPort at 9600 baud and clears isConnected first. A closed
        /// port is opened, given post_connect_delay, then sent up to four handshakes. Each
        /// handshake writes GET/IS_RE_DEVICE and waits 3000 ms before a 1000 ms ReadLine. An
        /// already-open port, or one still open after four failures, gets one more handshake after
        /// send_receive_delay. Any exception is logged and returns success false.
        /// </summary>
        private async Task<SerialConnectResult> ConnectToDevice(string port_id, int post_connect_delay, int send_receive_delay)
        {
            SerialConnectResult retObj = new SerialConnectResult();
            retObj.success = isConnected = false;
            retObj.serialPort = getSerialPort(port_id, 9600);
            string rStrRaw;
            // Ports with no flow control wait at least 5000 ms after opening: the default 1000
            // becomes 5000, and a caller's 8000 stays 8000.
            if (retObj.serialPort.Handshake == Handshake.None)
            {
                post_connect_delay = post_connect_delay > 5000 ? post_connect_delay : 5000;
            }

            RELogger.addEntry(RELogs.USB, "ENTERED: ConnectToDevice(" + port_id + "), Preparing to try to connect...");

            try
            {
                if (!retObj.serialPort.IsOpen)
                {
                    rStrRaw = string.Empty;
                    RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): Serial port not open. Calling Open()...");

                    retObj.serialPort.Open();
                    if (retObj.serialPort.IsOpen)
                    {
                        RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): Serial port was just opened. Allowing " +
                            (post_connect_delay / 1000).ToString() + "s for recycle...");

                        // The Arduino recycles when the port opens, so we have to wait a little while at this point..
                        await Task.Delay(post_connect_delay);

                        // One second per ReadLine, so a silent port fails each try instead of
                        // blocking.
                        retObj.serialPort.ReadTimeout = 1000;

                        int tryNumber = 1;
                        while (!isConnected && tryNumber <= 4)
                        {
                            RELogger.addEntry(RELogs.USB, "ConnectToDevice(" + port_id + "): RE handshake attempt #" + tryNumber + "...");

                            // Discards buffered bytes, such as output printed while the device
                            // starts, so ReadLine sees the reply to this request.
                            retObj.serialPort.ReadExisting();
                            retObj.serialPort.WriteLine("GET/IS_RE_DEVICE");
                            await Task.Delay(3000);

                            try
                            {
                                rStrRaw = retObj.serialPort.ReadLine();
                                rStrRaw = rStrRaw.Trim();
                                // The reply is trimmed and compared case-insensitively, so
                                // "true\r" counts.
                                if (rStrRaw.ToUpper() == "TRUE")
                                {
                                    retObj.success = isConnected = true;
                                    portID = port_id;

                                    RELogger.addEntry(RELogs.USB, "Successful!");

                                    // With isConnected now true, continue ends the while loop
                                    // without incrementing tryNumber.
                                    continue;
                                }
                                else
                                {
                                    RELogger.addEntry(RELogs.USB, "Unrecognized response: " + rStrRaw);
                                }
                            }
                            catch
                            {
                                RELogger.addEntry(RELogs.USB, "Timed out");
                            }

                            tryNumber++;
                        }
                    }
                }

                // Reached for a port that was already open, or after four failed tries. A success
                // inside the loop skips this step.
                if (!isConnected && retObj.serialPort.IsOpen)
                {
                    RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): Serial port is open. Clearing port data and attempting RE handshake...");

                    retObj.serialPort.ReadTimeout = 1000;
                    retObj.serialPort.ReadExisting();
                    retObj.serialPort.WriteLine("GET/IS_RE_DEVICE");
                    await Task.Delay(send_receive_delay);
                    // Here a read timeout throws to the outer catch and skips the Close below;
                    // FindAndConnectToDevice closes such ports itself.
                    rStrRaw = retObj.serialPort.ReadLine();
                    rStrRaw = rStrRaw.Trim();
                    if (rStrRaw.ToUpper() == "TRUE")
                    {
                        retObj.success = isConnected = true;
                        portID = port_id;

                        RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): RE handshake successful!");
                    }
                    else
                    {
                        if (rStrRaw.Equals(string.Empty))
                        {
                            RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): RE handshake unsuccessful (no response received), not RE device. Closing this port...");
                        }
                        else
                        {
                            RELogger.addEntry(RELogs.USB, "IN ConnectToDevice(" + port_id + "): RE handshake unsuccessful (response received: " + rStrRaw + "), not RE device. Closing this port...");

                        }
                        retObj.serialPort.Close();
                    }
                }
            }
            catch (Exception e)
            {
                RELogger.addEntry(RELogs.USB, e, "IN ConnectToDevice(" + port_id + ")");
            }

            RELogger.addEntry(RELogs.USB, "EXITING: ConnectToDevice(" + port_id + ")");
            return retObj;
        }

        /// <summary>
        /// Defaults to a 5000 ms overall wait.
        /// </summary>
        private async Task<SerialInterfaceGETResponse> requestGET(string key)
        {
            return await requestGET(key, 5000);
        }

        /// <summary>
        /// Returns a default result (success false) at once when not connected. Otherwise it writes
        /// GET/key and polls with 500 ms reads until a non-empty trimmed line arrives or the
        /// deadline passes. After each failed read it sleeps 1000 ms if time remains. If that sleep
        /// crosses the deadline, the deadline moves 400 ms past now for one more read. A timeout of
        /// 0 or less means 5000 ms, which allows about four or five reads.
        /// </summary>
        private async Task<SerialInterfaceGETResponse> requestGET(string key, int timeout)
        {
            SerialInterfaceGETResponse retObj = new SerialInterfaceGETResponse();

            if (!isConnected)
            {
                return retObj;
            }

            long readTimeoutAtTicks = 0;

            int to = (timeout > 0) ? timeout : 5000;

            try
            {
                // Cleared for the exchange and set again on a reply or a read timeout, so only
                // other exceptions, such as a removed port, leave it false.
                isConnected = false;
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.ReadTimeout = 500;
                        serialPort.ReadExisting();

                        serialPort.WriteLine("GET/" + key);

                        // Converts the millisecond timeout into DateTime ticks using
                        // REConstants.TICKS_PER_MILLISECOND.
                        readTimeoutAtTicks = DateTime.Now.Ticks + (to * REConstants.TICKS_PER_MILLISECOND);
                        while (!retObj.success && DateTime.Now.Ticks < readTimeoutAtTicks)
                        {
                            try
                            {
                                string msg = serialPort.ReadLine();
                                msg = msg.Trim();
                                if (msg.Length > 0)
                                {
                                    retObj.value = msg;
                                    retObj.timedout = false;
                                    retObj.success = true;

                                    isConnected = true;
                                }
                            }
                            catch (Exception e1)
                            {
                                // An exact type match, so only a plain TimeoutException marks the
                                // result as timed out.
                                if (e1.GetType() == typeof(TimeoutException))
                                {
                                    retObj.value = string.Empty;
                                    retObj.timedout = true;
                                    retObj.success = false;

                                    isConnected = true;
                                }
                            }

                            if (!retObj.success)
                            {
                                if (DateTime.Now.Ticks < readTimeoutAtTicks)
                                {
                                    await Task.Delay(1000);

                                    // In case it appeared to time out on the serial port, add some time to the serial port timeout flag:
                                    if (DateTime.Now.Ticks >= readTimeoutAtTicks)
                                    {
                                        readTimeoutAtTicks = DateTime.Now.Ticks + (400 * REConstants.TICKS_PER_MILLISECOND);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return retObj;
        }

        private async Task<SerialInterfaceResponse> requestCMDv2(string key)
        {
            return await requestCMDv2(key, 5000);
        }

        /// <summary>
        /// Uses the same polling loop as requestGET but sends CMD/key, and the first non-empty line
        /// ends it. "ACK" gives success and "NAK" gives failure; text after a colon becomes
        /// responseMsg, so "NAK:BUSY" yields success false and message "BUSY". Any other line gives
        /// a fixed error message. If only timeouts occur, timedout is true and responseMsg is
        /// empty.
        /// </summary>
        private async Task<SerialInterfaceResponse> requestCMDv2(string key, int timeout)
        {
            SerialInterfaceResponse retObj = new SerialInterfaceResponse()
            {
                success = false,
                responseMsg = "No active connection to CydaRia device."
            };

            if (!isConnected)
            {
                return retObj;
            }

            long readTimeoutAtTicks = 0;

            int to = (timeout > 0) ? timeout : 5000;

            try
            {
                isConnected = false;
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.ReadTimeout = 500;
                        serialPort.ReadExisting();
                        serialPort.ReadExisting();

                        serialPort.WriteLine("CMD/" + key);

                        readTimeoutAtTicks = DateTime.Now.Ticks + (to * REConstants.TICKS_PER_MILLISECOND);
                        while (!retObj.success && DateTime.Now.Ticks < readTimeoutAtTicks)
                        {
                            try
                            {
                                string msg = serialPort.ReadLine();
                                msg = msg.Trim();
                                if (msg.Length > 0)
                                {
                                    if (msg.StartsWith("ACK"))
                                    {
                                        retObj.success = true;
                                        // Any line starting with ACK succeeds; without a colon at
                                        // index 3, the message is empty.
                                        retObj.responseMsg = msg.Length > 3 && msg[3] == ':' ? msg.Substring(4) : "";
                                    }
                                    else if (msg.StartsWith("NAK"))
                                    {
                                        retObj.success = false;
                                        retObj.responseMsg = msg.Length > 3 && msg[3] == ':' ? msg.Substring(4) : "";
                                    }
                                    else
                                    {
                                        // Any other non-empty line is a failure too.
                                        retObj.success = false;
                                        retObj.responseMsg = "Unexpected response to device command. Please try again.";

                                    }

                                    isConnected = true;
                                    // Any answer ends the exchange, so a NAK keeps its message.
                                    break;
                                }
                                else
                                {
                                    // An empty line clears the flag but does not end the loop; a
                                    // later reply or read timeout sets it again.
                                    isConnected = false;
                                }
                            }
                            catch (Exception e1)
                            {
                                if (e1.GetType() == typeof(TimeoutException))
                                {
                                    retObj.responseMsg = string.Empty;
                                    retObj.timedout = true;
                                    retObj.success = false;

                                    isConnected = true;
                                }
                            }

                            if (!retObj.success)
                            {
                                if (DateTime.Now.Ticks < readTimeoutAtTicks)
                                {
                                    await Task.Delay(1000);

                                    // In case it appeared to time out on the serial port, add some time to the serial port timeout flag:
                                    if (DateTime.Now.Ticks >= readTimeoutAtTicks)
                                    {
                                        readTimeoutAtTicks = DateTime.Now.Ticks + (400 * REConstants.TICKS_PER_MILLISECOND);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return retObj;
        }

        /// <summary>
        /// Synchronous: writes SET/key:value and blocks on one ReadLine of up to 5000 ms. Only an
        /// exact "ACK" returns true. Another non-empty reply returns false and keeps the connection
        /// flag. An empty reply or any exception, including the read timeout, clears isConnected.
        /// </summary>
        private bool requestSET(string key, string value)
        {
            bool retVal = false;

            if (!isConnected)
            {
                return false;
            }

            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.ReadTimeout = 5000;
                    serialPort.ReadExisting();

                    serialPort.WriteLine("SET/" + key + ":" + value);

                    string msg = serialPort.ReadLine();
                    msg = msg.Trim();
                    if (msg.Length > 0)
                    {
                        if (msg == "ACK")
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        isConnected = false;
                    }
                }
            }
            catch
            {
                isConnected = false;
            }

            return retVal;
        }

        /// <summary>
        /// Same steps as requestSET with no await inside, so it runs to completion on the caller's
        /// thread and returns an already-finished task.
        /// </summary>
        private async Task<bool> requestSET_Async(string key, string value)
        {
            bool retVal = false;

            if (!isConnected)
            {
                return false;
            }

            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.ReadTimeout = 5000;
                    serialPort.ReadExisting();

                    serialPort.WriteLine("SET/" + key + ":" + value);

                    string msg = serialPort.ReadLine();
                    msg = msg.Trim();
                    if (msg.Length > 0)
                    {
                        if (msg == "ACK")
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        isConnected = false;
                    }
                }
            }
            catch
            {
                isConnected = false;
            }

            return retVal;
        }

        /// <summary>
        /// Defaults to a 5000 ms read timeout.
        /// </summary>
        private async Task<SerialInterfaceResponse> requestCMD(string key)
        {
            return await requestCMD(key, 5000);
        }

        /// <summary>
        /// Does one blocking ReadLine with ReadTimeout set to timeout and parses ACK and NAK as
        /// requestCMDv2 does. Here a timeout is an exception: it clears isConnected and returns the
        /// initial "No active connection" message with timedout still false.
        /// </summary>
        private async Task<SerialInterfaceResponse> requestCMD(string key, int timeout)
        {
            SerialInterfaceResponse retObj = new SerialInterfaceResponse()
            {
                success = false,
                responseMsg = "No active connection to CydaRia device."
            };

            if (!isConnected)
            {
                return retObj;
            }

            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.ReadTimeout = timeout;
                    serialPort.ReadExisting();
                    serialPort.ReadExisting();

                    serialPort.WriteLine("CMD/" + key);

                    string msg = serialPort.ReadLine();
                    msg = msg.Trim();
                    if (msg.Length > 0)
                    {
                        if (msg.StartsWith("ACK"))
                        {
                            retObj.success = true;
                            retObj.responseMsg = msg.Length > 3 && msg[3] == ':' ? msg.Substring(4) : "";
                        }
                        else if (msg.StartsWith("NAK"))
                        {
                            retObj.success = false;
                            retObj.responseMsg = msg.Length > 3 && msg[3] == ':' ? msg.Substring(4) : "";
                        }
                        else
                        {
                            retObj.success = false;
                            retObj.responseMsg = "Unexpected response to device command. Please try again.";
                        }
                    }
                    else
                    {
                        isConnected = false;
                    }
                }
            }
            catch
            {
                isConnected = false;
            }

            return retObj;
        }

        #endregion Low Level Private Connection Functions
    }
}
