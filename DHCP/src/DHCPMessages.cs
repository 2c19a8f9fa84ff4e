namespace DHCP
{
    #region Enumerations and Constants

    /// <summary>
    /// The MessageType - can be Request (1) or Reply (2). Specifies the general type of Message.
    /// </summary>
    public enum MessageType : byte
    {
        /// <summary>
        /// These values match the one-byte op field of a BOOTP/DHCP packet, so casting the raw byte
        /// maps directly.
        /// </summary>
        BootRequest = 1,
        BootReply = 2
    }

    /// <summary>
    /// A subset of the DHCP and BOOTP messages.
    /// </summary>
    public enum DHCPMsgType : int
    {
        /// <summary>
        /// Values 1 to 8 follow the standard DHCP message-type option codes, so they must not be
        /// renumbered.
        /// </summary>
        DHCPDiscover = 1,
        DHCPOffer = 2,
        DHCPRequest = 3,
        DHCPDecline = 4,
        DHCPAck = 5,
        DHCPNak = 6,
        DHCPRelease = 7,
        DHCPInform = 8,
        /// <summary>
        /// The value 201 lies outside the standard code range, so it cannot collide with a real
        /// message type.
        /// </summary>
        BOOTPRequest = 201,
        BOOTPReply = 202,
        Unknown = 9
    }

    /// <summary>
    /// The standard DHCP option codes that this server reads or writes.
    /// </summary>
    public enum OptionType : byte
    {
        Pad = 0,
        SubnetMask = 1,
        Router = 3,
        DomainNameServer = 6,
        NetworkTimeProtocolServers = 42,
        RequestedIPAddress = 50,
        DHCPMessageType = 53,
        DHCPServerIdentifier = 54,
        EndOfOptions = 255
    }

    public static class DHCPConstants
    {
        /// <summary>
        /// The bytes 99 130 83 99 that start the options field.
        /// </summary>
        public const uint DHCPMagicCookie = 0x63825363;
        public const int MillisecondsBetweenRecordTimerExecution = 1000;
        public const int SecondsToTimeoutRecord = 300;
    }

    public class DHCPUDPServices
    {
    }
    #endregion
}
