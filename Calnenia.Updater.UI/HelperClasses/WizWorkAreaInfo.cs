/*
 * Wizard data for a work area in which Alias, ProductName, Version and URI are each required and
 * are rejected when null or empty. Origin and ID are not checked.
 */
using Calnenia.Updater.Libs.Configuration;
using System;

namespace Calnenia.Updater.UI.HelperClasses
{
    internal class WizWorkAreaInfo : WizardObject
    {
        /// <summary>
        /// Each instance gets its own GUID string when it is constructed; the public setter can
        /// replace it.
        /// </summary>
        public string ID { get; set; } = Guid.NewGuid().ToString();
        public WorkArea.OriginEnum Origin { get; set; }
        public string Alias { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string URI { get; set; }

        protected override string GetColumnError(string columnName)
        {
            switch (columnName)
            {
                case nameof(Alias):
                    if (string.IsNullOrEmpty(Alias))
                        return Resources.sRequired;
                    break;
                case nameof(ProductName):
                    if (string.IsNullOrEmpty(ProductName))
                        return Resources.sRequired;
                    break;
                case nameof(Version):
                    if (string.IsNullOrEmpty(Version))
                        return Resources.sRequired;
                    break;
                case nameof(URI):
                    if (string.IsNullOrEmpty(URI))
                        return Resources.sRequired;
                    break;
            }
            return null;
        }
    }
}
