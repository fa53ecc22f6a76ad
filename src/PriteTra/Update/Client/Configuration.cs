using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Protect_System;
using ResourceMessages;
using UpdateContracts;
using FileReplaceActions;
using FileDeleteActions;
using SqlScriptActions;
using XmlPatching;

namespace PriteTra.Update.Client
{
    /// <summary>
    /// Defines the configuration for updater client.
    /// </summary>
    public sealed class Configuration : IConfigurationSectionHandler
    {
        /// <summary>
        /// 131072 = 128 × 1024 bytes, used when ChunkSize is missing or empty.
        /// </summary>
        private const int DefaultChunkSize = 131072;

        static Configuration()
        {
            // These defaults are set before GetSection because Create may overwrite them. Setting
            // them afterwards would discard configured values.
            _cultureInfo = Thread.CurrentThread.CurrentCulture;
            _chunkSize = DefaultChunkSize;
            // Forces the execution of Create to load the configuration.
            ConfigurationManager.GetSection("updater");
        }

        /// <summary>
        /// The built-in handlers are registered before the configured ones, so a provider entry
        /// that reuses one of these names makes Add throw.
        /// </summary>
        private static void IncludeDefaultProviders()
        {
            _providers.Add(StringTable.Get(1), new FileReplaceHandler());
            _providers.Add(StringTable.Get(2), new FileDeleteHandler());
            _providers.Add(StringTable.Get(3), new SqlScriptHandler());
            _providers.Add(StringTable.Get(4), new XmlPatcher());
        }

        #region IConfigurationSectionHandler Members
        /// <summary>
        /// Create a configuration section handler.
        /// </summary>
        /// <param name="parent">Parent object.</param>
        /// <param name="configContext">Configuration context object.</param>
        /// <param name="section">Section XML node.</param>
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlNodeList children = section.SelectNodes("add");
            Hashtable table = new Hashtable(children.Count);

            // A repeated key makes Hashtable.Add throw.
            foreach (XmlElement item in children)
                table.Add(item.GetAttribute("key"), item.GetAttribute("value"));

            // Relative paths are resolved against the entry assembly's folder, not the current
            // directory.
            string baseDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _executablesPath = Path.Combine(baseDir, (string) table["ExecutablePath"]);
            // The executables folder must already exist, while the scripts folder at 208 is
            // created when missing.
            if ( null == _executablesPath || _executablesPath == string.Empty || !Directory.Exists(_executablesPath) )
                throw new ConfigurationErrorsException(LocalizedText.ExecutablePathInvalidText());

            // If the backup path exits, takes it.
            if (table.Contains("BackupPath")) _backupPath = Path.Combine(_executablesPath, (string)table["BackupPath"]);

            _scriptsPath = Path.Combine(baseDir, (string) table["ScriptsPath"]);
            if ( null == _scriptsPath || _scriptsPath == string.Empty )
                throw new ConfigurationErrorsException(LocalizedText.ScriptsPathMissingText());
            if (!Directory.Exists(_scriptsPath))
                Directory.CreateDirectory(_scriptsPath);

            // This is parsed before the configured Culture is applied, so it uses the culture
            // captured in the static constructor. A non-numeric value throws FormatException.
            string chunkSize = (string)table["ChunkSize"];
            if (null != chunkSize && chunkSize != string.Empty)
                _chunkSize = Int32.Parse(chunkSize);

            // These values are not checked and stay null when their keys are absent.
            _dataBaseConnection = (string) table["DataBaseConnection"];
            _symbolsPath = (string) table["SymbolsPath"];
            _temporalPath = (string) table["TemporalPath"];
            
            // The table is rebuilt on every Create call, which drops providers from an earlier
            // call.
            _providers = new Dictionary<string, IXmlUpdater>();
            IncludeDefaultProviders();

            children = section.SelectNodes("provider");
            foreach (XmlElement item in children)
            {
                string path = item.GetAttribute("type");

                // Type.GetType returns null when the type cannot be found. Types outside mscorlib
                // and the calling assembly need an assembly-qualified name.
                Type providerType = Type.GetType(path);
                if (null == providerType)
                    throw new ConfigurationErrorsException(string.Format(LocalizedText.ProviderNotFoundText(), path));

                // It's not necessary to check the cast because everybody that
                // have an provider attribute must implement the IXmlUpdater interface.
                IXmlUpdater provider = (IXmlUpdater) Activator.CreateInstance(providerType);
                _providers.Add(item.GetAttribute("name"), provider);
            }

            if (table.Contains("Culture"))
            {
                string culture = (string) table["Culture"];
                // An empty Culture keeps the startup culture. A neutral name is widened, for
                // example "es" becomes es-ES.
                if (!string.IsNullOrEmpty(culture))
                {
                    SetCulture(CultureInfo.CreateSpecificCulture(culture));
                    Thread.CurrentThread.CurrentCulture = GetCulture();
                    Thread.CurrentThread.CurrentUICulture = GetCulture();
                }
            }

            // All settings are kept in static fields, so no section object is returned.
            return null;
        }
        #endregion

        /// <summary>
        /// Gets an instance of the requested applier.
        /// </summary>
        /// <param name="type">Concrete applier type.</param>
        public static IXmlUpdater GetAction(string type)
        {
            // An unknown type yields null instead of throwing.
            return _providers.ContainsKey(type) ? _providers[type] : null;
        }

        /// <summary>
        /// Gets the backup path, the program that is started after the update.
        /// </summary>
        public static string GetRestartPath()
        {
            return _backupPath;
        }

        /// <summary>
        /// Gets the executables path.
        /// </summary>
        public static string GetUpdateFolder()
        {
            return _executablesPath;
        }

        /// <summary>
        /// Gets the server's conexion string.
        /// </summary>
        /// <remarks>
        /// Should be used by updater providers to execute a sql query
        /// that updates the database.
        /// </remarks>
        public static string GetConnectionString()
        {
            return _dataBaseConnection;
        }

        /// <summary>
		/// Get the messages culture.
		/// </summary>
        /// <remarks>
        /// The culture of the messages that client shows., not the globalization of each text.
        /// </remarks>
        public static CultureInfo GetCulture()
        {
            return _cultureInfo;
        }

        /// <summary>
        /// Sets the messages culture.
        /// </summary>
        public static void SetCulture(CultureInfo value)
        {
            _cultureInfo = value;
        }

        /// <summary>
        /// Gets the transmition buffer size for download files.
        /// </summary>
        public static int GetBufferSize()
        {
            return _chunkSize;
        }

        /// <summary>
        /// Gets the temporal path.
        /// </summary>
        public static string GetServiceUrl()
        {
            return _temporalPath;
        }

        /// <summary>
        /// Gets the scripts path, the cache folder that holds the package.
        /// </summary>
        public static string GetCacheFolder()
        {
            return _scriptsPath;
        }

        /// <summary>
        /// Gets symbols path
        /// </summary>
        public static string GetProductName()
        {
            return _symbolsPath;
        }

        #region Fields
        private static string _backupPath;
        private static string _executablesPath;
        private static string _dataBaseConnection;
        private static CultureInfo _cultureInfo;
        private static int _chunkSize;
        private static string _temporalPath;
        private static string _scriptsPath;
        private static Dictionary<string, IXmlUpdater> _providers;
        private static string _symbolsPath;
        #endregion
    }
}
