/*
 * Plain data carriers for SerialInterface: a connection result with its port, command and GET
 * replies with success and timeout flags, and the JSON shape of the device-info reply.
 * Parameterless constructors give the failure defaults that requests return early.
 */
using System;
using System.Management;
using System.IO.Ports;
using System.Text.Json;

namespace CydaRia.Device
{
    /// <summary>
    /// serialPort is null in the default result; ConnectToDevice fills it before any caller reads
    /// IsOpen.
    /// </summary>
    public struct SerialConnectResult
    {
        public bool success { get; set; }
        public System.IO.Ports.SerialPort serialPort { get; set; }

        public SerialConnectResult()
        {
            success = false;
            serialPort = null;
        }
    }

    public struct SerialInterfaceResponse
    {
        public bool success { get; set; }
        public bool timedout { get; set; }
        /// <summary>
        /// Holds text after "ACK:" or "NAK:", or an error message.
        /// </summary>
        public string responseMsg { get; set; }

        public SerialInterfaceResponse()
        {
            success = false;
            timedout = false;
            responseMsg = "";
        }
    }

    public struct SerialInterfaceGETResponse
    {
        public bool success { get; set; }
        public bool timedout { get; set; }
        /// <summary>
        /// The trimmed reply line, or empty on failure.
        /// </summary>
        public string value { get; set; }

        public SerialInterfaceGETResponse()
        {
            success = false;
            timedout = false;
            value = string.Empty;
        }
    }

    /// <summary>
    /// With no naming attributes or options shown, JSON keys must match these property names
    /// exactly; wifi_signalstrength and default_puttdir must be JSON numbers.
    /// </summary>
    public struct SerialCydaRiaDeviceInfo
    {
        public string sn { get; set; }
        public string mn { get; set; }
        public string firmware_version { get; set; }
        public string name { get; set; }
        public string wifi_ssid { get; set; }
        public string wifi_password { get; set; }
        public string wifi_connected { get; set; }
        public Int32 wifi_signalstrength { get; set; }
        public string lan_ip { get; set; }
        public Int32 default_puttdir { get; set; }
    }
}
