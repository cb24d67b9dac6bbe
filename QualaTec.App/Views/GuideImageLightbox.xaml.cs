/*
 * Displays a guide image enlarged in a modal window sized from its owner or the screen work area,
 * and closes it on Escape or any left click.
 */
using System.Windows;
using System.Windows.Input;

using QualaTec.App.Controls;

namespace QualaTec.App.Views;

public partial class GuideImageLightbox : Window
{
	public GuideImageLightbox()
	{
		InitializeComponent();
	}

	public static void Show(Window owner, string packPath, string title)
	{
		var win = new GuideImageLightbox
		{
			TitleText = { Text = title },
			PreviewImage = { Source = GuideImageThumb.LoadBitmap(packPath, 1400) },
		};
		if (owner != null && owner.IsLoaded && owner.IsVisible)
		{
			win.Owner = owner;
			// Takes 92% of the owner's size with a 640 by 480 floor, so a 600-wide owner gives
			// 640, not 552.
			win.Width = Math.Max(640, owner.ActualWidth * 0.92);
			win.Height = Math.Max(480, owner.ActualHeight * 0.92);
			win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
		{
			win.Width = SystemParameters.WorkArea.Width * 0.85;
			win.Height = SystemParameters.WorkArea.Height * 0.85;
			win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
		// Blocks until the window closes; the dialog result is discarded.
		_ = win.ShowDialog();
	}

	private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Close();
			e.Handled = true;
		}
	}

	private void Window_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		// клик по любой области закрывает
		Close();
		e.Handled = true;
	}
}
