/*
 * Wizard data for a repository in which only Alias and ProductName are required, each rejected
 * when null or empty. SourcePath, Mode, LicenseKey, IsCustomProj and FilePaths are held without
 * validation, so Error never mentions them.
 */
using Calnenia.Updater.Libs.Applications;

namespace Calnenia.Updater.UI.HelperClasses
{
    internal class WizRepositoryInfo : WizardObject
    {
        public string Alias { get; set; }
        public string ProductName { get; set; }
        public string SourcePath { get; set; }
        public SetupRepository.ModeEnum Mode { get; set; }
        public string LicenseKey { get; set; }
        public bool IsCustomProj { get; set; }
        public string[] FilePaths { get; set; }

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
            }
            return null;
        }
    }
}
