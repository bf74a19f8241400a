using System;
using System.Collections.Generic;
using jalnenex.master.Enums;

namespace jalnenex.master
{
    /// <summary>
    /// A server the user has connected to before, kept in ConnectionWindowSettings.PreviousServers
    /// with the sign-in details and databases last used on it.
    /// </summary>
    [Serializable]
    public class PreviousServer
    {
        public string ServerName { get; set; }

        public ConnectionTypeEnum AuthConnectionType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string DatabaseName { get; set; }

        public List<string> DatabaseList { get; set; } = new List<string>();

        /// <summary>
        /// The database to connect to: the picked one when the server lists it, else its first.
        /// </summary>
        public string ChooseDatabase(string picked) => DatabaseList.Contains(picked) ? picked : DatabaseList.FirstOrDefault();
    }
}
