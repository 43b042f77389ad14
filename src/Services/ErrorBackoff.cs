/*
 * Pairs the time of the last error with a backoff duration.
 */
using System;

namespace WCFCommunications.Module.Services
{
    internal struct ErrorBackoff
    {
        public DateTime LastError;

        public TimeSpan BackoffSpan;
    }
}
