/*
 * Wraps one multi-instance Windows performance counter category: the constructor creates the
 * category if missing, then opens a PerformanceCounter for every instance and counter pair; Report
 * sets a counter's raw value by those two names, and Dispose releases them all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WCFCommunications.Interface
{
    /// <summary>
    /// One multi-instance performance counter category: each counter exists once per instance name.
    /// </summary>
    public class SimplePerformanceCounters : IDisposable
    {
        private readonly Dictionary<string, PerformanceCounter> _counters = new Dictionary<string, PerformanceCounter>();

        public SimplePerformanceCounters(string category, string[] instanceNames, string[] instanceHelp, string[] counterNames, bool readOnly)
        {
            // An existing category is used as it is, without adding counters missing from it.
            if (!PerformanceCounterCategory.Exists(category))
            {
                var data = new CounterCreationDataCollection();
                foreach (string counterName in counterNames)
                {
                    // Every counter gets the same help text, the instance help strings joined with
                    // "; ", and the 64-bit item count type.
                    data.Add(new CounterCreationData(counterName, string.Join("; ", instanceHelp), PerformanceCounterType.NumberOfItems64));
                }
                PerformanceCounterCategory.Create(category, category, PerformanceCounterCategoryType.MultiInstance, data);
            }

            foreach (string instanceName in instanceNames)
            {
                foreach (string counterName in counterNames)
                {
                    // The key joins instance and counter with a slash: instance "A" and counter
                    // "Sent" give "A/Sent".
                    _counters[instanceName + "/" + counterName] = new PerformanceCounter(category, counterName, instanceName, readOnly);
                }
            }
        }

        public void Report(string instanceName, string counterName, long value)
        {
            PerformanceCounter counter;
            // Unknown pairs are ignored; setting a value needs the counters opened with readOnly
            // false.
            if (_counters.TryGetValue(instanceName + "/" + counterName, out counter))
            {
                counter.RawValue = value;
            }
        }

        public void Dispose()
        {
            foreach (PerformanceCounter counter in _counters.Values)
            {
                counter.Dispose();
            }
            _counters.Clear();
        }
    }
}
