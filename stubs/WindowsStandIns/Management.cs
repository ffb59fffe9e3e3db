// Stand-in for System.Management (Windows WMI), used when the code is built off Windows.
// It holds only what SerialInterface calls. Every query lists this machine's serial ports: each entry
// named COM<n> in the current directory that links to a tty (such as one end of a socat pty pair),
// which System.IO.Ports then opens by that relative name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementScope
{
}

public class SelectQuery
{
    public SelectQuery(string query_text)
    {
        QueryString = query_text;
    }

    public string QueryString { get; }
}

public class ManagementObject
{
    private readonly Dictionary<string, object> _properties;

    internal ManagementObject(Dictionary<string, object> properties)
    {
        _properties = properties;
    }

    public object? this[string property_name] => _properties.TryGetValue(property_name, out object? value) ? value : null;

    public IReadOnlyDictionary<string, object> Properties => _properties;
}

public class ManagementObjectSearcher
{
    private static readonly Regex PORT_NAME = new Regex("^COM[0-9]+$");

    public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
    {
    }

    public IEnumerable<ManagementObject> Get()
    {
        List<ManagementObject> ports = new List<ManagementObject>();
        foreach (string entry in Directory.GetFileSystemEntries(Directory.GetCurrentDirectory(), "COM*"))
        {
            string name = Path.GetFileName(entry);
            FileSystemInfo? target = new FileInfo(entry).ResolveLinkTarget(true);
            if (!PORT_NAME.IsMatch(name) || target is null || !target.Exists || !target.FullName.StartsWith("/dev/"))
            {
                continue;
            }

            ports.Add(new ManagementObject(new Dictionary<string, object>
            {
                ["DeviceID"] = name,
                ["Description"] = "USB Serial Device",
                ["Caption"] = "USB Serial Device (" + name + ")",
            }));
        }
        ports.Sort((a, b) => string.CompareOrdinal((string)a["DeviceID"]!, (string)b["DeviceID"]!));
        return ports;
    }
}
