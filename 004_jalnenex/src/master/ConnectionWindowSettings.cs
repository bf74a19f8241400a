using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using jalnenex.master.Annotations;
using PreviousServer = jalnenex.master.PreviousServer;

namespace jalnenex.master
{
    /// <summary>
    /// Connection settings of the application
    /// </summary>
    [Serializable]
    public class ConnectionWindowSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// List of previous connections
        /// </summary>
        private BindingList<PreviousServer> _previousServers = new BindingList<PreviousServer>();

        /// <summary>
        /// Last connected server name
        /// </summary>
        [OptionalField( VersionAdded = 2 )]
        private string _lastServerName;

        /// <summary>
        /// Full path to the localDb MDF db
        /// </summary>
        [OptionalField( VersionAdded = 2 )]
        private string _localDbFilePath = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + @"\Neetinti Srl\AXXO\MDF\SDR_iDeal_1_2_Starter.mdf";

        /// <summary>
        /// The local server name is built from this file name, so the two stay in step.
        /// </summary>
        static internal string LocalAvailableMdf = @"SDR_iDeal_1_2_Starter.mdf";

        /// <summary>
        /// Local Db server name
        /// </summary>
        public static string LocalServerName = @"(localdb)\" + LocalAvailableMdf;

        /// <summary>
        /// File name, under the settings folder, that these settings are saved to and read from.
        /// </summary>
        public static string SettingsKeyName = "ConnectionWindowSettings.json";

        /// <summary>
        /// Name of the LocalDB instance; LocalServerName is built from it.
        /// </summary>
        public static string SqlLocalInstanceName => LocalAvailableMdf;

        /// <summary>
        /// The database file shipped beside the program, copied to LocalDbFilePath when no local
        /// database file exists.
        /// </summary>
        public static string LocalDatabaseFilePath => LocalAvailableMdfPath();

        /// <summary>
        /// The database file copied for a new database: the one shipped beside the program.
        /// </summary>
        public static string GetEmptyTemplateFilePath() => LocalAvailableMdfPath();

        /// <summary>
        /// Name the local database is attached under; the same name the local server entry uses.
        /// </summary>
        public string LocalDatabaseName => LocalDbFileName();

        /// <summary>
        /// Folder that holds the local database file.
        /// </summary>
        public string LocalDataDirectory => LocalDbFileDirectoryName();

        /// <summary>
        /// The name of the central default server in the previous-servers list. The
        /// JALNENEX_CENTRAL_SERVER environment setting, where set, names the server instead.
        /// </summary>
        public static string CyvenoServerName = Environment.GetEnvironmentVariable( "JALNENEX_CENTRAL_SERVER" ) ?? @"10.30.100.18\SQLCADGEN";


        /// <summary>
        /// Path of the default mdf folder
        /// </summary>
        /// <returns></returns>
        static internal string LocalAvailableMdfPath()
        {//== LocalAvailableMdfPath =============================================
            // This points at the mdf shipped beside the executing assembly, not at the per-user
            // LocalDbFilePath.
            return Path.Combine(
                Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location ),
                LocalAvailableMdf );
        }//== LocalAvailableMdfPath ============================================



        /// <summary>
        /// Gets the directory of the localdb mdf file
        /// </summary>
        /// <returns></returns>
        internal string LocalDbFileDirectoryName()
        {//== LocalDbFileDirectoryName ==========================================
            // Fields marked OptionalField can be null after deserializing data that lacks them,
            // because field initializers do not run then. That is why this default is re-applied
            // here and in the two members below.
            if( _localDbFilePath == null ) _localDbFilePath = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + @"\Neetinti Srl\AXXO\MDF\SDR_iDeal_1_2_Starter.mdf";
            return Path.GetDirectoryName( _localDbFilePath );
        }//== LocalDbFileDirectoryName ===========================================



        /// <summary>
        /// Gets the file name of the localdb mdf file
        /// </summary>
        /// <returns></returns>
        internal string LocalDbFileName()
        {//== LocalDbFileName ===================================================
            if( _localDbFilePath == null ) _localDbFilePath = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + @"\Neetinti Srl\AXXO\MDF\SDR_iDeal_1_2_Starter.mdf";
            return Path.GetFileName( _localDbFilePath );
        }//== LocalDbFileName ===================================================



        /// <summary>
        /// Full path to the localDb MDF db
        /// </summary>
        public string LocalDbFilePath
        {//== LocalDbFilePath ===================================================
            get
            {//== get ===========================================================
                // The getter fills in the default path on first read, so it never returns null.
                if( _localDbFilePath == null ) _localDbFilePath = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) + @"\Neetinti Srl\AXXO\MDF\SDR_iDeal_1_2_Starter.mdf";
                return _localDbFilePath;
            }//== get ============================================================
            set
            {//== set ===========================================================
                // The equality guard avoids redundant change notifications.
                if( value == _localDbFilePath ) return;
                _localDbFilePath = value;
                OnPropertyChanged();
            }//== set ============================================================
        }//== LocalDbFilePath ==================================================



        /// <summary>
        /// Checks if a server name already exists in the list of previous servers
        /// </summary>
        /// <param name="server"></param>
        public void ValidateTempServer( PreviousServer server )
        {//== ValidateTempServer ================================================
            // Check if server name does not exist
            var existingServer = PreviousServers.FirstOrDefault( dbserver => dbserver.ServerName == server.ServerName );
            // The name match here is case-sensitive, unlike the ToLower comparisons used elsewhere
            // in this class.
            if( existingServer == null )
            {//== if ========================================================
                // Add new server details to the list
                existingServer = new PreviousServer();
                // Only the server name, auth type and database name are copied. User name,
                // password and the database list start empty.
                existingServer.ServerName = server.ServerName;
                existingServer.AuthConnectionType = server.AuthConnectionType;
                existingServer.DatabaseName = server.DatabaseName;
                // Adding to a BindingList raises ListChanged, so bound lists refresh.
                PreviousServers.Add( existingServer );
            }//== if ========================================================
            else
            {//== else ======================================================
                existingServer.ServerName = server.ServerName;
                existingServer.AuthConnectionType = server.AuthConnectionType;
                existingServer.DatabaseName = server.DatabaseName;
            }//== else ======================================================
        }//== ValidateTempServer ===============================================



        /// <summary>
        /// Last connected server name
        /// </summary>
        public string LastServerName
        {//== LastServerName ====================================================
            get { return _lastServerName; }
            set
            {//== set ===========================================================
                if( value == _lastServerName ) return;
                _lastServerName = value;
                OnPropertyChanged();
            }//== set ============================================================
        }//== LastServerName ===================================================



        /// <summary>
        /// Gets the server information for the last connected server
        /// </summary>
        public PreviousServer GetCurrentServer
        {//== GetCurrentServer ==================================================
            get
            {//== get ===========================================================
                // The last-server name is matched case-insensitively. If there is no match, the
                // central default entry is returned.
                var output = PreviousServers.FirstOrDefault( CheckLastServerName );
                if( output == null )
                    output = GetCyvenoServer;

                return output;
            }//== get ============================================================
        }//== GetCurrentServer =================================================



        /// <summary>
        /// Gets the server information for the local server
        /// </summary>
        public PreviousServer GetLocalServer
        {//== GetLocalServer ====================================================
            get
            {//== get ===========================================================
                // Reading this property changes the list. Default entries are added or reset every
                // time, which raises BindingList change events.
                CreateDefaultServers();
                // ToLower throws if any stored entry has a null ServerName.
                var existingServer = PreviousServers.FirstOrDefault( server => server.ServerName.ToLower() == LocalServerName?.ToLower() );
                return existingServer;
            }//== get ============================================================
        }//== GetLocalServer ===================================================



        /// <summary>
        /// Gets the server information for the Cyveno server
        /// </summary>
        public PreviousServer GetCyvenoServer
        {//== GetCyvenoServer ===================================================
            get
            {//== get ===========================================================
                CreateDefaultServers();
                var existingServer = PreviousServers.FirstOrDefault( server => server.ServerName.ToLower() == CyvenoServerName?.ToLower() );
                return existingServer;
            }//== get ============================================================
        }//== GetCyvenoServer ==================================================



        /// <summary>
        /// Creates the default connections
        /// </summary>
        public void CreateDefaultServers()
        {//== CreateDefaultServers ==============================================
            // localdb
            var existingServer = PreviousServers.FirstOrDefault( server => server.ServerName.ToLower() == LocalServerName.ToLower() );
            // A new local entry is created only when no entry of that name exists.
            if( existingServer == null )
            {//== if ========================================================
                existingServer = new PreviousServer();
                existingServer.ServerName = LocalServerName;
                existingServer.AuthConnectionType = jalnenex.master.Enums.ConnectionTypeEnum.WindowsAuth;
                existingServer.UserName = null;
                existingServer.Password = null;
                existingServer.DatabaseList = new List<string>() { LocalDbFileName() };
                existingServer.DatabaseName = LocalDbFileName();
            }//== if ========================================================
            else
            {//== else ======================================================
                // An existing local entry is reset on every call. Credentials are cleared and the
                // database list is rebuilt from LocalDbFileName, so edits to this entry do not
                // survive.
                existingServer.ServerName = LocalServerName;
                existingServer.AuthConnectionType = jalnenex.master.Enums.ConnectionTypeEnum.WindowsAuth;
                existingServer.UserName = null;
                existingServer.Password = null;
                existingServer.DatabaseList = new List<string>() { LocalDbFileName() };
                existingServer.DatabaseName = LocalDbFileName();
            }//== else ======================================================

            // The entry is added only when it came from the branch above that creates a new entry.
            // An existing entry is already in the list.
            if( PreviousServers.All( server => server.ServerName.ToLower() != LocalServerName.ToLower() ) )
                PreviousServers.Add( existingServer );

            // Cyveno server
            var cyvenoServer = PreviousServers.FirstOrDefault( server => server.ServerName.ToLower() == CyvenoServerName.ToLower() );
            if( cyvenoServer == null )
            {//== if ========================================================
                // New central entries use SQL Server authentication with built-in credentials.
                cyvenoServer = new PreviousServer();
                cyvenoServer.ServerName = CyvenoServerName;
                cyvenoServer.AuthConnectionType = jalnenex.master.Enums.ConnectionTypeEnum.SqlServerAuth;
                cyvenoServer.UserName = "SDR_I_USER";
                cyvenoServer.Password = "<password>";
                cyvenoServer.DatabaseList = new List<string>() { "SDR_iDeal_1_2_Starter" };
                cyvenoServer.DatabaseName = "SDR_iDeal_1_2_Starter";
            }//== if ========================================================
            else
            {//== else ======================================================
                // An existing central entry keeps its stored user name and password. Only the
                // server name, auth type and database fields are reset.
                cyvenoServer.ServerName = CyvenoServerName;
                cyvenoServer.AuthConnectionType = jalnenex.master.Enums.ConnectionTypeEnum.SqlServerAuth;
                cyvenoServer.DatabaseList = new List<string>() { "SDR_iDeal_1_2_Starter" };
                cyvenoServer.DatabaseName = "SDR_iDeal_1_2_Starter";
            }//== else ======================================================

            // The same add-if-absent rule as the local entry prevents duplicate central entries.
            if( PreviousServers.All( server => server.ServerName.ToLower() != CyvenoServerName.ToLower() ) )
                PreviousServers.Add( cyvenoServer );
        }//== CreateDefaultServers =============================================

#region Properties

        /// <summary>
        /// Gets the list of previous servers
        /// </summary>
        public BindingList<PreviousServer> PreviousServers
        {//== PreviousServers ===================================================
            get { return _previousServers; }
            set
            {//== set ===========================================================
                // Equals on the BindingList compares references, so assigning a different list
                // with the same items still raises a change notification.
                if( Equals( value, _previousServers ) ) return;
                _previousServers = value;
                OnPropertyChanged();
            }//== set ============================================================
        }//== PreviousServers ==================================================
#endregion

#region Events, delegates, etc

        /// <summary>
        /// The field target keeps the event's handlers out of serialization, so subscribers are not
        /// serialized with the settings.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {//== OnPropertyChanged =================================================
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }//== OnPropertyChanged ================================================
#endregion

#region Methods

        /// <summary>
        /// Checks if a server is the last connected
        /// </summary>
        /// <param name="server">PreviousServer type</param>
        /// <returns>bool as true if server name matches LastServerName</returns>
        private bool CheckLastServerName( PreviousServer server )
        {//== CheckLastServerName ===============================================
            // This throws on a null ServerName. A null LastServerName matches nothing.
            return server.ServerName.ToLower() == LastServerName?.ToLower();
        }//== CheckLastServerName ==============================================
#endregion
    }
}
