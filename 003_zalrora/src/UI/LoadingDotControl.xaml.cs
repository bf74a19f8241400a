using System.Windows.Controls;

namespace zalrora.UI;

/// <summary>
/// Interaction logic for LoadingDotControl.xaml
/// </summary>
public partial class LoadingDotControl : UserControl
{
		public  LoadingDotControl()
		{
			// Builds the single dot defined in the markup.
			InitializeComponent();
		}
}
