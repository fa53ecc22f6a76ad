/*
 * Looks up localized message texts from the LocalizedText resources through one shared
 * ResourceManager. Each accessor takes its resource key from StringTable, so
 * StringTable.LoadStrings must have run before any text is read, and every lookup uses the culture
 * held in Culture.
 */
namespace ResourceMessages {
    
    
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class LocalizedText {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal LocalizedText() {
        }
        
        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager Manager {
            get {
                // No lock guards this check, so concurrent first calls may each build a manager;
                // the last assignment is the one kept.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded .resources name in this class's
                    // assembly, or lookups throw MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ResourceMessages.LocalizedText", typeof(LocalizedText).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Accessors read the field at call time, so a change affects only later lookups.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // Null by default; ResourceManager.GetString treats a null culture as the current
                // UI culture, so setting this overrides the thread's culture for every accessor.
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Keys are not literals: the index picks a string from StringTable, and GetString returns
        /// null when no resource of that name exists.
        /// </summary>
        internal static string ProviderNotFoundText() {
            return Manager.GetString(Protect_System.StringTable.Get(45), resourceCulture);
        }
        
        internal static string ExecutablePathInvalidText() {
            return Manager.GetString(Protect_System.StringTable.Get(46), resourceCulture);
        }
        
        internal static string ScriptsPathMissingText() {
            return Manager.GetString(Protect_System.StringTable.Get(47), resourceCulture);
        }
        
        internal static string ResourceText04() {
            return Manager.GetString(Protect_System.StringTable.Get(48), resourceCulture);
        }
        
        internal static string UpdateFailedText() {
            return Manager.GetString(Protect_System.StringTable.Get(49), resourceCulture);
        }
        
        internal static string ErrorTraceText() {
            return Manager.GetString(Protect_System.StringTable.Get(50), resourceCulture);
        }
        
        internal static string ExecuteAfterCopyText() {
            // Unlike its neighbours, which use table entries 45 to 59, this key comes from entry
            // 19.
            return Manager.GetString(Protect_System.StringTable.Get(19), resourceCulture);
        }
        
        internal static string ResourceText08() {
            return Manager.GetString(Protect_System.StringTable.Get(51), resourceCulture);
        }
        
        internal static string ApplyingText() {
            return Manager.GetString(Protect_System.StringTable.Get(52), resourceCulture);
        }
        
        internal static string CloseProductText() {
            return Manager.GetString(Protect_System.StringTable.Get(53), resourceCulture);
        }
        
        internal static string DownloadingText() {
            return Manager.GetString(Protect_System.StringTable.Get(54), resourceCulture);
        }
        
        internal static string PatchDocumentMissingText() {
            return Manager.GetString(Protect_System.StringTable.Get(55), resourceCulture);
        }

        internal static string NoUpdateText()
        {
            return Manager.GetString(Protect_System.StringTable.Get(56), resourceCulture);
        }

        internal static string WaitingForProductText()
        {
            return Manager.GetString(Protect_System.StringTable.Get(57), resourceCulture);
        }
        
        internal static string PatchNotFoundText() {
            return Manager.GetString(Protect_System.StringTable.Get(58), resourceCulture);
        }
        
        internal static string AttributeMissingText() {
            return Manager.GetString(Protect_System.StringTable.Get(59), resourceCulture);
        }
    }
}
