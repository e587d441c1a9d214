/*
 * Finds a configured connection string by a name suffix and exposes its name, provider and text,
 * optionally decrypting the text. The constructor fixes the matched entry name once. Each property
 * then reads that entry from the configuration provider on every access, so nothing is cached.
 * ToString and the implicit string conversion both return the ConnectionString property.
 */
using Dravora.Configuration;
using Dravora.Core.Security;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Dravora.Data {
    public class DbConnectionString {
        #region Fields
        private string _connectionStringName;
        private readonly bool _decrypt;
        #endregion

        #region Constructors
        /// <summary>
        /// Throws for a null or empty name. A non-empty name that matches no entry leaves the
        /// stored name null.
        /// </summary>
        public DbConnectionString(string connectionStringName, bool decrypt = false) {
            if(String.IsNullOrEmpty(connectionStringName)) {
                throw new ArgumentNullException("connectionStringName");
            }

            ParseConnectionStringName(connectionStringName);

            _decrypt = decrypt;
        }
        #endregion

        #region Properties
        public string Name {
            get { return _connectionStringName; }
        }

        public string ProviderName {
            get { return ConfigurationProvider.Instance.ConnectionStrings[_connectionStringName].ProviderName; }
        }

        public string ConnectionString {
            get {
                return _decrypt ? DecryptConnectionString(ConfigurationProvider.Instance.ConnectionStrings[_connectionStringName].ConnectionString) :
                    ConfigurationProvider.Instance.ConnectionStrings[_connectionStringName].ConnectionString;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A null argument makes the ToString call throw.
        /// </summary>
        public static implicit operator string(DbConnectionString cs) {
            return cs.ToString();
        }

        public override string ToString() {
            return ConnectionString;
        }

        private void ParseConnectionStringName(string connectionStringName) {
            // Matching uses EndsWith, so "Main" matches both "Main" and "ReportMain". With several
            // matches, the last one in configuration order wins.
            foreach(var css in ConfigurationProvider.Instance.ConnectionStrings.Cast<System.Configuration.ConnectionStringSettings>().Where(css => css.Name.EndsWith(connectionStringName))) {
                _connectionStringName = css.Name;
            }
        }

        private static string DecryptConnectionString(string connectionString) {
            var cryptography = new SymmetricCryptography<RC2CryptoServiceProvider>(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            return cryptography.Decrypt(connectionString);
        }
        #endregion
    }
}
