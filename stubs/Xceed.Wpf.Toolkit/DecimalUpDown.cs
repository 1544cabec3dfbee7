// Stand-in for Xceed.Wpf.Toolkit.DecimalUpDown from Extended.Wpf.Toolkit (Xceed), which NuGet here does not serve:
// a numeric box built in code from a TextBox and optional up/down spinner buttons.
// As in the real control, a Value set from code is kept as given (callers check it with IsValueOutOfRange);
// typed and spun values are clamped to Minimum/Maximum. Text uses FormatString and the current culture.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DecimalUpDown : UserControl
    {
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(DecimalUpDown), new PropertyMetadata(false));

        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(decimal?), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
            nameof(DefaultValue), typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(null));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(decimal.MinValue));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(decimal.MaxValue));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            nameof(Increment), typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(1m));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            nameof(FormatString), typeof(string), typeof(DecimalUpDown),
            new PropertyMetadata(string.Empty, (d, _) => ((DecimalUpDown)d).ShowValue()));

        public static readonly DependencyProperty ShowButtonSpinnerProperty = DependencyProperty.Register(
            nameof(ShowButtonSpinner), typeof(bool), typeof(DecimalUpDown),
            new PropertyMetadata(true, (d, e) => ((DecimalUpDown)d)._spinner.Visibility =
                (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DecimalUpDown));

        private readonly TextBox _text = new() { TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly UniformGrid _spinner = new() { Columns = 1, Rows = 2 };

        public DecimalUpDown()
        {
            _text.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding(nameof(IsReadOnly)) { Source = this });
            _text.LostKeyboardFocus += (_, _) => Commit();
            // Only Enter and loss of focus commit here; unlike the Xceed control, the Up and Down
            // arrow keys and the mouse wheel do not change the value.
            _text.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };

            var up = new RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            var down = new RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            up.Click += (_, _) => Spin(1);
            down.Click += (_, _) => Spin(-1);
            _spinner.Children.Add(up);
            _spinner.Children.Add(down);

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_spinner, 1);
            root.Children.Add(_text);
            root.Children.Add(_spinner);
            Content = root;
        }

        public decimal? Value { get => (decimal?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public decimal? DefaultValue { get => (decimal?)GetValue(DefaultValueProperty); set => SetValue(DefaultValueProperty, value); }
        public decimal? Minimum { get => (decimal?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public decimal? Maximum { get => (decimal?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public decimal? Increment { get => (decimal?)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
        public bool ShowButtonSpinner { get => (bool)GetValue(ShowButtonSpinnerProperty); set => SetValue(ShowButtonSpinnerProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (DecimalUpDown)d;
            control.ShowValue();
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void ShowValue() => _text.Text = Value?.ToString(FormatString, CultureInfo.CurrentCulture) ?? string.Empty;

        private decimal Clamp(decimal value)
        {
            if (Minimum is { } minimum && value < minimum) return minimum;
            if (Maximum is { } maximum && value > maximum) return maximum;
            return value;
        }

        private void Commit()
        {
            if (!IsReadOnly)
            {
                if (string.IsNullOrWhiteSpace(_text.Text))
                    Value = null;
                else if (decimal.TryParse(_text.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal typed))
                    Value = Clamp(typed);
            }
            ShowValue();
        }

        private void Spin(int direction)
        {
            if (IsReadOnly || Increment is not { } step) return;
            Commit();
            Value = Clamp(Value is { } current ? current + direction * step : DefaultValue ?? 0m);
        }
    }
}
