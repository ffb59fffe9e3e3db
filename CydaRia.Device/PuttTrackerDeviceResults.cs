/*
 * Value types that carry device data between the HTTP and serial layers and their callers.
 * lastPuttResponse is the shape System.Text.Json fills from the device's last-putt JSON, and
 * checkForNewPutt copies it into CydaRiaPuttData; the request-result structs pair a success flag
 * with the payload. The explicit empty constructors make the property initializers run on new,
 * while default(...) leaves every member zeroed.
 */
using System.Net.WebSockets;
using CydaRia.Core;
using System.Net.Http;
using System.Text.Json;
using System.Dynamic;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Microsoft.VisualBasic;
using System.IO.Ports;
using System.Management;

namespace CydaRia.Device
{
	/// <summary>
	/// Used to store the last data from  the device (of both stats and state changes)
	/// </summary>
	public struct lastPuttResponse
	{
		public lastPuttResponse()
		{
		}

		public int id { get; set; } = 0;
		public int dist1_mm { get; set; } = 0;
		public int dist2_mm { get; set; } = 0;
		public double speed_ips { get; set; } = 0.0;
		public double degOffCenter { get; set; } = 0.0;
		/// <summary>
		/// These defaults are not zero: a new lastPuttResponse reports 2 reads per sensor and -1
		/// no-ball reads until the JSON supplies values.
		/// </summary>
		public int sensor1_reads { get; set; } = 2;
		public int sensor2_reads { get; set; } = 2;
		public int sensor2_noballreads { get; set; } = -1;
		public bool wifi_conn_status { get; set; } = false;
		public int wifi_signal_strength { get; set; } = 0;
		public int battery_charge_pct { get; set; } = 0;
		/// <summary>
		/// Deserialized, but checkForNewPutt does not copy it into CydaRiaPuttData.
		/// </summary>
		public string alert_msg { get; set; } = null;
	}
	public struct CydaRiaPuttData 
	{
		/// <summary>
		/// new CydaRiaPuttData() starts with success true, which is why checkForNewPutt sets it to
		/// false before polling.
		/// </summary>
		public CydaRiaPuttData()
		{
		}

		/// <summary>
		/// true if the get was successful
		/// </summary>
		public bool success { get; set; } = true;
		public int puttId { get; set; } = 0;
        public int dist1 { get; set; } = 0;
		public int dist2 { get; set; } = 0; 

		public int sensor1ballreads { get; set; } = 0;
		public int sensor2ballreads { get; set; } = 0;
		public int sensor2noballreads { get; set; } = 0;
        public double speed { get; set; } = 0.0;
		public double degOffCenter { get; set; } = 0.0;
	}

	/// <summary>
	/// Has the same members as CydaRiaPuttData; PuttTrackerDevice holds one as lastPutt and sets
	/// only its puttId.
	/// </summary>
	public struct CenterCupPuttData 
	{
		public CenterCupPuttData()
		{
		}

		/// <summary>
		/// true if the get was successful
		/// </summary>
		public bool success { get; set; } = true;
		public int puttId { get; set; } = 0;
        public int dist1 { get; set; } = 0;
		public int dist2 { get; set; } = 0; 

		public int sensor1ballreads { get; set; } = 0;
		public int sensor2ballreads { get; set; } = 0;
		public int sensor2noballreads { get; set; } = 0;
        public double speed { get; set; } = 0.0;
		public double degOffCenter { get; set; } = 0.0;
	}

	/// <summary>
	/// response stays null when the request threw; responseBody then holds the error text.
	/// </summary>
	public struct DeviceRequestResult
	{
		public bool success { get; set; }
		public HttpResponseMessage response { get; set; }
		public string responseBody {get; set; }
	}
	public struct USBRequestBooleanValueResult
	{
		public bool success { get; set; }
		public bool responseValue { get; set; }
	}
	public struct USBRequestStringValueResult
	{
		public bool success { get; set; }
		public string responseValue { get; set; }
	}
	/// <summary>
	/// Starts with success false and empty strings until a device response fills it.
	/// </summary>
	public struct CydaRiaDeviceInfo
	{
		public CydaRiaDeviceInfo()
		{
		}

		/// <summary>
		/// true if successfully received a response
		/// </summary>
		public bool success { get; set; } = false;
        public string modelNumber { get; set; } = string.Empty;
        public string serialNumber { get; set; } = string.Empty;
        public string firmwareVersion { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public string wifiSSID { get; set; } = string.Empty;
        public string wifiPassword { get; set; } = string.Empty;
        public bool wifiConnected { get; set; } = false;
        public int signalStrength { get; set; } = 0;

        public string hostName { get; set; } = string.Empty;
        public string lanIP { get; set; } = string.Empty;
        public string defaultPuttDir { get; set; } = string.Empty;
    }
}
