/*
 * Only loads this control's XAML markup; it holds no logic.
 */
using System.Windows.Controls;

namespace jalnenex.master.Controls
{
	public partial class UserControl1 : UserControl
	{
		public UserControl1()
		{
			InitializeComponent();
		}
	}
}
