/*
 * Touch-screen digit pad that turns button clicks into three bubbling routed events, so any
 * containing element can handle them without a reference to the keypad. Each click handler only
 * raises its event. The keypad holds no entered text, so whatever listens to the events builds and
 * edits the value. IsCompact and ShowSubmitButton are plain dependency properties with no change
 * callbacks.
 */
using System.Windows;
using System.Windows.Controls;

namespace QualaTec.App.Controls;

/// <summary>Цифровая клавиатура сенсорного киоска: digits 0-9 + backspace + submit.</summary>
public partial class NumericKeypad : UserControl
{
    /// <summary>
    /// Bubble routing lets a window or panel that contains the keypad handle key presses, either by
    /// attaching the handler in XAML or by calling AddHandler.
    /// </summary>
    public static readonly RoutedEvent DigitPressedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(DigitPressed),
            RoutingStrategy.Bubble,
            typeof(DigitPressedEventHandler),
            typeof(NumericKeypad));

    public static readonly RoutedEvent BackspacePressedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(BackspacePressed),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(NumericKeypad));

    public static readonly RoutedEvent SubmitPressedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(SubmitPressed),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(NumericKeypad));

    /// <summary>
    /// Off by default. The keypad template does not read it, so the submit key always shows.
    /// </summary>
    public static readonly DependencyProperty ShowSubmitButtonProperty =
        DependencyProperty.Register(
            nameof(ShowSubmitButton),
            typeof(bool),
            typeof(NumericKeypad),
            new PropertyMetadata(false));

    /// <summary>
    /// Более низкая версия клавиатуры для оставшегося места под полем ввода.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(
            nameof(IsCompact),
            typeof(bool),
            typeof(NumericKeypad),
            new PropertyMetadata(false));

    public NumericKeypad()
    {
        InitializeComponent();
    }

    public bool ShowSubmitButton
    {
        get => (bool)GetValue(ShowSubmitButtonProperty);
        set => SetValue(ShowSubmitButtonProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    /// <summary>
    /// The custom add and remove route subscriptions through the routed-event system instead of a
    /// delegate field. Handlers added here and handlers attached on ancestors therefore both
    /// receive the event.
    /// </summary>
    public event DigitPressedEventHandler DigitPressed
    {
        add => AddHandler(DigitPressedEvent, value);
        remove => RemoveHandler(DigitPressedEvent, value);
    }

    public event RoutedEventHandler BackspacePressed
    {
        add => AddHandler(BackspacePressedEvent, value);
        remove => RemoveHandler(BackspacePressedEvent, value);
    }

    public event RoutedEventHandler SubmitPressed
    {
        add => AddHandler(SubmitPressedEvent, value);
        remove => RemoveHandler(SubmitPressedEvent, value);
    }

    private void DigitButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The digit comes from the button's content, so only a Button whose Content is a string
        // raises DigitPressed. That text is passed on as-is, without checking that it is 0-9.
        if (sender is not Button { Content: string digit })
        {
            return;
        }

        RaiseEvent(new DigitPressedRoutedEventArgs(DigitPressedEvent, digit));
    }

    private void BackspaceButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Backspace and submit carry no data beyond the event itself, with the keypad as source.
        RaiseEvent(new RoutedEventArgs(BackspacePressedEvent, this));
    }

    private void SubmitButton_OnClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(SubmitPressedEvent, this));
    }
}
