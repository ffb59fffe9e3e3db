/*
 * Talks to a putt-tracking device over HTTP (a hostname with .local, or an IP) or over a serial
 * link, keeping the current route in activeConnectionMethod and rootUrl. basicInit picks the
 * starting route from constructor arguments or app settings, and the update methods and
 * ResetFailover change it later. establishConnection and resetReadyPutt send a putt reset over the
 * chosen route, counting failures in a row in consecutiveConnectFails and moving between hostname,
 * IP and serial as failures build up. checkForNewPutt reads the last putt as JSON over either
 * route and copies it into CydaRiaPuttData, along with Wi-Fi and battery status. Serial calls go
 * through one SerialInterface that is created when first needed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using CydaRia.Core;
using CydaRia.Storage;

namespace CydaRia.Device
{
    public class PuttTrackerDevice
    {
        string deviceName = string.Empty;
        string hostName = string.Empty;
        string hostIP = string.Empty;
        /// <summary>
        /// Base URL that every HTTP request path is appended to. basicInit, the update methods,
        /// ResetFailover and the failover in establishConnection keep it in step with
        /// activeConnectionMethod. It is empty when neither a hostname nor an IP is known.
        /// </summary>
        string rootUrl = string.Empty;
        bool knownArduino = false;
        /// <summary>
        /// One client per device object, shared by httpRequest and httpRequestJson; no BaseAddress
        /// is set, so each request passes a full URL built from rootUrl.
        /// </summary>
        HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Stays null until USB() is first called; CloseConnections checks for null before closing.
        /// </summary>
        SerialInterface serialInterface;


        /// <summary>
        /// Counts failed connect or reset attempts in a row, and any success resets it to 0. Once
        /// it reaches 3, establishConnection returns false at once until ResetFailover,
        /// updateDeviceHostname or a successful reset clears it.
        /// </summary>
        int consecutiveConnectFails = 0;

        public string Name
        {
            // Falls back to hostName whenever deviceName is empty.
            get { return deviceName.Equals(string.Empty) ? hostName : deviceName; }
        }

        public ModelNumber ModelNum
        {
            get
            {
                // kd holds the matching entry only when GetKnownDevice returns true for this host
                // name; the model string is compared case-insensitively.
                KnownDevice kd = new KnownDevice();

                if (KnownDevices.GetKnownDevice(hostName, ref kd))
                {
                    // Known device type (not sure if know REPT2501s exist yet)
                    return kd.modelNum.Equals("REPT2501", StringComparison.OrdinalIgnoreCase) ? ModelNumber.REPT2501 : ModelNumber.REPT2401;
                }

                // Default to 2401 if unknown
                // NOTE: KnownDevice look up is currently just based on hostname. Normally REPT auto-changes the hostname to REPT_XXXX to reflect the model num cutting only leaving the last 4 digits, so this is actually really basic checking.
                return ModelNumber.REPT2401;
            }
        }

        public string HostName
        {
            get { return hostName; }
        }

        public string IPAddress
        {
            get { return hostIP; }
        }

        public ConnectionType preferredConnectionType { get; protected set; }
        ConnectionMethod attemptingConnectionMethod;
        /// <summary>
        /// The route in use: SERIAL, HTTP_HOSTNAME, HTTP_IP, or UNKNOWN after a failed serial
        /// reset. chooseThisConnectionMethod turns UNKNOWN into a concrete route when a request is
        /// made.
        /// </summary>
        ConnectionMethod activeConnectionMethod;

        /// <summary>
        /// Set to false at the start of every connect, reset and poll, and set to true only when
        /// that call reached the device.
        /// </summary>
        public bool assumeConnected { get; protected set; }


        /// <summary>
        /// Filled only from a last-putt response that parses; a failed poll leaves the previous
        /// values in place.
        /// </summary>
        public bool deviceStatusWiFiConnected { get; protected set; }
        public int deviceStatusWiFiSignalStrength { get; protected set; }
        public int deviceStatusBatteryChargePct { get; protected set; }

        /// <summary>
        /// Optional callback for status text and colour; updateAppStatus does nothing while it is
        /// null.
        /// </summary>
        public Action<string,AppStatusColor?> SetREAppStatus { get; set; }

        /// <summary>
        /// Only its puttId is touched, and that only in basicInit.
        /// </summary>
        CenterCupPuttData lastPutt;

        /// <summary>
        /// Record the direction and game mode of the last successful reset. A null game_mode
        /// argument reuses _gameMode.
        /// </summary>
        SwingDirection _handedness = SwingDirection.RIGHT;
        bool _gameMode = false;

        CydaRiaDeviceInfo deviceInfo = new CydaRiaDeviceInfo();

        public SwingDirection PuttHandedness { get { return _handedness; } }

        public PuttTrackerDevice()
        {
            basicInit( "", "", "");
        }

        public PuttTrackerDevice(string host_name = "", string host_ip = "")
        {
            basicInit(host_name, host_ip, "");
        }

        public PuttTrackerDevice(string host_name = "", string host_ip = "", string pref_conn_type = "")
        {
            basicInit(host_name, host_ip, pref_conn_type);
        }

        void basicInit(string host_name = "", string host_ip = "", string pref_conn_type = "")
        {
            lastPutt.puttId = 0;
            consecutiveConnectFails = 0;

            activeConnectionMethod = ConnectionMethod.SERIAL; // default first

            hostName = host_name != "" ? host_name : RESettings.CurrentAppSettings.defaultDeviceHostname;
            hostIP = host_ip != "" ? host_ip : RESettings.CurrentAppSettings.defaultDeviceHostIP;

            if (hostName != string.Empty)
            {
                rootUrl = "http://" + hostName + ".local";
                activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
            }

            if (hostIP != string.Empty && rootUrl.Equals(string.Empty))
            {
                rootUrl = "http://" + hostIP;
                activeConnectionMethod = ConnectionMethod.HTTP_IP;
            }

            preferredConnectionType = ConnectionType.WIFI; // default 
            switch ((pref_conn_type != "" ? pref_conn_type : RESettings.CurrentAppSettings.preferredConnectionType).ToUpper())
            {
                case "USB":
                    preferredConnectionType = ConnectionType.USB;
                    activeConnectionMethod = ConnectionMethod.SERIAL;

                    break;

                case "WIFI":
                    preferredConnectionType = ConnectionType.WIFI;
                    break;

                default:
                    preferredConnectionType = (activeConnectionMethod == ConnectionMethod.SERIAL ? ConnectionType.USB : ConnectionType.WIFI);
                    break;
            }

            assumeConnected = false;
        }

        public string deviceHostname() { return hostName; }
        public string deviceHostIP() { return hostIP; }

        /// <summary>
        /// A non-empty name switches to HTTP_HOSTNAME at once, ahead of any IP route. An empty name
        /// points rootUrl at the IP, or leaves it empty, and moves the method off HTTP_HOSTNAME
        /// only when that was the active method. Both branches clear consecutiveConnectFails, so
        /// establishConnection will try again. It always returns true.
        /// </summary>
        public bool updateDeviceHostname(string new_device_hostname, ref string erroMsg)
        {

            hostName = new_device_hostname;
            if (!new_device_hostname.Equals(string.Empty))
            {
                rootUrl = "http://" + hostName + ".local";
                activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
                consecutiveConnectFails = 0;
            }
            else
            {
                rootUrl = hostIP.Equals(string.Empty) ? string.Empty : "http://" + hostIP;

                if (activeConnectionMethod == ConnectionMethod.HTTP_HOSTNAME)
                {
                    activeConnectionMethod = hostIP.Equals(string.Empty) ? ConnectionMethod.SERIAL : ConnectionMethod.HTTP_IP;
                }

                consecutiveConnectFails = 0;
            }

            return (true);
        }

        /// <summary>
        /// Unlike updateDeviceHostname, this does not reset consecutiveConnectFails.
        /// </summary>
        public bool updateDeviceHostIP(string new_device_ip, ref string erroMsg)
        {

            hostIP = new_device_ip;

            // Clearing the IP while on HTTP_IP falls back to the hostname route if there is one;
            // otherwise it falls back to serial with an empty rootUrl.
            if (new_device_ip.Equals(string.Empty) && activeConnectionMethod == ConnectionMethod.HTTP_IP)
            {
                activeConnectionMethod = hostName != string.Empty ? ConnectionMethod.HTTP_HOSTNAME : ConnectionMethod.SERIAL;
                rootUrl = hostName.Equals(string.Empty) ? string.Empty : "http://" + hostName + ".local";
            }
            else
            {

            // A new IP moves a serial connection to HTTP_IP but leaves an existing HTTP method
            // unchanged. rootUrl follows the IP whenever that is the method.
            activeConnectionMethod = (activeConnectionMethod == ConnectionMethod.SERIAL) ? ConnectionMethod.HTTP_IP : activeConnectionMethod;
            if (activeConnectionMethod == ConnectionMethod.HTTP_IP && !hostIP.Equals(string.Empty))
                rootUrl = "http://" + hostIP;

            }

            return (true);
        }

        /// <summary>
        /// Changes only the method and the preference, not rootUrl. WIFI with neither a hostname
        /// nor an IP leaves the method as it was. It always returns true.
        /// </summary>
        public bool updatePreferredConnectionType (ConnectionType pref_conn_type)
        {
            preferredConnectionType = pref_conn_type;

            if (pref_conn_type == ConnectionType.USB)
            {
                activeConnectionMethod = ConnectionMethod.SERIAL;
            }
            else if (pref_conn_type == ConnectionType.WIFI)
            {
                if (!hostName.Equals(string.Empty))
                {
                    activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
                }
                else if (!hostIP.Equals(string.Empty))
                {
                    activeConnectionMethod = ConnectionMethod.HTTP_IP;
                }
            }

            return (true);
        }

        /// <summary>
        /// The default colour is a null AppStatusColor?, so a caller that passes only text sends a
        /// null colour to the callback.
        /// </summary>
        protected void updateAppStatus(String status_text = null, AppStatusColor? color = new AppStatusColor?())
        {
            if (this.SetREAppStatus != null)
            {
                SetREAppStatus(status_text, color);
            }
        }


        /// <summary>
        /// Acts only after at least one failure and re-applies the saved preference. USB selects
        /// SERIAL. WIFI selects the hostname route, or else the IP route, and rebuilds rootUrl;
        /// with neither it stays SERIAL. Any other value reaches default while the method is still
        /// SERIAL, so the preference becomes USB. The counter is then cleared.
        /// </summary>
        public void ResetFailover()
        {
            if (consecutiveConnectFails > 0)
            {
                preferredConnectionType = ConnectionType.WIFI;
                activeConnectionMethod = ConnectionMethod.SERIAL;

                switch (RESettings.CurrentAppSettings.preferredConnectionType.ToUpper())
                {
                    case "USB":
                        preferredConnectionType = ConnectionType.USB;
                        activeConnectionMethod = ConnectionMethod.SERIAL;
                        break;

                    case "WIFI":
                        preferredConnectionType = ConnectionType.WIFI;

                        if (!hostName.Equals(string.Empty))
                        {
                            rootUrl = "http://" + hostName + ".local";
                            activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
                        }
                        else if (!hostIP.Equals(string.Empty))
                        {
                            rootUrl = "http://" + hostIP;
                            activeConnectionMethod = ConnectionMethod.HTTP_IP;
                        }
                        break;

                    default:
                        preferredConnectionType = (activeConnectionMethod == ConnectionMethod.SERIAL ? ConnectionType.USB : ConnectionType.WIFI);
                        break;
                }

                consecutiveConnectFails = 0;
            }
        }


        //
        // Call this each time a new putt shot is being setup to prepare for shooting
        // hand_direction = "LEFT" or "RIGHT"
        public async Task<bool> establishConnection()
        {
            // The lowercase "right" goes into the dir query parameter as written. The handedness
            // check upper-cases it first, so RIGHT is still recorded.
            return await establishConnection("right");
        }
        public async Task<bool> establishConnection(SwingDirection hand_direction, bool? game_mode = null)
        {

            return await establishConnection(
              hand_direction == SwingDirection.LEFT ? "LEFT" : "RIGHT", game_mode
            );
        }

        /// <summary>
        /// ManagedPuttTrackerDevice calls this up to three times. Example for an HTTP route whose
        /// first URL does not answer: the first call fails, the counter becomes 1 and false is
        /// returned. The second call fails, the counter becomes 2, the route flips to the other
        /// known address and is tried once, and if that also fails a serial reset is tried. At a
        /// count of 3 the device is not contacted.
        /// </summary>
        public async Task<bool> establishConnection(string hand_direction, bool? game_mode = null)
        {
            assumeConnected = false;

            // Don't keep trying infinitely in case unable to connect.
            if (consecutiveConnectFails >= 3)
            {
                updateAppStatus("Unable to connect to device. Restart device and/or update app connection settings and try again.");
                return (false);
            }

            // A null game_mode keeps the mode from the last successful reset.
            bool attemptingGameMode = game_mode ?? _gameMode;
            
            // FIRST - if have ip-address or hostname, use it
            if (activeConnectionMethod == ConnectionMethod.HTTP_HOSTNAME ||
                activeConnectionMethod == ConnectionMethod.HTTP_IP)
            {

                // An HTTP method with an empty rootUrl skips this block and falls through to the
                // serial attempt below.
                if (!rootUrl.Equals(string.Empty))
                {
                    updateAppStatus("Confirming connection to " + rootUrl + "...");
                    await Task.Delay(10);

                    // Game mode appends &game_mode=true; otherwise only the direction is sent.
                    var reqPath = (!attemptingGameMode) ? "/puttreset?dir=" + hand_direction : "/puttreset?dir=" + hand_direction + "&game_mode=true"; 
                    DeviceRequestResult drr = await httpRequest(reqPath);

                    if (drr.success)
                    {
                        updateAppStatus("Successfully established connection to device (" + rootUrl + ")!");
                        assumeConnected = true;
                        _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                        _gameMode = attemptingGameMode;
                        consecutiveConnectFails = 0;
                    }
                    else
                    {
                        consecutiveConnectFails++;

                        // Flipping starts on the second failure in a row. The first failure just
                        // returns false so the caller retries the same URL.
                        if (consecutiveConnectFails >= 2)
                        {
                            // Trying flipping between hostname and IP if one of them doesn't work
                            string failedUrl = rootUrl;
                            if (activeConnectionMethod == ConnectionMethod.HTTP_HOSTNAME &&
                                !hostIP.Equals(string.Empty))
                            {
                                rootUrl = "http://" + hostIP;
                                activeConnectionMethod = ConnectionMethod.HTTP_IP;
                            }
                            else if (activeConnectionMethod == ConnectionMethod.HTTP_IP && 
                                     !hostName.Equals(string.Empty))
                            {
                                rootUrl = "http://" + hostName + ".local";
                                activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
                            }

                            // rootUrl stays the same when the other address is unknown; then no
                            // retry or serial fallback happens and false is returned below.
                            if (!rootUrl.Equals(failedUrl))
                            {
                                updateAppStatus("Could not establish connection to device (" + failedUrl + "). Trying " + rootUrl);

                                await Task.Delay(300);
                                drr = await httpRequest(reqPath);

                                if (drr.success)
                                {
                                    updateAppStatus("Successfully established connection to device (" + rootUrl + ")!");
                                    assumeConnected = true;
                                    _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                                    _gameMode = attemptingGameMode;
                                    consecutiveConnectFails = 0;

                                    return assumeConnected; // exit if found connection
                                }

                                updateAppStatus("Could not establish connection to device (" + rootUrl + "). Trying USB/Direct connection...");

                                assumeConnected = false;
                                // establishConnectionSerial does not add to
                                // consecutiveConnectFails, so a failed fallback leaves the count
                                // where the HTTP failure set it.
                                return await establishConnectionSerial(hand_direction, attemptingGameMode);
                            }
                        }
                    }

                    // Reached when the first URL succeeds, on a first failure, or when no
                    // alternate address exists.
                    return assumeConnected;
                }
            }

            // 2. Otherwise try serial connection == most reliable

            {
                // Serial route: reached when the method is SERIAL or UNKNOWN, or when an HTTP
                // method has no rootUrl.
                updateAppStatus("Confirming direct/USB connection to CydaRia device...");
                await Task.Delay(50);

                if (await establishConnectionSerial (hand_direction, attemptingGameMode))
                {
                    updateAppStatus("Successfully established connection to device (" + rootUrl + ")!");
                    assumeConnected = true;

                    _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                    _gameMode = attemptingGameMode;
                    consecutiveConnectFails = 0;
                }
                else
                {
                    consecutiveConnectFails++;

                    // See if disconnected from serial and try http - for now just 1 try.
                    if (consecutiveConnectFails >= 1)
                    {
                        rootUrl = string.Empty;

                        if (!hostName.Equals(string.Empty))
                        {
                            rootUrl = "http://" + hostName + ".local";
                            activeConnectionMethod = ConnectionMethod.HTTP_HOSTNAME;
                        }
                        else if (!hostIP.Equals(string.Empty))
                        {
                            rootUrl = "http://" + hostIP;
                            activeConnectionMethod = ConnectionMethod.HTTP_IP;
                        }

                        if (!rootUrl.Equals(string.Empty))
                        {
                            string reqPath = (!attemptingGameMode) ? "/puttreset?dir=" + hand_direction : "/puttreset?dir=" + hand_direction + "&game_mode=true"; 
                            var dr = await httpRequest(reqPath);

                            if (dr.success)
                            {
                                updateAppStatus("Successfully established connection to device (" + rootUrl + ")!");
                                assumeConnected = true;
                                _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                                _gameMode = attemptingGameMode;
                                consecutiveConnectFails = 0;
                            }
                        }
                    }
                }
            }

            return assumeConnected;
        }

        // Currently the Serial Port is also used to initiate a PuttReset.
        async Task<bool> establishConnectionSerial (string hand_direction, bool? game_mode = false)
        {
            bool attemptingGameMode = game_mode ?? _gameMode;

            assumeConnected = false;

            if (await USB_IsConnected(true))
            {
                var usbReq_r = await USB_PuttReset(hand_direction, attemptingGameMode);

                if (usbReq_r.success)
                {
                    assumeConnected = true;
                    _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                    _gameMode = attemptingGameMode;
                    activeConnectionMethod = ConnectionMethod.SERIAL;
                    consecutiveConnectFails = 0;
                }
            }

            return assumeConnected;
        }


        // PuttReset sends the device the basically the Ready put command
        public async Task<bool> resetReadyPutt(SwingDirection hand_direction, bool? game_mode = null)
        {
            return await resetReadyPutt(hand_direction == SwingDirection.LEFT ? "LEFT" : "RIGHT", game_mode);
        }
        
        /// <summary>
        /// Sends the reset over the route from chooseThisConnectionMethod without first confirming
        /// the link, unlike establishConnection.
        /// </summary>
        public async Task<bool> resetReadyPutt(string hand_direction, bool? game_mode = false)
        {

            assumeConnected = false;

            bool attemptingGameMode = game_mode ?? _gameMode;

            if (chooseThisConnectionMethod() != ConnectionMethod.SERIAL)
            {
                if (!rootUrl.Equals(string.Empty))
                {
                    updateAppStatus("sending ready putt command...");
                }

                await Task.Delay(200);

                    string reqPath = (!attemptingGameMode) ? "/puttreset?dir=" + hand_direction : "/puttreset?dir=" + hand_direction + "&game_mode=true"; 
                    DeviceRequestResult drr = await httpRequest(reqPath);

                    if (drr.success)
                    {
                        updateAppStatus("Ready");
                        assumeConnected = true;
                        _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                        _gameMode = attemptingGameMode;
                        consecutiveConnectFails = 0;
                    }
                    else
                    {
                        updateAppStatus("Could not establish connection to device (" + rootUrl + ")");
                        assumeConnected = false;


                        // Compares the count before it is incremented, so the route moves to
                        // SERIAL only when the count was already 3 or more. Starting from 0, the
                        // fourth failure in a row here makes the switch.
                        if (consecutiveConnectFails++ >= 3)
                        {
                            activeConnectionMethod = ConnectionMethod.SERIAL;
                        }
                    }

            }
            else
            {
                var usbReq_r = await USB_PuttReset(hand_direction, attemptingGameMode);

                if (usbReq_r.success)
                {
                    updateAppStatus("Ready");
                    assumeConnected = true;
                    _handedness = hand_direction.ToUpper().Equals("LEFT") ? SwingDirection.LEFT : SwingDirection.RIGHT;
                    _gameMode = attemptingGameMode;
                    consecutiveConnectFails = 0;
                    activeConnectionMethod = ConnectionMethod.SERIAL;
                }
                else 
                {
                    updateAppStatus("No current connection to device.");
                    assumeConnected = false;
                    // With UNKNOWN, chooseThisConnectionMethod picks from preferredConnectionType
                    // next time: USB retries serial, and WIFI uses HTTP_IP.
                    activeConnectionMethod = ConnectionMethod.UNKNOWN;
                }
            }

            return assumeConnected;
        }

        /// <summary>
        /// Polls once for the device's last putt. ManagedPuttTrackerDevice counts success false as
        /// a failed poll, and treats puttId 0 or a repeated id as no new putt.
        /// </summary>
        public async Task<CydaRiaPuttData> checkForNewPutt()
        {

            CydaRiaPuttData puttData = new CydaRiaPuttData();

            string lastPuttDataString = string.Empty;

            ConnectionMethod cm = chooseThisConnectionMethod();

            // Cleared first so that any path that never reaches a successful parse reports
            // failure.
            assumeConnected = false;
            puttData.success = false;

            // FOR HTTP Get Request
            if (cm != ConnectionMethod.SERIAL)
            {
                DeviceRequestResult drrPutt = await httpRequestJson("/lastputt");

                try
                {
                    // Successful http get request
                    if (drrPutt.success)
                    {
                        lastPuttDataString = drrPutt.responseBody;
                        assumeConnected = true;
                    }
                    else
                    {
                        // It was the GET http request not the device that failed
                        assumeConnected = false;
                    }
                }
                catch
                {

                }
            }
            else // FOR SERIAL GET Request
            {

                USBRequestStringValueResult lastPutt_r = await USB_GetLastPutt();

                try
                {
                    if (lastPutt_r.success)
                    {
                        lastPuttDataString = lastPutt_r.responseValue;
                        assumeConnected = true;
                        activeConnectionMethod = ConnectionMethod.SERIAL;
                    }
                    else
                    {
                        assumeConnected = false;
                    }
                }
                catch
                {

                }
            }

            // Any text is parsed, including the fixed message httpRequestJson returns for a
            // non-success status. Text that is not valid JSON makes Deserialize throw, which
            // leaves success false and puttId 0.
            if (!lastPuttDataString.Equals(string.Empty))
            {
                //  {"id":383,"speed_ips":0,"dist1_mm":25,"dist2_mm":10,"sensor1_reads":2,"sensor2_reads":2,"wifi_conn_status":true,"wifi_signal_strength":-55,"battery_charge_pct":41}
                try
                {
                    // Keys are matched to the lastPuttResponse property names case-sensitively,
                    // which is the System.Text.Json default.
                    lastPuttResponse lpr =
                        JsonSerializer.Deserialize<lastPuttResponse>(lastPuttDataString);

                    puttData.puttId = lpr.id;
                    puttData.dist1 = lpr.dist1_mm;
                    puttData.dist2 = lpr.dist2_mm;
                    puttData.sensor1ballreads = lpr.sensor1_reads;
                    puttData.sensor2ballreads = lpr.sensor2_reads;
                    puttData.sensor2noballreads = lpr.sensor2_noballreads;
                    puttData.speed = lpr.speed_ips;
                    puttData.degOffCenter = lpr.degOffCenter;
                    puttData.success = true;

                    // Device status is updated only from a response that parsed.
                    this.deviceStatusWiFiConnected = lpr.wifi_conn_status;
                    this.deviceStatusWiFiSignalStrength = lpr.wifi_signal_strength;
                    this.deviceStatusBatteryChargePct = lpr.battery_charge_pct;
                }
                catch (Exception)
                {
                    puttData.puttId = 0;
                }
            }
            else if (activeConnectionMethod == ConnectionMethod.SERIAL)
            {
                puttData.success = assumeConnected;
                puttData.puttId = 0;
            }

            return puttData;
        }


        /// <summary>
        /// Returns the active method unchanged except for UNKNOWN, which becomes SERIAL for a USB
        /// preference or HTTP_IP for WIFI. Any other preference returns UNKNOWN. The choice is not
        /// stored back into activeConnectionMethod, and HTTP requests still go to rootUrl whatever
        /// is returned.
        /// </summary>
        ConnectionMethod chooseThisConnectionMethod()
        {
            {
                switch (activeConnectionMethod)
                {
                    case ConnectionMethod.UNKNOWN:
                        switch (preferredConnectionType)
                        {
                            case ConnectionType.USB:
                                return (ConnectionMethod.SERIAL);

                            case ConnectionType.WIFI:
                                return (ConnectionMethod.HTTP_IP);
                        }
                        break;

                    default:
                        return activeConnectionMethod;
                }
            }

            return activeConnectionMethod;
        }

        /// <summary>
        /// Only a 2xx status counts as success, and then the body is left empty. Any other status
        /// leaves success false and responseBody null. An exception gives success false, with the
        /// HResult in hex and the message in responseBody.
        /// </summary>
        async Task<DeviceRequestResult> httpRequest(string urlResource)
        {
            DeviceRequestResult retObj = new DeviceRequestResult();

            try
            {
                retObj.response = await httpClient.GetAsync(rootUrl + urlResource);

                // Device might have given 200 response but that means the device/server could NOT fullfill the request
                if (retObj.response.IsSuccessStatusCode)
                {
                    retObj.success = true;
                    retObj.responseBody = "";
                }
            }
            catch (Exception e)
            {
                retObj.success = false;
                retObj.responseBody = "Error: " + e.HResult.ToString("X") + " Message: " + e.Message;
            }

            return retObj;
        }

        /// <summary>
        /// Works like httpRequest but reads the body on a 2xx status. A non-2xx status still
        /// reports success true with a fixed message as the body, so checkForNewPutt marks the
        /// device reachable and then fails to parse that text.
        /// </summary>
        async Task<DeviceRequestResult> httpRequestJson(string urlResource)
        {
            DeviceRequestResult retObj = new DeviceRequestResult();

            try
            {
                retObj.response = await httpClient.GetAsync(rootUrl + urlResource);

                // Device might have given 200 response but that means the device/server could NOT fullfill the request
                if (retObj.response.IsSuccessStatusCode)
                {
                    retObj.success = true;
                    retObj.responseBody = await retObj.response.Content.ReadAsStringAsync();
                }
                else
                {
                    retObj.success = true;
                    retObj.responseBody = "HTTP request to device returned, but unsuccessfully.";
                }
            }
            catch (Exception e)
            {
                retObj.success = false;
                retObj.responseBody = "Error: " + e.HResult.ToString("X") + " Message: " + e.Message;
            }

            return retObj;
        }

        /// <summary>
        /// Both forward to the shared SerialInterface; the bool overload passes on whether to try
        /// connecting when not connected.
        /// </summary>
        public async Task<bool> USB_IsConnected() { return await USB().connected(); }
        public async Task<bool> USB_IsConnected(bool try_if_not_connected) { return await USB().connected(try_if_not_connected); }
        
        /// <summary>
        /// Both overloads wait 200 ms before asking the serial interface to connect.
        /// </summary>
        public async Task<bool> USB_Connect()
        {
            await Task.Delay(200);
            return await USB().connectToDevice();
        }

        public async Task<bool> USB_Connect(int num_tries)
        {
            await Task.Delay(200);
            return await USB().connectToDevice(num_tries);
        }

        public string USB_CommDesc()
           {
               return USB().getCommPortDesc();
           }
        
        /// <summary>
        /// success is copied from the serial response even when the read timed out. On a timeout
        /// the value is replaced by REConstants.BLANK_LASTPUTT_RESPONSE_JSON, so checkForNewPutt
        /// parses that fixed text instead.
        /// </summary>
        public async Task<USBRequestStringValueResult> USB_GetLastPutt()
        {
            USBRequestStringValueResult retObj = new USBRequestStringValueResult();
            retObj.success = false;

            // Request data from device
            SerialInterfaceGETResponse sinr = await USB().getLastPutt();
            
            retObj.success = sinr.success; 

            
            // Process response
            if (!sinr.timedout)
            {
                retObj.responseValue = sinr.value;
            }
            else
            {
                retObj.responseValue = REConstants.BLANK_LASTPUTT_RESPONSE_JSON;
            }

            return retObj;
        }

        public async Task<SerialInterfaceResponse> USB_PuttReset(string dir, bool game_mode = false)
        {
            return await USB().puttReset(dir, game_mode);
        }

        public async Task<CydaRiaDeviceInfo> USB_GetDeviceInfo()
        {
            return await USB().getDeviceInfo();
        }

        public async Task<CydaRiaDeviceInfo> USB_GetDeviceInfo(int time_out_ms)
        {
            return await USB().getDeviceInfo(time_out_ms);
        }

        /// <summary>
        /// responseValue is true only for the exact, case-sensitive text TRUE. After a failed read
        /// both fields stay false.
        /// </summary>
        public async Task<USBRequestBooleanValueResult> USB_GetIsWifiConnected()
        {
            USBRequestBooleanValueResult retObj = new USBRequestBooleanValueResult();
            retObj.success = false;

            // Request data from device
            SerialInterfaceGETResponse sinr = await USB().getWifiConnected();

            // Process response
            if (sinr.success)
            {
                retObj.responseValue = sinr.value == "TRUE";
                retObj.success = true;
            }

            return retObj;
        }

        /// <summary>
        /// Unlike USB_GetIsWifiConnected, the value is copied even when success is false.
        /// </summary>
        public async Task<USBRequestStringValueResult> USB_GetIP()
        {
            USBRequestStringValueResult retObj = new USBRequestStringValueResult();
            retObj.success = false;

            // Request data from device
            SerialInterfaceGETResponse sinr = await USB().getIP();

            retObj.success = sinr.success;
            retObj.responseValue = sinr.value;


            return retObj;
        }

        public async Task<USBRequestStringValueResult> USB_GetSSID()
        {
            USBRequestStringValueResult retObj = new USBRequestStringValueResult();
            retObj.success = false;

            // Request data from device
            SerialInterfaceGETResponse sinr = await USB().getWifiSSID();

            retObj.success = sinr.success;
            retObj.responseValue = sinr.value;

            return retObj;
        }

        public bool USB_SetSSID(string ssid)
        {
            return USB().setWifiSSID(ssid);
        }

        public async Task<USBRequestStringValueResult> USB_GetPassword()
        {
            USBRequestStringValueResult retObj = new USBRequestStringValueResult();
            retObj.success = false;

            // Request data from device
            SerialInterfaceGETResponse sinr = await USB().getWifiPassword();

            retObj.success = sinr.success;
            retObj.responseValue = sinr.value;

            return retObj;
        }
        public bool USB_SetPassword(string password)
        {
            return USB().setWifiPassword(password);
        }

        /// <summary>
        /// Waits 500 ms and sets both credentials over serial. Only if that returns true does it
        /// ask the device to join Wi-Fi, then it waits 1 s and returns whether the join request
        /// succeeded.
        /// </summary>
        public async Task<bool> USB_SetWifiCredentials(string ssid, string password)
        {
            bool retVal = false;

            await Task.Delay(500);

            if (USB().setWifiCredentials(ssid, password))
            {
                SerialInterfaceResponse sir = await USB().requestWifiConnect();

                await Task.Delay(1000);

                retVal = sir.success;
            }

            return retVal;
        }
        public async Task<SerialInterfaceResponse> USB_SendWifiConnectRequest()
        {
            return await USB().requestWifiConnect();
        }

        public async Task<bool> USB_SetPuttSurfaceStimp(double putt_surface_stimp)
        {
            return await USB().setPuttSurfaceStimp(putt_surface_stimp);
        }

        public async Task<SerialInterfaceResponse> USB_SendFirmwareUpdateRequest(string image_filename)
        {
            return await USB().requestFirmwareUpdate(image_filename);
        }

        public async Task<SerialInterfaceResponse> USB_SendCalibrationRequest()
        {
            return await USB().requestSensorCalibration();
        }

        public async Task<SerialInterfaceResponse> USB_SendCalibrationClearRequest()
        {
            return await USB().requestSensorCalibrationClear();
        }

        /// <summary>
        /// Creates the single SerialInterface on first call; every USB_ method shares it for the
        /// life of this object.
        /// </summary>
        SerialInterface USB()
           {
               if (serialInterface == null)
               {
                   serialInterface = new SerialInterface();
               }

               return serialInterface;
           }

        /// <summary>
        /// Closes the serial link but keeps the instance, so a later USB_ call reuses the same
        /// SerialInterface. The HttpClient is left open.
        /// </summary>
        public void CloseConnections()
           {
               assumeConnected = false;

               if (serialInterface != null)
               {
                   serialInterface.Close();
               }
           }

    }

}
