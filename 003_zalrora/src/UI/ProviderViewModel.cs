/*
 * Wraps a QuoteProvider for WPF binding: Name and Description read through to it, while a
 * separately assigned logo image lives here and notifies listeners when it changes.
 */
using BelveTix.RequestQuote.Models;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace zalrora.UI
{
    public class ProviderViewModel : INotifyPropertyChanged
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly QuoteProvider _provider;

        private BitmapImage _logoImage;

        public ProviderViewModel(QuoteProvider provider)
        {
            _provider = provider;
        }

        public QuoteProvider Provider
        {
            get { return _provider; }
        }

        public string Name
        {
            get { return Provider.Name; }
        }

        public string Description
        {
            get { return Provider.Description; }
        }

        public BitmapImage LogoImage
        {
            get { return _logoImage; }
            set
            {
                _logoImage = value;
                RaisePropertyChanged(nameof(LogoImage));
                // HasLogo is computed from _logoImage and has no setter, so its notification must
                // be raised here or bindings to it would keep a stale value.
                RaisePropertyChanged(nameof(HasLogo));
            }
        }

        public bool HasLogo
        {
            get { return _logoImage != null; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            // The null-conditional skips raising when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
