#pragma warning disable 618
#nullable enable

namespace MessagePack
{
  using System;
  using MessagePack;

  partial class GeneratedMessagePackResolver
  {
  /// <summary>
  /// Has no members of its own; together with the class nested inside it, it places every formatter
  /// under a WindowsMonitor.Contracts path inside the resolver class, and the resolver's switch
  /// uses that path when it constructs the formatters.
  /// </summary>
  internal class WindowsMonitor
  {
  /// <summary>
  /// Second level of that path; every formatter below is declared inside it.
  /// </summary>
  internal class Contracts
  {

  /// <summary>
  /// Maps a CertificateInfo to a nine-slot array: four strings (Store, Thumbprint, Subject,
  /// Issuer), two DateTime values, an optional friendly name and two string lists. Slot numbers are
  /// the only link between writer and reader, so inserting a property in the middle would shift
  /// every later slot and misread data already written; a new property fits safely only at the end,
  /// with a matching case in Deserialize.
  /// </summary>
  internal sealed class CertificateInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.CertificateInfo>
  {

      /// <summary>
      /// Writes the object as a fixed-length array in slot order; Deserialize recognizes the null
      /// case before it touches any array.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.CertificateInfo value, global::MessagePack.MessagePackSerializerOptions options)
      {
          // A null object becomes a single nil byte with no array header, so a null element inside
          // a list costs one byte.
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          // Each slot asks this resolver for a formatter. GetFormatterWithVerify throws, rather
          // than returning null, when the resolver has no formatter for the type, so every type
          // used below must be resolvable through options.
          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          // This count must equal the number of values written after it; if it did not, a reader
          // would go out of step for the rest of the stream.
          writer.WriteArrayHeader(9);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Store, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Thumbprint, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Subject, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Issuer, options);
          formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.NotBefore, options);
          formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.NotAfter, options);
          // string? and string resolve to the same formatter at run time, because the annotation
          // only affects compile-time null checks; a null FriendlyName goes out as nil.
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.FriendlyName, options);
          // The list formatter writes nil for a null list; otherwise it writes an inner array with
          // one string per element, nested inside this object's array.
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.DnsNames, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.Bindings, options);
      }

      /// <summary>
      /// Rebuilds a CertificateInfo from the array and tolerates arrays shorter or longer than nine
      /// slots, so data written with a different slot count still reads.
      /// </summary>
      public global::WindowsMonitor.Contracts.CertificateInfo Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          // TryReadNil consumes the value only when it is nil; otherwise the reader stays on the
          // array header that is read below.
          if (reader.TryReadNil())
          {
              // A nil in place of the array gives a null reference; the null-forgiving operator
              // only silences the non-nullable return type.
              return null!;
          }

          // Raises reader.Depth and checks it against the depth limit in options.Security, so very
          // deep nesting stops with an error instead of recursing without bound; the matching
          // decrement comes just before the return.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // The count in the header drives the loop, not the nine slots this type knows about.
          var length = reader.ReadArrayHeader();
          // Properties are set one by one on a fresh instance, so any slot missing from a short
          // array keeps whatever the parameterless constructor assigned.
          var result = new global::WindowsMonitor.Contracts.CertificateInfo();

          // Example: a five-element array fills Store through NotBefore (slots 0 to 4) and leaves
          // NotAfter, FriendlyName, DnsNames and Bindings as constructed; an eleven-element array
          // fills all nine properties and sends slots 9 and 10 to the default branch.
          for (int i = 0; i < length; i++)
          {
              // The position i picks the property, and the case numbers must stay identical to the
              // write order in Serialize.
              switch (i)
              {
                  case 0:
                      // Store through Issuer are declared non-nullable, yet the string formatter
                      // returns null when a slot holds nil, so a null can still reach these
                      // properties.
                      result.Store = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Thumbprint = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.Subject = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      result.Issuer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      // NotBefore and NotAfter are non-nullable DateTime values, so these slots
                      // must hold a date in whatever form the resolver's DateTime formatter
                      // writes.
                      result.NotBefore = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      result.NotAfter = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      result.FriendlyName = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      // Reading slot 7 consumes the whole inner array of names before the loop
                      // moves on to slot 8.
                      result.DnsNames = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                      break;
                  case 8:
                      result.Bindings = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                      break;
                  default:
                      // An unknown trailing slot is skipped as one whole value, including any
                      // nested arrays, which keeps the reader aligned on the next element.
                      reader.Skip();
                      break;
              }
          }
          // Undoes the DepthStep above, so objects read after this one start from the same depth.
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a CheckResult to eight slots: name, type and status strings, an optional message, an
  /// optional numeric value, a required duration, the check time and an optional certificate
  /// expiry.
  /// </summary>
  internal sealed class CheckResultFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.CheckResult>
  {

      /// <summary>
      /// Writes a null CheckResult as nil; otherwise it writes the eight slots in the order
      /// Deserialize expects.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.CheckResult value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(8);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Type, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Status, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Message, options);
          // A null Value goes out as nil through the Nullable<double> formatter, unlike DurationMs
          // on the next line.
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.Value, options);
          // DurationMs is a plain double written straight to the writer as a float64, bypassing
          // the resolver, so this slot never holds nil.
          writer.Write(value.DurationMs);
          formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.CheckedAt, options);
          // CertificateExpiresAt is a Nullable<DateTime>, so a check with no certificate writes
          // nil here instead of a default date.
          formatterResolver.GetFormatterWithVerify<System.DateTime?>().Serialize(ref writer, value.CertificateExpiresAt, options);
      }

      /// <summary>
      /// Mirrors Serialize slot for slot; slot 5 is read with ReadDouble, matching the direct write
      /// of DurationMs.
      /// </summary>
      public global::WindowsMonitor.Contracts.CheckResult Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Counts this object as one nesting level against the limit in options; the decrement
          // before the return releases it.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: an array holding only the first six slots ends after DurationMs, and
          // CheckedAt and CertificateExpiresAt keep their constructed values.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.CheckResult();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Type = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.Status = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      // Message and Value come back as null when their slots hold nil.
                      result.Message = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      result.Value = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      // ReadDouble expects a number here; a nil in slot 5 makes the read fail,
                      // because DurationMs has no null form.
                      result.DurationMs = reader.ReadDouble();
                      break;
                  case 6:
                      result.CheckedAt = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      result.CertificateExpiresAt = formatterResolver.GetFormatterWithVerify<System.DateTime?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Extra slots beyond the eight known ones are passed over whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a DiskMetrics to thirteen slots: the drive name, three figures that are always present
  /// (used bytes, total bytes, usage percent) and nine optional double readings for latency, queue
  /// length, throughput and idle time.
  /// </summary>
  internal sealed class DiskMetricsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.DiskMetrics>
  {

      /// <summary>
      /// Writes nil for a null object; otherwise it writes the thirteen slots, with the required
      /// numbers written directly and the optional ones going through the resolver.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.DiskMetrics value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(13);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DriveName, options);
          // UsedBytes and TotalBytes are longs written directly; the writer picks the shortest
          // integer encoding that fits, so small values take fewer bytes.
          writer.Write(value.UsedBytes);
          writer.Write(value.TotalBytes);
          // UsagePercent is a plain double written as a float64 and is never nil.
          writer.Write(value.UsagePercent);
          // From here on every reading is a Nullable<double>, so a measurement that was not taken
          // is stored as nil and reads back as null rather than zero.
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.ReadLatencyMs, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.WriteLatencyMs, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.ReadLatencyMsPeak, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.WriteLatencyMsPeak, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.QueueLength, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.QueueLengthPeak, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.ReadBytesPerSecond, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.WriteBytesPerSecond, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.IdlePercent, options);
      }

      /// <summary>
      /// Reads up to thirteen slots in order: slots 1 to 3 are read directly and must be numbers,
      /// while slots 4 to 12 go through the nullable formatter and accept nil.
      /// </summary>
      public global::WindowsMonitor.Contracts.DiskMetrics Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for this object, checked against the security limit in options.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a four-element array sets DriveName, UsedBytes, TotalBytes and UsagePercent
          // and leaves every latency, queue, throughput and idle reading as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.DiskMetrics();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.DriveName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      // ReadInt64 accepts the integer encodings produced by Write(long), so the
                      // compact form chosen in Serialize reads back unchanged.
                      result.UsedBytes = reader.ReadInt64();
                      break;
                  case 2:
                      result.TotalBytes = reader.ReadInt64();
                      break;
                  case 3:
                      // UsagePercent is read as a double and, like the two byte counts, cannot be
                      // nil.
                      result.UsagePercent = reader.ReadDouble();
                      break;
                  case 4:
                      // Each optional reading returns null when its slot holds nil.
                      result.ReadLatencyMs = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      result.WriteLatencyMs = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      result.ReadLatencyMsPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      result.WriteLatencyMsPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 8:
                      result.QueueLength = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 9:
                      result.QueueLengthPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 10:
                      result.ReadBytesPerSecond = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 11:
                      result.WriteBytesPerSecond = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 12:
                      result.IdlePercent = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Unknown positions are skipped so that a longer array still leaves the
                      // reader on the next value.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps an EventLogEntry to eight slots: log name, source, a numeric event id, level, creation
  /// time, message, a count and a record id. EventLogSummaryFormatter writes a list of these inside
  /// its own array.
  /// </summary>
  internal sealed class EventLogEntryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.EventLogEntry>
  {

      /// <summary>
      /// Writes nil for a null entry; otherwise it writes the eight slots in order.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.EventLogEntry value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(8);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LogName, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Source, options);
          // EventId is an int written directly, without the resolver, and never nil.
          writer.Write(value.EventId);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Level, options);
          formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.TimeCreated, options);
          // Message goes through the string formatter, so a null message is written as nil even
          // though the property is typed non-nullable.
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
          // Count is an int and RecordId a long, both written directly, so neither slot can be
          // nil.
          writer.Write(value.Count);
          writer.Write(value.RecordId);
      }

      /// <summary>
      /// Reads the entry's slots in order; the three integer slots are read with fixed-width reads
      /// that match the types written by Serialize.
      /// </summary>
      public global::WindowsMonitor.Contracts.EventLogEntry Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level; inside a summary this stacks on the levels already taken by
          // the summary and its list.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a three-element array sets LogName, Source and EventId and leaves the other
          // five properties as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.EventLogEntry();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.LogName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Source = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      // Slot 2 is read as Int32 to match the int written for EventId; a stored
                      // integer outside the int range makes the read fail.
                      result.EventId = reader.ReadInt32();
                      break;
                  case 3:
                      result.Level = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      result.TimeCreated = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      result.Message = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      // Count is read the same way as EventId and has the same int range limit.
                      result.Count = reader.ReadInt32();
                      break;
                  case 7:
                      // RecordId is read as a 64-bit integer, matching its long write.
                      result.RecordId = reader.ReadInt64();
                      break;
                  default:
                      // Positions past the eight known slots are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps an EventLogSummary to three slots: the critical count, the error count and then the list
  /// of entries, whose elements are handled by EventLogEntryFormatter through the list formatter
  /// the resolver supplies.
  /// </summary>
  internal sealed class EventLogSummaryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.EventLogSummary>
  {

      /// <summary>
      /// Writes nil for a null summary; otherwise it writes the two counts and the entry list.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.EventLogSummary value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(3);
          // Both counts are ints written directly and stored as given; nothing here derives them
          // from the entries or checks them against Entries.
          writer.Write(value.CriticalCount);
          writer.Write(value.ErrorCount);
          // The list formatter writes nil for a null list; otherwise it writes an inner array with
          // one eight-slot EventLogEntry array per element.
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.EventLogEntry>>().Serialize(ref writer, value.Entries, options);
      }

      /// <summary>
      /// Reads the counts and then the entry list; a short array leaves the later properties as
      /// constructed.
      /// </summary>
      public global::WindowsMonitor.Contracts.EventLogSummary Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for the summary; each entry's own formatter adds another while
          // that entry is being read.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.EventLogSummary();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      // Counts are read as Int32 to match the ints Serialize wrote.
                      result.CriticalCount = reader.ReadInt32();
                      break;
                  case 1:
                      result.ErrorCount = reader.ReadInt32();
                      break;
                  case 2:
                      // The List<EventLogEntry> type is one the resolver maps to a ListFormatter,
                      // which reads an inner array and calls the entry formatter once per element.
                      result.Entries = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.EventLogEntry>>().Deserialize(ref reader, options);
                      break;
                  default:
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps HostInfo to eleven slots: three required OS strings followed by eight optional values,
  /// ending with a nested ShutdownInfo.
  /// </summary>
  internal sealed class HostInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.HostInfo>
  {

      /// <summary>
      /// Writes nil for a null HostInfo; otherwise it writes all eleven slots, with every optional
      /// value going through the resolver so that it can be nil.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.HostInfo value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(11);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OsName, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OsVersion, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OsBuild, options);
          // LastBootTime, RebootPending and LogicalProcessorCount are Nullable value types, so
          // each one writes nil when absent instead of a default such as false or zero.
          formatterResolver.GetFormatterWithVerify<System.DateTime?>().Serialize(ref writer, value.LastBootTime, options);
          formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.RebootPending, options);
          // The ? on the list type is only a compile-time annotation; the same list formatter
          // handles it and writes nil for a null list.
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>?>().Serialize(ref writer, value.RebootPendingReasons, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.AgentVersion, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.CpuModel, options);
          formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.LogicalProcessorCount, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Domain, options);
          // LastShutdown is handed to the ShutdownInfo formatter, which writes nil for null or its
          // own six-slot array, nested inside this one.
          formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.ShutdownInfo?>().Serialize(ref writer, value.LastShutdown, options);
      }

      /// <summary>
      /// Reads up to eleven slots and returns null when the whole value is nil.
      /// </summary>
      public global::WindowsMonitor.Contracts.HostInfo Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level; when the nested ShutdownInfo is read it adds another.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a ten-element array stops before slot 10, so LastShutdown keeps its
          // constructed value while the ten earlier properties are filled.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.HostInfo();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.OsName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.OsVersion = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.OsBuild = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      result.LastBootTime = formatterResolver.GetFormatterWithVerify<System.DateTime?>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      // RebootPending reads back as null, true or false, keeping the three states
                      // that Serialize wrote.
                      result.RebootPending = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      result.RebootPendingReasons = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>?>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      result.AgentVersion = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      result.CpuModel = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 8:
                      result.LogicalProcessorCount = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                      break;
                  case 9:
                      result.Domain = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 10:
                      // The nested formatter does its own depth step and decrement, and it returns
                      // null when this slot holds nil.
                      result.LastShutdown = formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.ShutdownInfo?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Positions past slot 10 are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a NetworkAdapterMetrics to eight slots: the adapter name, two current throughput doubles
  /// that are always present, two optional peaks and three optional long counters.
  /// </summary>
  internal sealed class NetworkAdapterMetricsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.NetworkAdapterMetrics>
  {

      /// <summary>
      /// Writes nil for a null adapter; otherwise it writes the eight slots in order.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.NetworkAdapterMetrics value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(8);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
          // The current receive and send rates are plain doubles, written as float64 values that
          // are never nil.
          writer.Write(value.BytesReceivedPerSecond);
          writer.Write(value.BytesSentPerSecond);
          // The peaks are Nullable<double>, so a missing peak is written as nil rather than zero.
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BytesReceivedPerSecondPeak, options);
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BytesSentPerSecondPeak, options);
          // Link speed, errors and discards are Nullable<long>: nil when unknown, otherwise an
          // integer in the smallest encoding that fits.
          formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.LinkSpeedBitsPerSecond, options);
          formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.Errors, options);
          formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.Discards, options);
      }

      /// <summary>
      /// Reads up to eight slots; the two current rates must be numbers, and the other optional
      /// slots accept nil.
      /// </summary>
      public global::WindowsMonitor.Contracts.NetworkAdapterMetrics Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for this adapter, checked against the limit in options.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a three-element array sets Name and both current rates and leaves the peaks
          // and counters as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.NetworkAdapterMetrics();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      // Slots 1 and 2 are read directly as doubles, matching their direct writes,
                      // and cannot be nil.
                      result.BytesReceivedPerSecond = reader.ReadDouble();
                      break;
                  case 2:
                      result.BytesSentPerSecond = reader.ReadDouble();
                      break;
                  case 3:
                      result.BytesReceivedPerSecondPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      result.BytesSentPerSecondPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      // Each counter reads back as null when its slot holds nil.
                      result.LinkSpeedBitsPerSecond = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      result.Errors = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      result.Discards = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Unknown trailing slots are skipped.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a ProcessInfo to four slots: the name plus three required numbers, an int process id, a
  /// double CPU percent and a long working-set size; none of the numbers can be nil.
  /// </summary>
  internal sealed class ProcessInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.ProcessInfo>
  {

      /// <summary>
      /// Writes nil for a null process; otherwise it writes the name through the resolver and the
      /// three numbers directly.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.ProcessInfo value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(4);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
          writer.Write(value.ProcessId);
          writer.Write(value.CpuPercent);
          // WorkingSetBytes goes out as a long in the shortest integer encoding that fits.
          writer.Write(value.WorkingSetBytes);
      }

      /// <summary>
      /// Reads the four slots with reads that match the types Serialize wrote.
      /// </summary>
      public global::WindowsMonitor.Contracts.ProcessInfo Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for this process entry.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a six-element array from a sender with two extra slots fills all four
          // properties and sends slots 4 and 5 to the default branch.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.ProcessInfo();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      // ProcessId is read as Int32, matching its int write; a stored integer
                      // outside the int range makes the read fail.
                      result.ProcessId = reader.ReadInt32();
                      break;
                  case 2:
                      result.CpuPercent = reader.ReadDouble();
                      break;
                  case 3:
                      // WorkingSetBytes is read back as a 64-bit integer.
                      result.WorkingSetBytes = reader.ReadInt64();
                      break;
                  default:
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a ServiceStatus to five slots: service name, status, display name and start type as
  /// strings, followed by an optional configured flag.
  /// </summary>
  internal sealed class ServiceStatusFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.ServiceStatus>
  {

      /// <summary>
      /// Writes nil for a null status; otherwise it writes the five slots in order.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.ServiceStatus value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(5);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceName, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Status, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DisplayName, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StartType, options);
          // IsConfigured is a Nullable<bool>, so three states reach the reader: true, false and
          // nil, which comes back as null.
          formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.IsConfigured, options);
      }

      /// <summary>
      /// Reads up to five slots and returns null when the whole value is nil.
      /// </summary>
      public global::WindowsMonitor.Contracts.ServiceStatus Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for this service entry.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a four-element array fills the four strings and leaves IsConfigured as
          // constructed rather than setting it to false.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.ServiceStatus();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.ServiceName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Status = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.DisplayName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      result.StartType = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      result.IsConfigured = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Extra positions are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a ShutdownInfo to six slots: a kind string, an optional time and four optional strings.
  /// HostInfoFormatter places this array in its last slot.
  /// </summary>
  internal sealed class ShutdownInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.ShutdownInfo>
  {

      /// <summary>
      /// Writes nil for a null ShutdownInfo; the HostInfo reader turns that nil back into a null
      /// LastShutdown.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.ShutdownInfo value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(6);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Kind, options);
          // Time is a Nullable<DateTime>, so an unknown shutdown time is written as nil.
          formatterResolver.GetFormatterWithVerify<System.DateTime?>().Serialize(ref writer, value.Time, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.User, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Process, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Reason, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Comment, options);
      }

      /// <summary>
      /// Reads up to six slots; every slot except Kind is optional.
      /// </summary>
      public global::WindowsMonitor.Contracts.ShutdownInfo Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one level beneath the HostInfo level that contains it.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a two-element array sets Kind and Time and leaves User, Process, Reason and
          // Comment as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.ShutdownInfo();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.Kind = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Time = formatterResolver.GetFormatterWithVerify<System.DateTime?>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.User = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      result.Process = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 4:
                      result.Reason = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 5:
                      result.Comment = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Extra positions are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps the top-level SystemMetrics to eighteen slots. Every other formatter in this class is
  /// reachable from it: the disk, service, update, adapter, process, certificate and check lists,
  /// the host info and the event-log summary all nest inside its array.
  /// </summary>
  internal sealed class SystemMetricsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.SystemMetrics>
  {

      /// <summary>
      /// Writes nil for a null snapshot; otherwise it writes the eighteen slots, each nested object
      /// or list becoming an inner array.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.SystemMetrics value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          // Eighteen matches the eighteen writes below; a reader that receives a shorter array
          // fills only the leading slots.
          writer.WriteArrayHeader(18);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MachineName, options);
          formatterResolver.GetFormatterWithVerify<System.DateTime>().Serialize(ref writer, value.Timestamp, options);
          // CPU percent and the two memory figures are written directly as a double and two longs,
          // and are never nil.
          writer.Write(value.CpuUsagePercent);
          writer.Write(value.MemoryUsedBytes);
          writer.Write(value.MemoryTotalBytes);
          // Each list slot goes through a ListFormatter from the resolver, which writes nil for
          // null or an inner array of element arrays; for example, two drives give an array of two
          // thirteen-slot DiskMetrics arrays.
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.DiskMetrics>>().Serialize(ref writer, value.DiskMetrics, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ServiceStatus>>().Serialize(ref writer, value.ServiceStatuses, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.WindowsUpdate>>().Serialize(ref writer, value.WindowsUpdates, options);
          // The peak values are nullable, so a snapshot without peaks writes nil in slots 8 and 9.
          formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.CpuUsagePercentPeak, options);
          formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.MemoryUsedBytesPeak, options);
          // HostInfo and EventLog are single nested objects, each written as nil or as its own
          // array of eleven or three slots.
          formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.HostInfo?>().Serialize(ref writer, value.HostInfo, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.NetworkAdapterMetrics>?>().Serialize(ref writer, value.NetworkAdapters, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ProcessInfo>?>().Serialize(ref writer, value.TopProcesses, options);
          formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.EventLogSummary?>().Serialize(ref writer, value.EventLog, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CertificateInfo>?>().Serialize(ref writer, value.Certificates, options);
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CheckResult>?>().Serialize(ref writer, value.Checks, options);
          // Tags carries no nullable annotation, but it uses the same list formatter, which writes
          // nil for a null list.
          formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.Tags, options);
          // Shutdown here is a plain optional string, separate from the ShutdownInfo object
          // carried inside HostInfo.
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.Shutdown, options);
      }

      /// <summary>
      /// Reads up to eighteen slots; the first five are scalars, and every later slot may contain a
      /// whole nested tree.
      /// </summary>
      public global::WindowsMonitor.Contracts.SystemMetrics Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // This object is one nesting level, and each nested formatter that steps the depth adds
          // its own, so the whole tree under SystemMetrics counts against the one limit in
          // options.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: an eight-element array fills MachineName through WindowsUpdates and leaves
          // slots 8 to 17, from CpuUsagePercentPeak to Shutdown, as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.SystemMetrics();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.MachineName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.Timestamp = formatterResolver.GetFormatterWithVerify<System.DateTime>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      // Slots 2 to 4 are read directly and must be numbers, matching their direct
                      // writes.
                      result.CpuUsagePercent = reader.ReadDouble();
                      break;
                  case 3:
                      result.MemoryUsedBytes = reader.ReadInt64();
                      break;
                  case 4:
                      result.MemoryTotalBytes = reader.ReadInt64();
                      break;
                  case 5:
                      // Reading a list calls the element formatter once per element, so a single
                      // slot can consume many nested arrays from the reader.
                      result.DiskMetrics = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.DiskMetrics>>().Deserialize(ref reader, options);
                      break;
                  case 6:
                      result.ServiceStatuses = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ServiceStatus>>().Deserialize(ref reader, options);
                      break;
                  case 7:
                      result.WindowsUpdates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.WindowsUpdate>>().Deserialize(ref reader, options);
                      break;
                  case 8:
                      result.CpuUsagePercentPeak = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                      break;
                  case 9:
                      result.MemoryUsedBytesPeak = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                      break;
                  case 10:
                      // Returns null when the slot holds nil; otherwise HostInfoFormatter reads
                      // its eleven slots, including the nested ShutdownInfo.
                      result.HostInfo = formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.HostInfo?>().Deserialize(ref reader, options);
                      break;
                  case 11:
                      result.NetworkAdapters = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.NetworkAdapterMetrics>?>().Deserialize(ref reader, options);
                      break;
                  case 12:
                      result.TopProcesses = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.ProcessInfo>?>().Deserialize(ref reader, options);
                      break;
                  case 13:
                      // The summary formatter reads the counts and then every entry before control
                      // returns here for slot 14.
                      result.EventLog = formatterResolver.GetFormatterWithVerify<global::WindowsMonitor.Contracts.EventLogSummary?>().Deserialize(ref reader, options);
                      break;
                  case 14:
                      result.Certificates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CertificateInfo>?>().Deserialize(ref reader, options);
                      break;
                  case 15:
                      result.Checks = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::WindowsMonitor.Contracts.CheckResult>?>().Deserialize(ref reader, options);
                      break;
                  case 16:
                      result.Tags = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                      break;
                  case 17:
                      result.Shutdown = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Positions past slot 17 are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  /// <summary>
  /// Maps a WindowsUpdate to four string slots, and only KbArticleId is annotated nullable. All
  /// four use the same string formatter, so any of them carries a null as nil.
  /// </summary>
  internal sealed class WindowsUpdateFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::WindowsMonitor.Contracts.WindowsUpdate>
  {

      /// <summary>
      /// Writes nil for a null update; otherwise it writes the four strings in slot order.
      /// </summary>
      public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::WindowsMonitor.Contracts.WindowsUpdate value, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (value == null)
          {
              writer.WriteNil();
              return;
          }

          global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
          writer.WriteArrayHeader(4);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UpdateId, options);
          formatterResolver.GetFormatterWithVerify<string?>().Serialize(ref writer, value.KbArticleId, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Title, options);
          formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Severity, options);
      }

      /// <summary>
      /// Reads up to four string slots; any of them can come back null when it holds nil.
      /// </summary>
      public global::WindowsMonitor.Contracts.WindowsUpdate Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
      {
          if (reader.TryReadNil())
          {
              return null!;
          }

          // Adds one nesting level for this update entry, which normally sits inside the update
          // list of SystemMetrics.
          options.Security.DepthStep(ref reader);
          var formatterResolver = options.Resolver;
          // Example: a two-element array sets UpdateId and KbArticleId and leaves Title and
          // Severity as constructed.
          var length = reader.ReadArrayHeader();
          var result = new global::WindowsMonitor.Contracts.WindowsUpdate();

          for (int i = 0; i < length; i++)
          {
              switch (i)
              {
                  case 0:
                      result.UpdateId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 1:
                      result.KbArticleId = formatterResolver.GetFormatterWithVerify<string?>().Deserialize(ref reader, options);
                      break;
                  case 2:
                      result.Title = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  case 3:
                      result.Severity = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                      break;
                  default:
                      // Extra positions are skipped whole.
                      reader.Skip();
                      break;
              }
          }
          reader.Depth--;
          return result;
      }
  }

  }
  }
  }
}
#pragma warning restore 618
