/*
 * Base IDataErrorInfo for wizard objects. The indexer hands each column name to GetColumnError,
 * and Error gathers the messages of every public property by reflection.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text;

namespace Calnenia.Updater.UI.HelperClasses
{
    internal class WizardObject : IDataErrorInfo
    {
		public string this[string columnName] => GetColumnError(columnName);

        public string Error => GetError();

        protected virtual string GetColumnError(string columnName)
        {
            return null;
        }

        protected virtual string GetError()
        {
            // The list includes the indexer and Error itself. Their names go to GetColumnError
            // rather than back into Error, so there is no recursion.
            PropertyInfo[] properties = GetType().GetProperties();
            StringBuilder strBuilder = new StringBuilder();

            foreach (PropertyInfo prop in properties)
            {
                if (!string.IsNullOrEmpty(this[prop.Name]))
                {
                    strBuilder.AppendLine(this[prop.Name]);
                }
            }
            // One message per line, and an empty string rather than null when nothing fails.
            return strBuilder.ToString();
        }
    }
}
