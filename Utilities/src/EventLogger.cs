/*
 * Holds console logging: EventLogger filters events by a minimum level and writes one formatted
 * line for each event it keeps, NotificationReceiverIP holds one shared writer that can be
 * replaced, and EventLogMessage is a fixed set of numbered message templates. An EventLogger gets
 * its writer only from its constructor, with standard output when none is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Utilities
{
    /// <summary>
    /// Writes each event at or above LogEventThreshold as one line: time, logger name, level and text.
    /// </summary>
    public class EventLogger
    {
        /// <summary>
        /// Either the plain name or "name/source".
        /// </summary>
        readonly string name;
        readonly TextWriter writer;

        public LogEventThresholdType LogEventThreshold { get; set; }

        public string MachineIP
        {
            get
            {
                try
                {
                    IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    return (address ?? IPAddress.Loopback).ToString();
                }
                catch (SocketException)
                {
                    return IPAddress.Loopback.ToString();
                }
            }
        }

        public EventLogger(string name) : this(name, null, null, LogEventThresholdType.Info)
        {
        }

        /// <summary>
        /// With name "DHCP" and source "eth0", lines are tagged "DHCP/eth0". A null writer means
        /// standard output.
        /// </summary>
        public EventLogger(string name, string source, TextWriter notification, LogEventThresholdType threshold)
        {
            this.name = string.IsNullOrEmpty(source) ? name : name + "/" + source;
            writer = notification ?? Console.Out;
            LogEventThreshold = threshold;
        }

        /// <summary>
        /// A notice at LowThresholdValue is logged at Info, one at HighThresholdValue at Verbose.
        /// </summary>
        public void ThresholdNotice(string text, LogEventThreshold threshold)
        {
            // Any threshold other than HighThresholdValue is logged at Info.
            Write(threshold == Utilities.LogEventThreshold.HighThresholdValue ? LogEventThresholdType.Verbose : LogEventThresholdType.Info, text);
        }

        public void ThresholdInformation(string text, LogEventThreshold threshold)
        {
            ThresholdNotice(text, threshold);
        }

        public void AddEvent(string message, int eventID, LogEventSevereLevelType severeLevel)
        {
            // The severity is mapped to the level of the same name, so each severity name must
            // exist in LogEventThresholdType, or Enum.Parse throws. The text becomes e.g. "1000:
            // DHCP server started on …", which is the form the tests search for.
            Write((LogEventThresholdType)Enum.Parse(typeof(LogEventThresholdType), severeLevel.ToString()), eventID + ": " + message);
        }

        void Write(LogEventThresholdType level, string text)
        {
            // The comparison uses the enums' underlying values, so the threshold acts as a minimum
            // only while the levels are declared in rising order of importance. A kept line reads
            // e.g. "14:05:09 DHCP Info text".
            if (level >= LogEventThreshold)
                writer.WriteLine("{0:HH:mm:ss} {1} {2} {3}", DateTime.Now, name, level, text);
        }
    }

    /// <summary>
    /// The receiver that loggers hand their events to; standard output unless set otherwise.
    /// </summary>
    public class NotificationReceiverIP
    {
        /// <summary>
        /// One process-wide instance; whatever sets Notification changes it for every reader of
        /// this instance.
        /// </summary>
        public static readonly NotificationReceiverIP NotificationReceiverInstance = new NotificationReceiverIP();

        public TextWriter Notification { get; set; } = Console.Out;
    }

    public class EventLogMessage
    {
        /// <summary>
        /// Templates with numbered placeholders filled at the call site; the IDs 1000 to 1006 are
        /// distinct.
        /// </summary>
        public static readonly EventLogMessage DHCPServerStarted = new EventLogMessage(1000, "DHCP server started on {0}");
        public static readonly EventLogMessage DHCPServerStopped = new EventLogMessage(1001, "DHCP server stopped on {0}");
        public static readonly EventLogMessage FailedToSaveSettings = new EventLogMessage(1002, "DHCP server on {0} failed to save its settings");
        public static readonly EventLogMessage DHCPLog = new EventLogMessage(1003, "DHCP server on {0}: {1} from {2}, assigned IP {3}, client IP {4}");
        public static readonly EventLogMessage DHCPEncodeLengthIssue = new EventLogMessage(1004, "DHCP server on {0} sent fewer bytes than the reply holds");
        public static readonly EventLogMessage DHCPFatalError = new EventLogMessage(1005, "DHCP server on {0} fatal error: {1}");
        public static readonly EventLogMessage DHCPException = new EventLogMessage(1006, "DHCP server exception");

        public int EventID { get; }
        public string Message { get; }

        /// <summary>
        /// A private constructor keeps the set to these static fields.
        /// </summary>
        EventLogMessage(int eventID, string message)
        {
            EventID = eventID;
            Message = message;
        }
    }
}
