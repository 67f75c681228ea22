namespace MelveVo.Plugin.Tax.StripeTax
{
    /// <summary>
    /// Represents the state of the plugin's licence, as the licence server grants it
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Not asked yet
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// A granted trial
        /// </summary>
        Trial = 1,

        /// <summary>
        /// A granted licence
        /// </summary>
        Licensed = 2,

        /// <summary>
        /// The trial is not granted (or over)
        /// </summary>
        TrialExpired = 3,

        /// <summary>
        /// The licence is not granted (or over)
        /// </summary>
        Expired = 4
    }
}
