/*
 * Pairs a property name with a function that returns an error text for an object. When no function
 * is given, CheckField returns null, meaning no error.
 */
using System;

namespace Calnenia.Updater.UI.HelperClasses
{
    public class heCustomBaseFieldRule
    {
        private Func<heCustomBaseObject, string> _Rule;

        public string PropertyName { get; private set; }

        public heCustomBaseFieldRule(string propertyName, Func<heCustomBaseObject, string> rule)
        {
            PropertyName = propertyName;
            _Rule = rule;
        }

        protected internal string CheckField(heCustomBaseObject obj)
        {
            if (_Rule != null)
            {
                return _Rule(obj);
            }

            return null;
        }
    }
}
