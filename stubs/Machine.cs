// Stand-in support: the machine file, one JSON description of the Windows machine that the
// WMI, SetupAPI, Native Wi-Fi, power, native test library and netsh.exe stand-ins serve.
using System.Text.Json;

namespace Stubs
{
    public static class Machine
    {
        /// <summary>The machine file that every stand-in reads, parsed once when it is loaded.</summary>
        private static JsonElement _root;

        /// <summary>Points the stand-ins at a machine file, and puts netsh.exe on its network.</summary>
        public static void Load(string path)
        {
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                _root = doc.RootElement.Clone();
            }
            string state = Path.Combine(AppContext.BaseDirectory, "netsh.state");
            Environment.SetEnvironmentVariable("NETSH_STATE", state);
            File.WriteAllText(state, Section("Ssid")?.GetString() ?? string.Empty);
            File.WriteAllText(state + ".log", string.Empty);
        }

        /// <summary>The commands netsh.exe was given since the last Load.</summary>
        public static string[] NetshCommands()
        {
            string? state = Environment.GetEnvironmentVariable("NETSH_STATE");
            return state != null && File.Exists(state + ".log") ? File.ReadAllLines(state + ".log") : [];
        }

        /// <summary>A top-level entry of the machine file, or null when it has none.</summary>
        public static JsonElement? Section(string name) => Member(_root, name);

        /// <summary>The member of an object section whose name matches, ignoring case, or null.</summary>
        public static JsonElement? Member(JsonElement? section, string name)
        {
            if (section is { ValueKind: JsonValueKind.Object } obj)
            {
                foreach (var property in obj.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>The entries of an array section (or of one of its members), empty when absent.</summary>
        public static IEnumerable<JsonElement> Items(JsonElement? section, string? member = null)
        {
            if (member != null)
            {
                section = Member(section, member);
            }
            return section is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray().ToList() : [];
        }

        public static string? Text(this JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;

        /// <summary>Turns a JSON value into what WMI would hand back: text, a number, a flag or a string array.</summary>
        public static object? ToValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt64(out long l) ? l : value.GetDouble(),
            JsonValueKind.Array => value.EnumerateArray().Select(v => v.ToString()).ToArray(),
            _ => null
        };
    }
}
