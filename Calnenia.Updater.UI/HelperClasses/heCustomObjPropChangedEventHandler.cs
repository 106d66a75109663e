namespace Calnenia.Updater.UI.HelperClasses
{
    /// <summary>
    /// Raised by a root collection when one of its rows changes a property. The sender is the row.
    /// </summary>
    public delegate void heCustomObjPropChangedEventHandler(object sender, heCustomObjPropChangedEventArgs e);
}
