using System.Windows.Controls;

namespace zalrora.UI;

/// <summary>
/// Interaction logic for LoadingDotsControl.xaml
/// </summary>
public partial class LoadingDotsControl : UserControl
{
		public  LoadingDotsControl()
		{
			// Builds the three dots defined in the markup, laid out horizontally.
			InitializeComponent();
		}
}
