/*
 * Exposes red, green, blue and alpha as int dependency properties on a user control and turns
 * bound channel values into a frozen colour brush. Each channel binds two-way by default and
 * clamps any value set on it to 0–255. The converter reads its inputs in red, green, blue, alpha
 * order and builds an ARGB colour from them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TordaVel.UI.Controls;

public partial class ColorPickerControl : UserControl
{
    public static readonly DependencyProperty RedProperty = Channel(nameof(Red));
    public static readonly DependencyProperty GreenProperty = Channel(nameof(Green));
    public static readonly DependencyProperty BlueProperty = Channel(nameof(Blue));
    /// <summary>
    /// Alpha starts at 255 and the other channels start at 0, so a new control shows opaque black.
    /// </summary>
    public static readonly DependencyProperty AlphaProperty = Channel(nameof(Alpha), 255);

    public ColorPickerControl() => InitializeComponent();

    public int Red { get => (int)GetValue(RedProperty); set => SetValue(RedProperty, value); }
    public int Green { get => (int)GetValue(GreenProperty); set => SetValue(GreenProperty, value); }
    public int Blue { get => (int)GetValue(BlueProperty); set => SetValue(BlueProperty, value); }
    public int Alpha { get => (int)GetValue(AlphaProperty); set => SetValue(AlphaProperty, value); }

    /// <summary>
    /// Coercion clamps every value set on the channel, so 300 is stored as 255 and -5 as 0.
    /// </summary>
    private static DependencyProperty Channel(string name, int defaultValue = 0) =>
        DependencyProperty.Register(name, typeof(int), typeof(ColorPickerControl), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, (_, value) => Math.Clamp((int)value, 0, 255)));
}

public sealed class RgbaBrushConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Color.FromArgb takes alpha first, so values[3] leads the arguments.
        var brush = new SolidColorBrush(Color.FromArgb(Channel(values[3]), Channel(values[0]), Channel(values[1]), Channel(values[2])));
        // A frozen brush can no longer change, so WPF can share it across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns DoNothing for each target, so brush edits never reach the channels.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => targetTypes.Select(_ => System.Windows.Data.Binding.DoNothing).ToArray();

    /// <summary>
    /// Any value that is not an int becomes 0; ints are clamped, so 256 gives 255.
    /// </summary>
    internal static byte Channel(object value) => value is int number ? (byte)Math.Clamp(number, 0, 255) : (byte)0;
}
