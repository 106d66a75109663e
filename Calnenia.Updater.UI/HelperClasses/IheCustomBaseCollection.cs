namespace Calnenia.Updater.UI.HelperClasses
{
    /// <summary>
    /// Lets a row report its property changes to the collection that owns it.
    /// </summary>
    public interface IheCustomBaseCollection
    {
        void OnPropertyChanged(heCustomBaseObject sender, string propertyName, object oldValue);
    }
}
