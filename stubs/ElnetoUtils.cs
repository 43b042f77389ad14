// Stand-in for the outside Elneto.Utilities library (not this product): only the members the module calls.
using System;
using System.Configuration;

namespace Elneto.Utilities
{
    public static class ElnetoUtils
    {
        public static Uri ConstructUri(string address)
        {
            return new Uri(address);
        }
    }

    /// <summary>
    /// Names of the services whose ports the module looks up.
    /// </summary>
    public static class ServiceNameCollection
    {
        public const string MessageLogServerExternalForMGCCommunications = "MessageLogServerExternalForMGCCommunications";
        public const string MessageLogServerInternal = "MessageLogServerInternal";
        public const string MessageLogServerReplyToMGCCommunications = "MessageLogServerReplyToMGCCommunications";
    }

    public class PortProperties
    {
        public int StartSendPort { get; set; }
        public int StartReceivePort { get; set; }
        public int EndReceivePort { get; set; }
    }

    public static class NetworkUtils
    {
        /// <summary>
        /// Reads the appSettings entry named after the service, "sendPort,startReceivePort,endReceivePort";
        /// null when the application has no entry for it.
        /// </summary>
        public static PortProperties GetPortForService(string serviceName)
        {
            string entry = ConfigurationManager.AppSettings[serviceName];
            if (string.IsNullOrEmpty(entry))
            {
                return null;
            }

            string[] ports = entry.Split(',');
            return new PortProperties
            {
                StartSendPort = int.Parse(ports[0]),
                StartReceivePort = int.Parse(ports[1]),
                EndReceivePort = int.Parse(ports[2])
            };
        }
    }

    public static class StackTraceHelper
    {
    }
}
