// Stand-in for WMI (the System.Management package) off Windows; not part of the library.
// It holds only what src/machinecode.cs calls and answers from this machine's files.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string path;

        public ManagementClass(string path) { this.path = path; }

        public List<ManagementObject> GetInstances()
        {
            var found = new List<ManagementObject>();
            if (path == "Win32_Processor")
            {
                // WMI reports the processor's own identifier here; this stub gives the contents of
                // /etc/machine-id instead.
                Add(found, ("ProcessorId", Text("/etc/machine-id")));
            }
            else if (path == "Win32_DiskDrive")
            {
                foreach (var dir in Folders("/sys/block"))
                    Add(found, ("Model", Text(dir + "/device/model")));
            }
            else if (path == "Win32_NetworkAdapterConfiguration")
            {
                foreach (var dir in Folders("/sys/class/net"))
                {
                    var state = Text(dir + "/operstate");
                    Add(found, ("MacAddress", Text(dir + "/address")?.ToUpperInvariant()), ("IPEnabled", state == null ? null : state == "up"));
                }
            }
            return found;
        }

        public void Dispose() { }

        private static string? Text(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : null;

        private static IEnumerable<string> Folders(string dir) => Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0];

        // a property whose file is missing gives no instance
        private static void Add(List<ManagementObject> found, params (string Name, object? Value)[] properties)
        {
            var mo = new ManagementObject();
            foreach (var (name, value) in properties)
            {
                if (value == null) return;
                mo.Properties[name] = new PropertyData { Value = value };
            }
            found.Add(mo);
        }
    }

    public class ManagementObject : IDisposable
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        /// <summary>
        /// An unknown name throws KeyNotFoundException in this stub, whereas System.Management
        /// throws ManagementException.
        /// </summary>
        public object this[string name] => Properties[name].Value;

        public void Dispose() { }
    }

    public class PropertyData
    {
        public object Value { get; set; } = "";
    }
}
