/*
 * Defines the part type lookup as a shared static list of four bindable id and name pairs: Logic
 * 0, Hose 1, Pipe 2 and Wire 3. Each setter keeps the new value and raises PropertyChanged with
 * the property's name. It does neither when the value is the same as the one stored.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jalnenex.master.Annotations;

namespace jalnenex.master.Classes
{
    // ---------------------------------------------------------------------
    // Static class containing clpt type lokuus
    // ---------------------------------------------------------------------
    public class PartType : INotifyPropertyChanged
    {//== PartType ==========================================================
        /// <summary>
        /// Instantiates a new instance of the PartType type.
        /// </summary>
        public PartType( )
        {
        }



#region Fields, Properties

        /// <summary>
        /// Because ids start at 0, a PartType created with the parameterless constructor carries
        /// the same id as the Logic entry, though its name is null. Each id equals its index in
        /// this public static list, which any caller can change.
        /// </summary>
        public static List<PartType> PartTypes = new List<PartType>()
        {
            new PartType() { PartTypeId = 0, PartTypeName = "Logic" },
            new PartType() { PartTypeId = 1, PartTypeName = "Hose" },
            new PartType() { PartTypeId = 2, PartTypeName = "Pipe" },
            new PartType() { PartTypeId = 3, PartTypeName = "Wire" },
        };


        /// <summary>
        /// PartTypeId: int backing store
        /// </summary>
        private int _partTypeId;


        /// <summary>
        /// PartTypeId: gets / sets the current value
        /// </summary>
        public int PartTypeId
        {//== PartTypeId ========================================================
            get { return _partTypeId; }
            set
            {//== set ===========================================================
                // An equal id returns early, so no event is raised.
                if( value == _partTypeId ) return;
                _partTypeId = value;
                // The field is set before the event, so handlers read the new id.
                OnPropertyChanged( "PartTypeId" );
            }//== set ============================================================
        }//== PartTypeId =======================================================



        /// <summary>
        /// PartTypeName: string backing store
        /// </summary>
        private string _partTypeName;


        /// <summary>
        /// PartTypeName: gets / sets the current value
        /// </summary>
        public string PartTypeName
        {//== PartTypeName ======================================================
            get { return _partTypeName; }
            set
            {//== set ===========================================================
                // Strings compare by content, so re-assigning the same text raises nothing.
                if( value == _partTypeName ) return;
                _partTypeName = value;
                OnPropertyChanged( "PartTypeName" );
            }//== set ============================================================
        }//== PartTypeName =====================================================

    #endregion

    #region Event handlers

        public event PropertyChangedEventHandler PropertyChanged;


        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {//== OnPropertyChanged =================================================
            // With no handler attached, the call is skipped. The setters pass names explicitly, so
            // the CallerMemberName default applies only to calls made without an argument.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }//== OnPropertyChanged ================================================
    #endregion

    }//== PartType =========================================================
}
