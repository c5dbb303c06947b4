// Stand-in for WMI (System.Management, whose real package refuses on Linux) and for SetupAPI's
// device enumeration, with the SDK helpers over them. Both serve the machine file: "Wmi" holds
// the instances by namespace and class, "Devices" the devices by class GUID.
using System.Globalization;
using System.Management;
using Stubs;

namespace System.Management
{
    public class PropertyData(object? value)
    {
        public object? Value { get; } = value;
    }

    public class PropertyDataCollection(Dictionary<string, object?> values)
    {
        /// <summary>A property the instance lacks reads as a null value.</summary>
        public PropertyData this[string name] => new(values.GetValueOrDefault(name));
    }

    public class ManagementBaseObject(Dictionary<string, object?> values)
    {
        public PropertyDataCollection Properties { get; } = new(values);
    }

    public class ManagementObject(Dictionary<string, object?> values) : ManagementBaseObject(values)
    {
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers.DeviceEnumeration
{
    public sealed class DisposableEnumerable<T>(List<T> items) : IEnumerable<T>, IDisposable
    {
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() => items.Clear();
    }

    /// <summary>Queries the instances of one WMI class.</summary>
    public class SmarterWmiHelper(string wmiNamespace, string wmiClass)
    {
        public SmarterWmiHelper(string wmiClass) : this("root\\cimv2", wmiClass)
        {
        }

        public DisposableEnumerable<ManagementObject> Get() =>
            new(Machine.Items(Machine.Member(Machine.Section("Wmi"), wmiNamespace), wmiClass).Select(i => new ManagementObject(
                i.EnumerateObject().ToDictionary(p => p.Name, p => Machine.ToValue(p.Value), StringComparer.OrdinalIgnoreCase))).ToList());
    }

    public class DeviceInformation
    {
        public string DeviceId { get; set; } = string.Empty;
        public DateTime DriverDate { get; set; }
        public string? Manufacturer { get; set; }
        public string? InfFile { get; set; }
        public string? DriverProvider { get; set; }
        public string? DriverVersion { get; set; }
    }

    public static class DeviceEnumeration
    {
        /// <summary>Adds the driver information of every device of the setup class.</summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> list)
        {
            list.AddRange(Machine.Items(Machine.Section("Devices"), classGuid).Select(d => new DeviceInformation
            {
                DeviceId = d.Text("DeviceId") ?? string.Empty,
                DriverDate = DateTime.Parse(d.Text("DriverDate") ?? "1970-01-01", CultureInfo.InvariantCulture),
                Manufacturer = d.Text("Manufacturer"),
                InfFile = d.Text("InfFile"),
                DriverProvider = d.Text("DriverProvider"),
                DriverVersion = d.Text("DriverVersion")
            }));
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Extensions
{
    public static class ManagementExtensions
    {
        /// <summary>The property converted to T, or default(T) when it is missing or null.</summary>
        public static T GetValueOrDefault<T>(this ManagementBaseObject obj, string name)
        {
            object? value = obj.Properties[name].Value;
            return value switch
            {
                null => default!,
                T typed => typed,
                _ => (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture)
            };
        }

        /// <summary>A WMI (DMTF) datetime, yyyymmddHHMMSS.mmmmmm+UUU with the offset in minutes, as UTC.</summary>
        public static DateTime ConvertToUtcDateTime(this string dmtf)
        {
            DateTime local = DateTime.ParseExact(dmtf[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtf[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc);
        }
    }
}
