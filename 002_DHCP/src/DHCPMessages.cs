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
        Unknown = 9
    }
    #endregion
}
