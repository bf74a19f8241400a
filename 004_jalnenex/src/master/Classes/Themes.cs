using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jalnenex.master.Annotations;

namespace jalnenex.master.Classes
{
    // ---------------------------------------------------------------------
    // Static class containing theme lokuus
    // ---------------------------------------------------------------------
    public class Themes : INotifyPropertyChanged
    {//== Themes ============================================================
        /// <summary>
        /// Instantiates a new instance of the Themes type.
        /// </summary>
        public Themes( )
        {
        }



#region Fields, Properties

        /// <summary>
        /// Ids 0 to 7 are the values stored for a theme choice. Changing an Id breaks mapping from
        /// saved values. Green (7) is the theme the applications apply at start.
        /// </summary>
        public static List<Themes> ThemesList = new List<Themes>()
        {
            new Themes() { ThemeId = 0, ThemeName = "Office 2007 Black" },
            new Themes() { ThemeId = 1, ThemeName = "Office 2007 Silver" },
            new Themes() { ThemeId = 2, ThemeName = "Office 2007 Blue" },
            new Themes() { ThemeId = 3, ThemeName = "Office 2010 Black" },
            new Themes() { ThemeId = 4, ThemeName = "Office 2010 Silver" },
            new Themes() { ThemeId = 5, ThemeName = "Office 2010 Blue" },
            new Themes() { ThemeId = 6, ThemeName = "Office 2013 Light Gray" },
            new Themes() { ThemeId = 7, ThemeName = "Green" },
        };


        /// <summary>
        /// ThemeId: int backing store
        /// </summary>
        private int _themeId;


        /// <summary>
        /// ThemeId: gets / sets the current value
        /// </summary>
        public int ThemeId
        {//== ThemeId ===========================================================
            get { return _themeId; }
            set
            {//== set ===========================================================
                // The equality guard avoids redundant notifications.
                if( value == _themeId ) return;
                _themeId = value;
                // The literal must match the property name for bindings to update.
                OnPropertyChanged( "ThemeId" );
            }//== set ============================================================
        }//== ThemeId ==========================================================



        /// <summary>
        /// ThemeName: string backing store
        /// </summary>
        private string _themeName;


        /// <summary>
        /// ThemeName: gets / sets the current value
        /// </summary>
        public string ThemeName
        {//== ThemeName =========================================================
            get { return _themeName; }
            set
            {//== set ===========================================================
                if( value == _themeName ) return;
                _themeName = value;
                OnPropertyChanged( "ThemeName" );
            }//== set ============================================================
        }//== ThemeName ========================================================



        /// <summary>
        /// ThemeValue: the theme's name without spaces, the form ThemeManager.Theme holds
        /// </summary>
        public string ThemeValue => ThemeName?.Replace( " ", string.Empty );

    #endregion

    #region Event handlers

        public event PropertyChangedEventHandler PropertyChanged;


        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
        {//== OnPropertyChanged =================================================
            // With no subscribers, the invocation is skipped.
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }//== OnPropertyChanged ================================================
    #endregion

    }//== Themes ===========================================================
}
