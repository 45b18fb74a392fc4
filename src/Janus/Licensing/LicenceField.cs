namespace Janus.Licensing
{
    /// <summary>
    /// Keys of the fields of a decoded licence
    /// </summary>
    internal enum LicenceField : ushort
    {
        /// <summary>
        /// The values mirror the LicenceScheme key constants, so a decoded key can be cast straight
        /// to this enum.
        /// </summary>
        VERSION = LicenceScheme.KEY_TYPE_VERSION,
        /// <summary>
        /// The MAC address of the control system the licence was made for
        /// </summary>
        ID = LicenceScheme.KEY_TYPE_MACADDR,
        USE_TYPE = LicenceScheme.KEY_TYPE_LICENCE_TYPE,
        /// <summary>
        /// The licence's content field, holding the MAC address it allows; no KEY_TYPE_ constant names it
        /// </summary>
        CONTENT_MAC = 0x000C,
    }
}
