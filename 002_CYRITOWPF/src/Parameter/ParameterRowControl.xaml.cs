/*
 * A WPF row that edits one parameter value, either through a DecimalUpDown or, when WithComboBox
 * is set, through a combo box of ParameterOption items, and exposes the result as dependency
 * properties. Value, SelectedValue, the numeric and the combo selection are kept in step by change
 * callbacks and control handlers that write to each other. The shared _isSyncing flag stops a
 * write started by one of them from being echoed back by the others. ApplyAllProperties copies the
 * current values into the inner controls once at construction, and after that each property's
 * change callback pushes its own value. SupportsSensorOffsetResolution reshapes the range, step
 * and format for whole or tenth-step offsets, and IsChecked mirrors an attached flag on the
 * numeric in both directions.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using NORNEZO.Class;
using NORNEZO.Class.Extension;

namespace NORNEZO.Parameter
{
    [System.Windows.Markup.ContentProperty("ComboBoxItems")]
    public partial class ParameterRowControl : UserControl
    {
        /// <summary>
        /// True while one handler or callback is propagating a value. The others see it and return
        /// instead of writing the value back, which would otherwise bounce between Value,
        /// SelectedValue and the two controls. Every place that sets it clears it again in a
        /// finally.
        /// </summary>
        private bool _isSyncing;

        public ParameterRowControl()
        {
            InitializeComponent();
            // Properties set on this row by the containing markup are assigned after the
            // constructor, so those values reach the inner controls through the change callbacks
            // below rather than through this call.
            ApplyAllProperties();

            // ComboBoxItems defaults to null. Assigning an empty collection here also fires
            // OnComboBoxItemsChanged, which makes that collection the combo box's ItemsSource.
            if (ComboBoxItems == null)
                ComboBoxItems = new ObservableCollection<ParameterOption>();

            // Handlery wpinane TUTAJ, nie w XAML  eliminuje race condition ze ValueChanged.
            PARAM_ComboBox.SelectionChanged += PARAM_ComboBox_SelectionChanged;
            PARAM_DecimalUpDown.ValueChanged += PARAM_DecimalUpDown_ValueChanged;
            var isCheckedDescriptor = DependencyPropertyDescriptor.FromProperty(DecNumericExtension.IsCheckedProperty, typeof(Xceed.Wpf.Toolkit.DecimalUpDown));
            // Watches the attached IsChecked flag on the numeric, so a change made on the numeric
            // side is copied into this row's IsChecked.
            isCheckedDescriptor.AddValueChanged(PARAM_DecimalUpDown, PARAM_DecimalUpDown_IsCheckedChanged);
            // The descriptor holds the numeric and this row while subscribed: let go while unloaded, catch up when loaded again.
            Unloaded += (_, _) => isCheckedDescriptor.RemoveValueChanged(PARAM_DecimalUpDown, PARAM_DecimalUpDown_IsCheckedChanged);
            Loaded += (_, _) =>
            {
                // Removing first keeps the handler from being attached twice, for example on the
                // first Loaded, while the constructor's subscription is still in place.
                isCheckedDescriptor.RemoveValueChanged(PARAM_DecimalUpDown, PARAM_DecimalUpDown_IsCheckedChanged);
                isCheckedDescriptor.AddValueChanged(PARAM_DecimalUpDown, PARAM_DecimalUpDown_IsCheckedChanged);
                PARAM_DecimalUpDown_IsCheckedChanged(null, EventArgs.Empty);
            };
        }

        // ------------------------------------------------------------------ //
        //  HANDLERY                                                            //
        // ------------------------------------------------------------------ //
        private void PARAM_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies a chosen option's value into the numeric, Value and SelectedValue. It returns
            // at once while another sync is running, so a selection set by code during a sync is
            // not echoed back.
            if (_isSyncing) return;
            try
            {
                _isSyncing = true;
                var raw = PARAM_ComboBox.SelectedValue;
                int newValue;

                // SelectedValue may arrive as an int, a numeric string or another object whose
                // text parses as an int. Anything else, including null, leaves every value
                // unchanged, and the finally still clears the flag. For example, "12" gives 12 and
                // "1.5" is ignored.
                if (raw is int i) newValue = i;
                else if (raw is string s && int.TryParse(s, out int p)) newValue = p;
                else if (raw != null && int.TryParse(raw.ToString(), out newValue)) { }
                else return;

                PARAM_DecimalUpDown.Value = newValue;
                Value = newValue;
                SelectedValue = newValue;
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Copies a typed or stepped number into Value and, in combo mode, into the combo
        /// selection. A cleared numeric (null) changes nothing.
        /// </summary>
        private void PARAM_DecimalUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_isSyncing) return;
            try
            {
                _isSyncing = true;
                var v = PARAM_DecimalUpDown.Value;
                if (!v.HasValue) return;

                Value = v;

                if (WithComboBox)
                {
                    int intVal;
                    // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5
                    // selects 2 and 3.5 selects 4. A value beyond the int range throws and is
                    // dropped, so only Value is updated.
                    try { intVal = Convert.ToInt32(v); }
                    catch { return; }

                    SelectedValue = intVal;
                    PARAM_ComboBox.SelectedValue = intVal;
                }
            }
            finally { _isSyncing = false; }
        }

        // ------------------------------------------------------------------ //
        //  APPLY ALL PROPERTIES                                                //
        // ------------------------------------------------------------------ //
        private void ApplyAllProperties()
        {
            // This is called once, from the constructor; later changes are pushed one property at
            // a time by the callbacks.
            PARAM_DecimalUpDown.Minimum = Minimum;
            PARAM_DecimalUpDown.Maximum = Maximum;
            PARAM_DecimalUpDown.Value = Value ?? DefaultValue;
            PARAM_DecimalUpDown.DefaultValue = DefaultValue ?? 0;
            PARAM_DecimalUpDown.Increment = Increment ?? 1;
            PARAM_DecimalUpDown.FormatString = StringFormat ?? "F0";

            if (WithComboBox && ComboBoxItems != null)
            {
                PARAM_ComboBox.ItemsSource = ComboBoxItems;

                // The default SelectedValue of 0 counts as nothing chosen. Only then, and only
                // while the combo has no selection, is the selection taken from Value; for
                // example, Value 3.0 selects option 3.
                if (SelectedValue == 0 && PARAM_ComboBox.SelectedValue == null)
                {
                    if (Value.HasValue)
                    {
                        // This uses the same ties-to-even rounding as the numeric handler, so
                        // Value 2.5 selects 2.
                        int intValue = Convert.ToInt32(Value.Value);
                        PARAM_ComboBox.SelectedValue = intValue;
                        SelectedValue = intValue;
                    }
                }
                else
                {
                    PARAM_ComboBox.SelectedValue = SelectedValue;
                }
            }

            UpdateHasNonDefaultValue();
        }

        public string GetVariableCode() => Code;

        // ------------------------------------------------------------------ //
        //  DEPENDENCY PROPERTIES                                               //
        // ------------------------------------------------------------------ //
        public static readonly DependencyProperty SupportsSensorOffsetResolutionProperty = DependencyProperty.Register("SupportsSensorOffsetResolution", typeof(bool), typeof(ParameterRowControl), new PropertyMetadata(false, OnSensorOffsetResolutionChanged));
        public bool SupportsSensorOffsetResolution { get => (bool)GetValue(SupportsSensorOffsetResolutionProperty); set => SetValue(SupportsSensorOffsetResolutionProperty, value); }
        public static readonly DependencyProperty UseDecimalSensorOffsetProperty = DependencyProperty.Register("UseDecimalSensorOffset", typeof(bool), typeof(ParameterRowControl), new PropertyMetadata(false, OnSensorOffsetResolutionChanged));
        public bool UseDecimalSensorOffset { get => (bool)GetValue(UseDecimalSensorOffsetProperty); set => SetValue(UseDecimalSensorOffsetProperty, value); }
        public static readonly DependencyProperty IsSensorOffsetResolutionAutomaticProperty = DependencyProperty.Register("IsSensorOffsetResolutionAutomatic", typeof(bool), typeof(ParameterRowControl), new PropertyMetadata(false));
        public bool IsSensorOffsetResolutionAutomatic { get => (bool)GetValue(IsSensorOffsetResolutionAutomaticProperty); set => SetValue(IsSensorOffsetResolutionAutomaticProperty, value); }

        /// <summary>
        /// Runs when either offset property changes, but only while SupportsSensorOffsetResolution
        /// is on. In decimal mode it sets a range of ±9.9, a step of 0.1 and format F1; otherwise
        /// it sets ±10, a step of 1 and F0. The numeric's value is read before the range changes,
        /// then rounded and clamped into the new range.
        /// </summary>
        private static void OnSensorOffsetResolutionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (ParameterRowControl)d;
            if (!ctrl.SupportsSensorOffsetResolution) return;
            var value = ctrl.PARAM_DecimalUpDown.Value;
            var limit = ctrl.UseDecimalSensorOffset ? 9.9m : 10m;
            // Setting ±10 first makes the following ±9.9 a real change in decimal mode. That way
            // OnMinimumChanged and OnMaximumChanged run and push the limits to the numeric even
            // when the properties already held ±9.9.
            ctrl.Minimum = -10m;
            ctrl.Maximum = 10m;
            ctrl.Minimum = -limit;
            ctrl.Maximum = limit;
            ctrl.Increment = ctrl.UseDecimalSensorOffset ? 0.1m : 1m;
            ctrl.StringFormat = ctrl.UseDecimalSensorOffset ? "F1" : "F0";
            ctrl.DefaultValue = 0m;
            ctrl.MinHeight = 62;
            // Example: in decimal mode 9.95 rounds away from zero to 10.0 and is clamped to 9.9,
            // while switching to whole mode turns 2.5 into 3 and -0.5 into -1. A null value stays
            // null.
            if (value.HasValue)
                ctrl.PARAM_DecimalUpDown.Value = Math.Clamp(decimal.Round(value.Value, ctrl.UseDecimalSensorOffset ? 1 : 0, MidpointRounding.AwayFromZero), -limit, limit);
        }

        public ObservableCollection<ParameterOption> ComboBoxItems
        {
            get => (ObservableCollection<ParameterOption>)GetValue(ComboBoxItemsProperty);
            set => SetValue(ComboBoxItemsProperty, value);
        }
        public static readonly DependencyProperty ComboBoxItemsProperty =
            DependencyProperty.Register("ComboBoxItems", typeof(ObservableCollection<ParameterOption>),
                typeof(ParameterRowControl), new PropertyMetadata(null, OnComboBoxItemsChanged));

        private static void OnComboBoxItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c)
                c.PARAM_ComboBox.ItemsSource = e.NewValue as ObservableCollection<ParameterOption>;
        }

        public bool WithComboBox
        {
            get => (bool)GetValue(WithComboBoxProperty);
            set => SetValue(WithComboBoxProperty, value);
        }
        public static readonly DependencyProperty WithComboBoxProperty =
            DependencyProperty.Register("WithComboBox", typeof(bool),
                typeof(ParameterRowControl), new PropertyMetadata(false, OnWithComboBoxChanged));

        /// <summary>
        /// In combo mode the numeric is Hidden, not Collapsed, so it keeps its layout space while
        /// the combo box shows. Otherwise the combo box is Collapsed and takes no space.
        /// </summary>
        private static void OnWithComboBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c)
            {
                bool v = (bool)e.NewValue;
                c.PARAM_DecimalUpDown.Visibility = v ? Visibility.Hidden : Visibility.Visible;
                c.PARAM_ComboBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public int SelectedValue
        {
            get => (int)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(int),
                typeof(ParameterRowControl), new PropertyMetadata(0, OnSelectedValueChanged));

        /// <summary>
        /// In combo mode the combo box follows every new SelectedValue, but the numeric and Value
        /// follow only when no other sync is under way; for example, SelectedValue 4 set by a
        /// binding gives Value 4.0. Outside combo mode the change is ignored.
        /// </summary>
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c && c.WithComboBox)
            {
                c.PARAM_ComboBox.SelectedValue = (int)e.NewValue;
                if (!c._isSyncing)
                {
                    try
                    {
                        c._isSyncing = true;
                        decimal dv = Convert.ToDecimal((int)e.NewValue);
                        c.PARAM_DecimalUpDown.Value = dv;
                        c.Value = dv;
                    }
                    finally { c._isSyncing = false; }
                }
            }
        }

        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof(string), typeof(ParameterRowControl));

        public string Code { get => (string)GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
        public static readonly DependencyProperty CodeProperty =
            DependencyProperty.Register("Code", typeof(string), typeof(ParameterRowControl));

        public Visibility ShowCheckBox { get => (Visibility)GetValue(ShowCheckBoxProperty); set => SetValue(ShowCheckBoxProperty, value); }
        public static readonly DependencyProperty ShowCheckBoxProperty =
            DependencyProperty.Register("ShowCheckBox", typeof(Visibility),
                typeof(ParameterRowControl), new PropertyMetadata(Visibility.Visible));

        public decimal Minimum { get => (decimal)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(decimal),
                typeof(ParameterRowControl), new PropertyMetadata(0m, OnMinimumChanged));

        private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c) c.PARAM_DecimalUpDown.Minimum = (decimal)e.NewValue;
        }

        public decimal Maximum { get => (decimal)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(decimal),
                typeof(ParameterRowControl), new PropertyMetadata(100m, OnMaximumChanged));

        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c) c.PARAM_DecimalUpDown.Maximum = (decimal)e.NewValue;
        }

        public decimal? Value { get => (decimal?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(decimal?),
                typeof(ParameterRowControl), new PropertyMetadata(null, OnValueChanged));

        /// <summary>
        /// HasNonDefaultValue is refreshed on every change, null included. The rest runs only for a
        /// non-null value set outside a sync: it copies the value to the numeric and, in combo
        /// mode, to the combo selection and SelectedValue.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ParameterRowControl)?.UpdateHasNonDefaultValue();
            if (d is ParameterRowControl c && e.NewValue != null)
            {
                if (!c._isSyncing)
                {
                    try
                    {
                        c._isSyncing = true;
                        c.PARAM_DecimalUpDown.Value = (decimal)e.NewValue;

                        if (c.WithComboBox)
                        {
                            try
                            {
                                // A value outside the int range throws here, and the empty catch
                                // keeps the numeric update while skipping only the combo part.
                                // Rounding ties to even, so 1.5 selects 2 and 0.5 selects 0.
                                int intVal = Convert.ToInt32((decimal)e.NewValue);
                                c.PARAM_ComboBox.SelectedValue = intVal;
                                c.SelectedValue = intVal;
                            }
                            catch { }
                        }
                    }
                    finally { c._isSyncing = false; }
                }
            }
        }

        public decimal? DefaultValue { get => (decimal?)GetValue(DefaultValueProperty); set => SetValue(DefaultValueProperty, value); }
        public static readonly DependencyProperty DefaultValueProperty =
            DependencyProperty.Register("DefaultValue", typeof(decimal?),
                typeof(ParameterRowControl), new PropertyMetadata(0m, OnDefaultValueChanged));

        /// <summary>
        /// A null DefaultValue still refreshes HasNonDefaultValue, making it false, but leaves the
        /// numeric's own default unchanged.
        /// </summary>
        private static void OnDefaultValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ParameterRowControl)?.UpdateHasNonDefaultValue();
            if (d is ParameterRowControl c && e.NewValue != null)
            {
                c.PARAM_DecimalUpDown.DefaultValue = (decimal)e.NewValue;
            }
        }

        public decimal? Increment { get => (decimal?)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register("Increment", typeof(decimal?),
                typeof(ParameterRowControl), new PropertyMetadata(1m, OnIncrementChanged));

        private static void OnIncrementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c && e.NewValue != null)
                c.PARAM_DecimalUpDown.Increment = (decimal)e.NewValue;
        }

        public string StringFormat { get => (string)GetValue(StringFormatProperty); set => SetValue(StringFormatProperty, value); }
        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register("StringFormat", typeof(string),
                typeof(ParameterRowControl), new PropertyMetadata("F0", OnStringFormatChanged));

        private static void OnStringFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c)
                c.PARAM_DecimalUpDown.FormatString = e.NewValue as string ?? "F0";
        }

        /// <summary>
        /// This is read-only outside the class; only UpdateHasNonDefaultValue writes it, through
        /// the private key.
        /// </summary>
        private static readonly DependencyPropertyKey HasNonDefaultValuePropertyKey =
            DependencyProperty.RegisterReadOnly("HasNonDefaultValue", typeof(bool),
                typeof(ParameterRowControl), new PropertyMetadata(false));
        public static readonly DependencyProperty HasNonDefaultValueProperty =
            HasNonDefaultValuePropertyKey.DependencyProperty;
        public bool HasNonDefaultValue
        {
            get => (bool)GetValue(HasNonDefaultValueProperty);
            private set => SetValue(HasNonDefaultValuePropertyKey, value);
        }

        /// <summary>
        /// True only when both values are present and differ. Value 5 with DefaultValue 0 gives
        /// true, while Value 0 with 0, or a null on either side, gives false. It is called from the
        /// Value and DefaultValue callbacks and from ApplyAllProperties.
        /// </summary>
        private void UpdateHasNonDefaultValue()
        {
            HasNonDefaultValue = Value.HasValue &&
                DefaultValue.HasValue &&
                Value != DefaultValue;
        }

        public Thickness RowBorderThickness
        {
            get => (Thickness)GetValue(RowBorderThicknessProperty);
            set => SetValue(RowBorderThicknessProperty, value);
        }
        public static readonly DependencyProperty RowBorderThicknessProperty =
            DependencyProperty.Register("RowBorderThickness", typeof(Thickness),
                typeof(ParameterRowControl),
                new PropertyMetadata(new Thickness(0, 0, 0, 1)));

        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool),
                typeof(ParameterRowControl), new PropertyMetadata(true, OnIsCheckedChanged));

        // Writing reads DecNumericExtension.IsChecked of the row's numeric: keep both the same.
        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterRowControl c)
                c.PARAM_DecimalUpDown.SetIsChecked((bool)e.NewValue);
        }

        /// <summary>
        /// Copies the attached flag back. When it already equals IsChecked, no change callback
        /// runs, so the two-way copy with OnIsCheckedChanged stops after one round.
        /// </summary>
        private void PARAM_DecimalUpDown_IsCheckedChanged(object? sender, EventArgs e)
        {
            IsChecked = DecNumericExtension.GetIsChecked(PARAM_DecimalUpDown);
        }

        public bool IsCheckBoxVisible
        {
            get => (bool)GetValue(IsCheckBoxVisibleProperty);
            set => SetValue(IsCheckBoxVisibleProperty, value);
        }
        public static readonly DependencyProperty IsCheckBoxVisibleProperty =
            DependencyProperty.Register("IsCheckBoxVisible", typeof(bool),
                typeof(ParameterRowControl), new PropertyMetadata(false));
    }
}
