/*
 * Defines the connection type lookup as a shared static list with two bindable id and name pairs:
 * 1 Female and 2 Male. Setters store a changed value and announce it through OnPropertyChanged.
 * They do nothing when the new value equals the stored one.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jalnenex.master.Annotations;

namespace jalnenex.master.Classes
{
    // ---------------------------------------------------------------------
    // Static class containing Connection lokuus
    // ---------------------------------------------------------------------
    public class ConnectionType : INotifyPropertyChanged
    {//== ConnectionType ====================================================
        /// <summary>
        /// Instantiates a new instance of the ConnectionType type.
        /// </summary>
        public ConnectionType( )
        {
        }



#region Fields, Properties

        /// <summary>
        /// Ids start at 1, so a ConnectionType made with the parameterless constructor has id 0,
        /// which matches no entry here. The list is a public mutable static field shared across the
        /// application. Entries built by initializers raise no events, because no handler exists
        /// yet.
        /// </summary>
        public static List<ConnectionType> ConnectionTypes = new List<ConnectionType>()
        {
            new ConnectionType() { ConnectionTypeId = 1, ConnectionTypeName = "Female" },
            new ConnectionType() { ConnectionTypeId = 2, ConnectionTypeName = "Male" },
        };


        /// <summary>
        /// ConnectionTypeId: int backing store
        /// </summary>
        private int _ConnectionTypeId;


        /// <summary>
        /// ConnectionTypeId: gets / sets the current value
        /// </summary>
        public int ConnectionTypeId
        {//== ConnectionTypeId ==================================================
            get { return _ConnectionTypeId; }
            set
            {//== set ===========================================================
                // An unchanged id returns before the event, so no binding refresh happens.
                if( value == _ConnectionTypeId ) return;
                _ConnectionTypeId = value;
                // The event is raised only after the field is updated, so handlers reading
                // ConnectionTypeId see the new value.
                OnPropertyChanged( "ConnectionTypeId" );
            }//== set ============================================================
        }//== ConnectionTypeId =================================================



        /// <summary>
        /// ConnectionTypeName: string backing store
        /// </summary>
        private string _ConnectionTypeName;


        /// <summary>
        /// ConnectionTypeName: gets / sets the current value
        /// </summary>
        public string ConnectionTypeName
        {//== ConnectionTypeName ================================================
            get { return _ConnectionTypeName; }
            set
            {//== set ===========================================================
                // String equality is by value, and setting null when the field is already null
                // also returns here.
                if( value == _ConnectionTypeName ) return;
                _ConnectionTypeName = value;
                OnPropertyChanged( "ConnectionTypeName" );
            }//== set ============================================================
        }//== ConnectionTypeName ===============================================

    #endregion

    #region Event handlers

        public event PropertyChangedEventHandler PropertyChanged;


        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {//== OnPropertyChanged =================================================
            // Nothing is raised if no handler is attached. The names the setters pass explicitly
            // override the CallerMemberName default.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }//== OnPropertyChanged ================================================
    #endregion

    }//== ConnectionType ===================================================
}
