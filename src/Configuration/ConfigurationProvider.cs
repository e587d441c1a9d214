using System.Configuration;

namespace Dravora.Configuration
{
    /// <summary>
    /// The running program's configuration, read from its .config file.
    /// </summary>
    public sealed class ConfigurationProvider
    {
        private static readonly ConfigurationProvider _instance = new ConfigurationProvider();

        public static ConfigurationProvider Instance { get { return _instance; } }

        /// <summary>
        /// Begins with the machine-level LocalSqlServer entry unless the file's connectionStrings
        /// section starts with a clear element.
        /// </summary>
        public ConnectionStringSettingsCollection ConnectionStrings { get { return ConfigurationManager.ConnectionStrings; } }
    }
}
