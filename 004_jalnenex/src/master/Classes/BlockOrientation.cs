/*
 * Defines the block orientation lookup as one shared static list of four id and name pairs
 * (Forward 0, Backward 1, Left 2 and Right 3) whose entries are bindable objects. Each property
 * setter stores a new value and raises PropertyChanged through OnPropertyChanged. When the value
 * is unchanged, the setter does neither.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jalnenex.master.Annotations;

namespace jalnenex.master.Classes
{
    // ---------------------------------------------------------------------
    // Static class containing orientation lokuus
    // ---------------------------------------------------------------------
    public class BlockOrientation : INotifyPropertyChanged
    {//== BlockOrientation ==================================================
        /// <summary>
        /// Instantiates a new instance of the BlockOrientation type.
        /// </summary>
        public BlockOrientation( )
        {
        }



#region Fields, Properties

        /// <summary>
        /// A public static mutable field shared by every caller. Object initializers fill the
        /// entries after construction, when no handler is attached yet, so no events fire while the
        /// list is built. Each id currently equals its position in the list.
        /// </summary>
        public static List<BlockOrientation> BlockOrientations = new List<BlockOrientation>()
        {
            new BlockOrientation() { BlockOrientationId = 0, BlockOrientationName = "Forward" },
            new BlockOrientation() { BlockOrientationId = 1, BlockOrientationName = "Backward" },
            new BlockOrientation() { BlockOrientationId = 2, BlockOrientationName = "Left" },
            new BlockOrientation() { BlockOrientationId = 3, BlockOrientationName = "Right" },
        };


        /// <summary>
        /// BlockOrientationId: int backing store
        /// </summary>
        private int _blockOrientationId;


        /// <summary>
        /// BlockOrientationId: gets / sets the current value
        /// </summary>
        public int BlockOrientationId
        {//== BlockOrientationId ================================================
            get { return _blockOrientationId; }
            set
            {//== set ===========================================================
                // Equal values return early, so bindings are not refreshed for an assignment that
                // changes nothing.
                if( value == _blockOrientationId ) return;
                _blockOrientationId = value;
                // The name passed must match the property name exactly, or listeners that filter
                // by name will miss the change.
                OnPropertyChanged( "BlockOrientationId" );
            }//== set ============================================================
        }//== BlockOrientationId ===============================================



        /// <summary>
        /// BlockOrientationName: string backing store
        /// </summary>
        private string _BlockOrientationName;


        /// <summary>
        /// BlockOrientationName: gets / sets the current value
        /// </summary>
        public string BlockOrientationName
        {//== BlockOrientationName ==============================================
            get { return _BlockOrientationName; }
            set
            {//== set ===========================================================
                // String == compares contents, so an equal string, or null over null, raises
                // nothing.
                if( value == _BlockOrientationName ) return;
                _BlockOrientationName = value;
                OnPropertyChanged( "BlockOrientationName" );
            }//== set ============================================================
        }//== BlockOrientationName =============================================

    #endregion

    #region Event handlers

        public event PropertyChangedEventHandler PropertyChanged;


        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {//== OnPropertyChanged =================================================
            // With no subscribers, the null-conditional call does nothing. When the method is
            // called with no argument from a member, CallerMemberName supplies that member's name.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }//== OnPropertyChanged ================================================
    #endregion

    }//== BlockOrientation =================================================
}
