/*
 * Extension helpers and attached properties for Xceed DecimalUpDown parameter controls. They
 * derive a parameter code from a control's Uid or Name, read its value, convert it to an integer
 * by format string, and check it against its bounds. All three attached booleans inherit, so
 * setting one on a container applies it to descendant controls that do not set their own value.
 * The value readers cast the nullable Value and so require it to be set; a null Value throws
 * InvalidOperationException.
 */
using System;
using System.Windows;
using Xceed.Wpf.Toolkit;
using NORNEZO.Localization;

namespace NORNEZO.Class.Extension
{
    public static class DecNumericExtension
    {
        #region extendedProperties

        /// <summary>
        /// Рабочие нечитаемые параметры
        /// </summary>
        public static readonly DependencyProperty ServiceParameterProperty = DependencyProperty.RegisterAttached("ServiceParameter",
            typeof(bool), typeof(DecNumericExtension), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Defaults to true, so a control counts as checked unless it or an ancestor sets false.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached("IsChecked",
            typeof(bool), typeof(DecNumericExtension), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Defaults to true and binds two-way by default; a change triggers
        /// OnIsCheckBoxVisibleChanged.
        /// </summary>
        public static readonly DependencyProperty IsCheckBoxVisibleProperty = DependencyProperty.RegisterAttached("IsCheckBoxVisible",
            typeof(bool), typeof(DecNumericExtension), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Inherits, OnIsCheckBoxVisibleChanged));

        #endregion extendedProperties

        #region DecimalNumericUpDown

        /// <summary>
        /// Uses Name only when Uid is blank and was never set locally; an explicitly set Uid wins
        /// even if blank. For example, Name "MST_tn_numeric" with no Uid gives "MST_tn". A null
        /// control gives "".
        /// </summary>
        public static string GetVariableCode(this DecimalUpDown decimalUpDown)
        {
            if (decimalUpDown == null) { return ""; }
            return NumericNameToCode(string.IsNullOrWhiteSpace(decimalUpDown.Uid) && (decimalUpDown.ReadLocalValue(DecimalUpDown.UidProperty) == DependencyProperty.UnsetValue)
                ? decimalUpDown.Name : decimalUpDown.Uid);
        }

        /// <summary>
        /// Функция конвертирует имя контрола к имени используемому в программе. Пример "MST_tn_numeric" -> "MST_tn"
        /// </summary>
        /// <param name="numericName">имя контрола</param>
        /// <returns></returns>
        private static string NumericNameToCode(this string numericName)
        {
            // Replace removes every occurrence, not just a suffix, and a null name becomes "".
            return (numericName ?? string.Empty).Replace("_numeric", "");
        }

        public static decimal GetValue(this DecimalUpDown decimalUpDown)
        {
            return (decimal)decimalUpDown.Value;
        }

        /// <summary>
        /// Counts value in increment steps, e.g. Value 2.5 with Increment 0.5 gives 5. A null
        /// Increment throws, and a zero Increment throws DivideByZeroException.
        /// </summary>
        public static decimal GetValueConverted_old(this DecimalUpDown decimalUpDown)
        {
            return (decimal)decimalUpDown.Value / (decimal)decimalUpDown.Increment;
        }

        /// <summary>
        /// With "F0" the value is rounded to the nearest integer, halves to even, so 2.5 gives 2.
        /// With "F1" it is scaled by 10 and truncated toward zero, so 3.47 gives 34 and -1.25 gives
        /// -12. Any other format throws with a localized message.
        /// </summary>
        public static int GetValueConverted_MST(this DecimalUpDown decimalUpDown)
        {
            decimal value = (decimal)decimalUpDown.Value;

            if (decimalUpDown.FormatString == FormatString.INT)
            {
                return Convert.ToInt32(value);
            }
            if (decimalUpDown.FormatString == FormatString.FLOAT)
            {
                return (int)(value * 10.0M);
            }
            throw new Exception(LocalizationService.GetString("Parameter_UnknownValueFormat"));

        }

        /// <summary>
        /// Проверка на выход за допустимые пределы
        /// </summary>
        /// <param name="decimalUpDown">Чьё значение проверять</param>
        /// <returns>true если выходит за пределы</returns>
        public static bool IsValueOutOfRange(this DecimalUpDown decimalUpDown)
        {
            // A null Value counts as in range. Minimum and Maximum are nullable, and a comparison
            // with a null bound is false, so a missing bound never flags.
            if (decimalUpDown.Value == null) return false;

            var minimum = decimalUpDown.Minimum;
            var maximum = decimalUpDown.Maximum;

            decimal value = (decimal)decimalUpDown.Value;

            return value < minimum || value > maximum;

        }


        /// <summary>
        /// Setters are extension methods on any DependencyObject, while getters follow WPF's static
        /// Get accessor form. The Is* wrappers return false for a null control, even for IsChecked,
        /// whose property default is true.
        /// </summary>
        public static void SetServiceParameter(this DependencyObject element, bool value) { element.SetValue(ServiceParameterProperty, value); }
        public static bool GetServiceParameter(DependencyObject element) { return (bool)element.GetValue(ServiceParameterProperty); }
        public static bool IsServiceParameter(this DecimalUpDown decimalUpDown)
        {
            if (decimalUpDown == null) return false;
            return GetServiceParameter(decimalUpDown);
        }

        public static void SetIsChecked(this DependencyObject element, bool value) { element.SetValue(IsCheckedProperty, value); }
        public static bool GetIsChecked(DependencyObject element) { return (bool)element.GetValue(IsCheckedProperty); }
        public static bool IsChecked(this DecimalUpDown decimalUpDown)
        {
            if (decimalUpDown == null) return false;
            return GetIsChecked(decimalUpDown);
        }

        private static void OnIsCheckBoxVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Forces a re-render so the checkbox visibility change is drawn.
            if (d is UIElement element)
                element.InvalidateVisual();
        }

        public static void SetIsCheckBoxVisible(this DependencyObject element, bool value) { element.SetValue(IsCheckBoxVisibleProperty, value); }
        public static bool GetIsCheckBoxVisible(DependencyObject element) { return (bool)element.GetValue(IsCheckBoxVisibleProperty); }
        public static bool IsCheckBoxVisible(this DecimalUpDown decimalUpDown)
        {
            if (decimalUpDown == null) return false;
            return GetIsCheckBoxVisible(decimalUpDown);
        }

        /// <summary>
        /// The only two format strings GetValueConverted_MST recognizes; it compares them by string
        /// value.
        /// </summary>
        public static class FormatString
        {
            public static readonly string FLOAT = "F1";
            public static readonly string INT = "F0";
        }

        #endregion DecimalNumericUpDown
    }
}
