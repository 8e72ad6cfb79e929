// Stand-in for WMI (System.Management), which does not work under Mono. It answers for this
// machine only, reading what it reports from this machine; any other host cannot be reached.
// Credentials are taken and not checked.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate }

    public enum AuthenticationLevel { PacketPrivacy }

    public enum TextFormat { Mof }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        private string path;

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
        }

        public void Connect()
        {
            // The path reads \\HOST\namespace.
            string host = path.TrimStart('\\').Split('\\')[0];
            IPAddress address;
            bool local = host == "." || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
            if (!local)
            {
                throw new Exception("The host " + host + " cannot be reached.");
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher : Component
    {
        private ObjectQuery query;

        /// <summary>
        /// The scope is ignored, so Get answers from this machine even if Connect was never called,
        /// while WMI's searcher connects its scope itself before querying.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // SELECT * FROM Class: the class is the last word.
            string className = query.QueryString.Substring(query.QueryString.LastIndexOf(' ') + 1);
            var objects = new ManagementObjectCollection();
            switch (className)
            {
                case "Win32_Process":
                    foreach (Process process in Process.GetProcesses())
                    {
                        objects.Add(new ManagementObject(className)
                            .With("Name", process.ProcessName).With("ProcessId", process.Id));
                    }
                    break;
                case "Win32_OperatingSystem":
                    objects.Add(new ManagementObject(className)
                        .With("Caption", Environment.OSVersion.VersionString)
                        .With("Version", Environment.OSVersion.Version.ToString())
                        .With("CSName", Environment.MachineName));
                    break;
                case "Win32_ComputerSystem":
                    objects.Add(new ManagementObject(className)
                        .With("Name", Environment.MachineName)
                        .With("NumberOfLogicalProcessors", Environment.ProcessorCount)
                        .With("UserName", Environment.UserDomainName + "\\" + Environment.UserName));
                    break;
                default:
                    throw new Exception("Invalid class " + className);
            }
            return objects;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
            Clear();
        }
    }

    public class ManagementObject : Component
    {
        private string className;
        private List<KeyValuePair<string, object>> properties = new List<KeyValuePair<string, object>>();

        public ManagementObject(string className)
        {
            this.className = className;
        }

        internal ManagementObject With(string name, object value)
        {
            properties.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        /// <summary>
        /// The format is ignored, and the text holds only the properties added through With, not
        /// every property WMI reports for the class.
        /// </summary>
        public string GetText(TextFormat format)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("instance of " + className);
            text.AppendLine("{");
            foreach (var property in properties)
            {
                string value = property.Value as string;
                text.AppendLine("\t" + property.Key + " = " + (value == null ? property.Value
                    : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") + ";");
            }
            text.AppendLine("};");
            return text.ToString();
        }
    }
}
