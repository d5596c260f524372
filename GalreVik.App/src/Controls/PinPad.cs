/*
 * Declares a keypad control with no behaviour of its own: all of its state lives in dependency
 * properties that styles and bindings set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalreVik.App.Controls;

public sealed class PinPad : Control
{
    /// <summary>
    /// The command defaults to null until it is bound, because it is registered without metadata.
    /// </summary>
    public static readonly DependencyProperty KeyCommandProperty =
        DependencyProperty.Register(nameof(KeyCommand), typeof(ICommand), typeof(PinPad));

    /// <summary>
    /// Defaults to false because no metadata is given.
    /// </summary>
    public static readonly DependencyProperty ShowDecimalProperty =
        DependencyProperty.Register(nameof(ShowDecimal), typeof(bool), typeof(PinPad));

    /// <summary>
    /// The key size defaults to 64 device-independent units when it is not set.
    /// </summary>
    public static readonly DependencyProperty KeySizeProperty =
        DependencyProperty.Register(nameof(KeySize), typeof(double), typeof(PinPad),
            new PropertyMetadata(64d));

    public ICommand? KeyCommand
    {
        get => (ICommand?)GetValue(KeyCommandProperty);
        set => SetValue(KeyCommandProperty, value);
    }

    public bool ShowDecimal
    {
        get => (bool)GetValue(ShowDecimalProperty);
        set => SetValue(ShowDecimalProperty, value);
    }

    public double KeySize
    {
        get => (double)GetValue(KeySizeProperty);
        set => SetValue(KeySizeProperty, value);
    }
}
