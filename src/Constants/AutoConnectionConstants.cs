/*
 * Fixed settings for automatic connections: the callback contract type set on created endpoints,
 * the TCP scheme, a port and a default mesh host.
 */
using System;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Module.Constants
{
    class AutoConnectionConstants
    {
        public readonly static Type AUTO_CONFIG_DUMMY_CALLBACK = typeof(IDummyCallback);

        public const string AUTO_CONFIG_UNI_PROTOCOL = "net.tcp";

        public const int AUTO_CONFIG_UNI_PORT = 52128;

        public const string AUTO_CONFIG_DEFAULT_MESH = "localhost";
    }
}
