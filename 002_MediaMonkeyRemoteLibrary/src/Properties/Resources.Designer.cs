namespace MMRemote5_Library.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("MMRemote5_Library.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   The helper script injected into MediaMonkey (Resources\MMRemoteHelper.js).
        /// </summary>
        internal static string MMRemoteHelper_min {
            get {
                return ResourceManager.GetString("MMRemoteHelper_min");
            }
        }
    }
}
