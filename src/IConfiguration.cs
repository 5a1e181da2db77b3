using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.Service
{
    #region IConfiguration

    /// <summary>
    /// Shared configuration plus per-DAS display order and user attributes kept alongside it.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// base class for shared details
        /// </summary>
        /// <value>ConfigData</value>
        ConfigurationData ConfigData { get; set; }

        /// <summary>
        /// Get the "DAS" display order
        /// </summary>
        int GetDASDisplayOrder();

        /// <summary>
        /// Get the channel display order
        /// </summary>
        int[] GetChannelDisplayOrder();

        /// <summary>
        /// Get attribute for the DAS
        /// </summary>
        string GetUserAttribute(SliceUserAttributes attribute);

        /// <summary>
        /// Get user attributes
        /// </summary>
        string[] GetUserAttributes();

        /// <summary>
        /// Set attribute to the DAS
        /// </summary>
        void SetUserAttribute(SliceUserAttributes attribute, string value);

        /// <summary>
        /// Save the display order for this DAS from the software
        /// </summary>
        void SetDASDisplayOrder(int order);

        /// <summary>
        /// Save the current channel display order
        /// </summary>
        void SetChannelDisplayOrder(int[] order);
    }

    #endregion
}
