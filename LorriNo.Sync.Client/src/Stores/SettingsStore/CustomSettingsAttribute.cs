using System;

namespace LorriNo.Sync.Client.Stores.SettingsStore
{
    /// <summary>
    /// Defines metadata settings for an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CustomSettingsAttribute : Attribute
    {
        /// <summary>
        /// Used when FilePath is never set; the store applies the same name when the attribute is
        /// absent.
        /// </summary>
        private string settingsFilePath = "appsettings.json";

        /// <summary>
        /// Gets or sets the name of the file containing the store value.
        /// </summary>
        public string FilePath
        {
            get { return settingsFilePath; }
            set { settingsFilePath = value; }
        }

        /// <summary>
        /// Gets or sets the key for the stored value.
        /// </summary>
        /// <value>The key for the stored value.</value>
        public string SettingsKey { get; set; }

        /// <summary>
        ///  Gets or sets the default value to retur if the value is not stored.
        /// </summary>
        /// <value>The default value.</value>
        public string DefaultValue { get; set; }
    }
}
