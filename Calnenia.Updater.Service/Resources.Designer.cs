namespace Calnenia.Updater.Service {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Calnenia.Updater.Service.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Das Repository wird nicht manuell veröffentlicht.
        /// </summary>
        internal static string sModeIsNotManual {
            get {
                return ResourceManager.GetString("sModeIsNotManual");
            }
        }
    }
}
