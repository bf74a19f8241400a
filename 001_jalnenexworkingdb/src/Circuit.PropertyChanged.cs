using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    /// <summary>
    /// <para><em>METHOD:</em> Represents a circuit at a higher level (a circuit has many subCircuits).</para>
    /// </summary>
    public partial class Circuit : INotifyPropertyChanged
    {
        /// <summary>
        /// Listeners get names passed explicitly by the setters in the other part of this class,
        /// including derived properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
