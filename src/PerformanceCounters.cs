/*
 * Keeps one shared counter set, under the "WCF Messaging" category, with one instance per message
 * type named after the type, each carrying a "Current Queue Size" counter. Startup creates it;
 * reports made before Startup or after Shutdown are dropped. The static field is not locked.
 */
using System;
using System.Collections.Generic;
using WCFCommunications.Interface;


namespace WCFCommunications.Module
{
	internal static class PerformanceCounters
	{
		private const string QUEUE_SIZE_COUNTER = "Current Queue Size";

		private static SimplePerformanceCounters baseMessageCounters;


		public static void Startup(Type[] eventTypes)
		{
			// A second Startup is ignored, even with other types, until Shutdown clears the field.
			if (baseMessageCounters == null)
			{
				string[] instanceNames = new string[eventTypes.Length];
				string[] instanceHelp = new string[eventTypes.Length];
				for (int i = 0; i < eventTypes.Length; i++)
				{
					instanceNames[i] = eventTypes[i].Name;
					instanceHelp[i] = eventTypes[i].Name + " WCF Transport object";
				}
				baseMessageCounters = new SimplePerformanceCounters("WCF Messaging", instanceNames, instanceHelp, new string[] { QUEUE_SIZE_COUNTER }, false);
			}
		}

		public static void Shutdown()
		{
			if (baseMessageCounters != null)
			{
				baseMessageCounters.Dispose();
				baseMessageCounters = null;
			}
		}

		public static void ReportQueueSize<T>(int current)
		{
			if (baseMessageCounters != null)
			{
				// typeof(T).Name must match a Name passed to Startup, so two types with the same
				// simple name share one instance.
				baseMessageCounters.Report(typeof(T).Name, QUEUE_SIZE_COUNTER, current);
			}
		}
	}

}
