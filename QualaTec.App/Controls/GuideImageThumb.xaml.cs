/*
 * User control that shows a small preview of an image given by a pack path and opens it enlarged
 * in GuideImageLightbox when clicked. Changing PackPath loads the preview at once through
 * LoadBitmap, and a blank path clears it. The image is decoded at twice ThumbWidth but never below
 * 160 pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QualaTec.App.Views;

namespace QualaTec.App.Controls;

public partial class GuideImageThumb : UserControl
{
    /// <summary>
    /// Only PackPath has a change callback, so changing ThumbWidth afterwards does not reload the
    /// preview at a new decode width.
    /// </summary>
    public static readonly DependencyProperty PackPathProperty =
        DependencyProperty.Register(nameof(PackPath), typeof(string), typeof(GuideImageThumb), new PropertyMetadata(null, OnPackPathChanged));
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(GuideImageThumb), new PropertyMetadata("Увеличить"));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(GuideImageThumb), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ThumbWidthProperty =
        DependencyProperty.Register(nameof(ThumbWidth), typeof(double), typeof(GuideImageThumb), new PropertyMetadata(120d));
    public static readonly DependencyProperty ThumbHeightProperty =
        DependencyProperty.Register(nameof(ThumbHeight), typeof(double), typeof(GuideImageThumb), new PropertyMetadata(84d));

    public string? PackPath
    {
        get => (string?)GetValue(PackPathProperty);
        set => SetValue(PackPathProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public double ThumbWidth
    {
        get => (double)GetValue(ThumbWidthProperty);
        set => SetValue(ThumbWidthProperty, value);
    }

    public double ThumbHeight
    {
        get => (double)GetValue(ThumbHeightProperty);
        set => SetValue(ThumbHeightProperty, value);
    }

    public GuideImageThumb()
    {
        InitializeComponent();
    }

    private static void OnPackPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not GuideImageThumb thumb)
        {
            return;
        }

        var newPath = e.NewValue as string;
        // Decode width example: a ThumbWidth of 120 gives 240, while 60 gives 120, which is raised
        // to 160. The int cast drops any fraction.
        thumb.ThumbImage.Source = string.IsNullOrWhiteSpace(newPath)
            ? null
            : LoadBitmap(newPath, (int)Math.Max(160d, thumb.ThumbWidth * 2d));
    }

    private void Root_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click without an image does nothing, and the event stays unhandled so it keeps
        // bubbling.
        if (string.IsNullOrWhiteSpace(PackPath))
        {
            return;
        }

        var owner = Window.GetWindow(this);
        // A blank Title falls back to Caption as the lightbox heading.
        var lightboxTitle = string.IsNullOrWhiteSpace(Title) ? Caption : Title!;
        GuideImageLightbox.Show(owner, PackPath!, lightboxTitle);
        // The click is marked handled so ancestors that listen for the same mouse-up do not act on
        // it too.
        e.Handled = true;
    }

    internal static BitmapImage LoadBitmap(string packPath, int decodePixelWidth)
    {
        var uri = packPath.StartsWith("pack://", StringComparison.Ordinal)
            ? new Uri(packPath, UriKind.Absolute)
            : new Uri("pack://application:,,," + (packPath.StartsWith('/') ? packPath : "/" + packPath), UriKind.Absolute);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = uri;
        // OnLoad reads the whole image during EndInit, so the bitmap no longer needs its source
        // afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Zero or a negative width keeps the full decoded size. A positive width alone makes WPF
        // scale the height to keep the aspect ratio.
        if (decodePixelWidth > 0)
        {
            bitmap.DecodePixelWidth = decodePixelWidth;
        }
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bitmap.Freeze();
        return bitmap;
    }
}
