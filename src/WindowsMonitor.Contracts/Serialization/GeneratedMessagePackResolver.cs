/*
 * Supplies MessagePack formatters only for the monitoring contract types and for lists of them,
 * and returns null for every other type. Each type T is looked up once through a static generic
 * cache, whose static constructor maps typeof(T) to an integer key in a dictionary and then to a
 * switch case that builds the matching formatter. Single objects are served by the formatter
 * classes in the other part of this partial class, and lists by the library's ListFormatter. A new
 * contract type needs a dictionary entry, a switch case with the same key and a formatter class.
 */
#nullable enable
using MessagePack;
using MessagePack.Formatters;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MessagePack.Internal;

namespace MessagePack
{
    using System;
    using MessagePack;

    internal partial class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// The only instance, since the constructor is private; the formatters are cached in static
        /// fields, not per instance.
        /// </summary>
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        private GeneratedMessagePackResolver()
        {

        }

        /// <summary>
        /// Returns the cached formatter for T. The first call for a given T runs
        /// FormatterCache&lt;T&gt;'s static constructor, and the runtime runs that constructor only
        /// once even under concurrent calls, so every later call is a plain field read.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T>? GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// Each closed form of this class holds the formatter for one T in its own static field.
        /// </summary>
        private static class FormatterCache<T>
        {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T>? Formatter;

            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                // A null from the helper leaves Formatter null, and GetFormatter passes that null
                // on for unsupported types.
                if (f != null)
                {
                    // The cast holds for every key in the lookup, because each case builds a
                    // formatter for exactly the type mapped to that key.
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// The capacity of 20 equals the number of entries. The values are only switch keys, so
            /// no two may be equal and each must match its case below.
            /// </summary>
            private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> closedTypeLookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(20)
                {
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CertificateInfo>), 0 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CheckResult>), 1 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.DiskMetrics>), 2 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.EventLogEntry>), 3 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.NetworkAdapterMetrics>), 4 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ProcessInfo>), 5 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ServiceStatus>), 6 },
                    { typeof(global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.WindowsUpdate>), 7 },
                    { typeof(global::WindowsMonitor.Contracts.CertificateInfo), 8 },
                    { typeof(global::WindowsMonitor.Contracts.CheckResult), 9 },
                    { typeof(global::WindowsMonitor.Contracts.DiskMetrics), 10 },
                    { typeof(global::WindowsMonitor.Contracts.EventLogEntry), 11 },
                    { typeof(global::WindowsMonitor.Contracts.EventLogSummary), 12 },
                    { typeof(global::WindowsMonitor.Contracts.HostInfo), 13 },
                    { typeof(global::WindowsMonitor.Contracts.NetworkAdapterMetrics), 14 },
                    { typeof(global::WindowsMonitor.Contracts.ProcessInfo), 15 },
                    { typeof(global::WindowsMonitor.Contracts.ServiceStatus), 16 },
                    { typeof(global::WindowsMonitor.Contracts.ShutdownInfo), 17 },
                    { typeof(global::WindowsMonitor.Contracts.SystemMetrics), 18 },
                    { typeof(global::WindowsMonitor.Contracts.WindowsUpdate), 19 },
                };

            internal static object? GetFormatter(Type t)
            {
                // Matches the exact closed type only, so a derived type, an array of a contract or
                // a nested list is not found and gets null.
                if (closedTypeLookup.TryGetValue(t, out int key))
                {
                    switch (key)
                    {
                        // Example: typeof(List<DiskMetrics>) maps to 2 and yields a ListFormatter,
                        // which at run time asks the resolver in options for the DiskMetrics
                        // element formatter under key 10.
                        case 0: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.CertificateInfo>();
                        case 1: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.CheckResult>();
                        case 2: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.DiskMetrics>();
                        case 3: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.EventLogEntry>();
                        case 4: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.NetworkAdapterMetrics>();
                        case 5: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.ProcessInfo>();
                        case 6: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.ServiceStatus>();
                        case 7: return new global::MessagePack.Formatters.ListFormatter<global::WindowsMonitor.Contracts.WindowsUpdate>();
                        // WindowsMonitor.Contracts here names the nested classes of this resolver,
                        // not the namespace, because name lookup searches the enclosing class's
                        // nested types first.
                        case 8: return new WindowsMonitor.Contracts.CertificateInfoFormatter();
                        case 9: return new WindowsMonitor.Contracts.CheckResultFormatter();
                        case 10: return new WindowsMonitor.Contracts.DiskMetricsFormatter();
                        case 11: return new WindowsMonitor.Contracts.EventLogEntryFormatter();
                        case 12: return new WindowsMonitor.Contracts.EventLogSummaryFormatter();
                        case 13: return new WindowsMonitor.Contracts.HostInfoFormatter();
                        case 14: return new WindowsMonitor.Contracts.NetworkAdapterMetricsFormatter();
                        case 15: return new WindowsMonitor.Contracts.ProcessInfoFormatter();
                        case 16: return new WindowsMonitor.Contracts.ServiceStatusFormatter();
                        case 17: return new WindowsMonitor.Contracts.ShutdownInfoFormatter();
                        case 18: return new WindowsMonitor.Contracts.SystemMetricsFormatter();
                        case 19: return new WindowsMonitor.Contracts.WindowsUpdateFormatter();
                        // Reached only by a key with no matching case.
                        default: return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
