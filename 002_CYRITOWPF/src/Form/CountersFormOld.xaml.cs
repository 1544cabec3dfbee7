/*
 * Declares a WPF window whose constructor runs no code.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORNEZO.Form
{
	public partial class CountersFormOld : Window
	{
		public CountersFormOld()
		{
		}
	}
}
