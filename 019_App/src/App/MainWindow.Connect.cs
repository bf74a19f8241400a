using System;
using System.Windows;
using System.Windows.Markup;

namespace App
{
    /// <summary>
    /// The part of the window that the XAML build writes beside MainWindow.xaml: loading the view
    /// and hooking the one event that sits inside a template. The element fields are in
    /// MainWindow.cs and the other connections in MainWindow.ElementConnections.cs, so the build's own copy of this
    /// code is left out (see App.csproj).
    /// </summary>
    public sealed partial class MainWindow
    {
        public void InitializeComponent()
        {
            if (isComponentLoaded)
            {
                return;
            }
            isComponentLoaded = true;
            Application.LoadComponent(this, new Uri("/App;component/Application_/MainWindow.xaml", UriKind.Relative));
        }

        void IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 62)
            {
                ((System.Windows.Controls.Primitives.ButtonBase)target).Click += new RoutedEventHandler(this.EditCustomProperties);
            }
        }
    }
}
