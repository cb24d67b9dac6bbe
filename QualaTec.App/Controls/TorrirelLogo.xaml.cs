/*
 * User control that draws the logo. Its LogoFill brush defaults to white, and the host can set or
 * bind it to recolour the logo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QualaTec.App.Controls;

public partial class TorrirelLogo : UserControl
{
    public static readonly DependencyProperty LogoFillProperty =
        DependencyProperty.Register(nameof(LogoFill), typeof(Brush), typeof(TorrirelLogo), new PropertyMetadata(Brushes.White));

    public Brush LogoFill
    {
        get => (Brush)GetValue(LogoFillProperty);
        set => SetValue(LogoFillProperty, value);
    }

    public TorrirelLogo()
    {
        InitializeComponent();
    }
}
