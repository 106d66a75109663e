/*
 * Extends PropertyChangedEventArgs with the value before the change, which the collection forwards
 * when raising PropertyChanged.
 */
using System.ComponentModel;

namespace Calnenia.Updater.UI.HelperClasses
{
    public class heCustomObjPropChangedEventArgs : PropertyChangedEventArgs
    {
        public heCustomObjPropChangedEventArgs(string propertyName, object oldValue)
            : base(propertyName)
        {
            OldValue = oldValue;
        }
        public object OldValue { get; }
    }
}
