using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Converter replacing Collapsed-Mode by IsVisible at Bindings.
    /// Intended to control the visibility of an ui-element by a number of controls that controle the relevance of this ui element
    /// 
    /// sample
    /// 
    /// <TextBox VerticalAlignment="Center">
    ///     <TextBox.Visibility>
    ///         <MultiBinding Converter="{StaticResource confAcceptToVisibilityConverter}" ConverterParameter="And">
    ///             <Binding ElementName="CalibrateDiameterP11OrP12_cbox" Path="IsChecked"/>
    ///             <Binding ElementName="IdentifikationCBox" Path="SelectedItem.AutoPositioning"/>
    ///         </MultiBinding>
    ///     </TextBox.Visibility>
    /// </TextBox>
    /// 
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class MultiBoolean2Boolean : IMultiValueConverter
    {
        /// <summary>
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="values">bool[]</param>
        /// <param name="targetType">typeof(Visibility)</param>
        /// <param name="parameter">string, one of And, Or</param>
        /// <param name="culture"></param>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With no bindings, the result is true.
            if (values.Length == 0)
            {
                return true;
            }
            // A non-bool value, such as DependencyProperty.UnsetValue before a binding resolves,
            // or null, returns true at once, even if other values are false.
            if (!(values[0] is bool))
            {
                return true; // Unbound
            }
            // A single bound value is returned unchanged.
            bool result = (bool)values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (!(values[i] is bool))
                {
                    return true; // Unbound
                }
                var value = (bool)values[i];
                // Any parameter other than exactly "Or", including null or different casing,
                // combines with And. For example, [true, false] gives false with And and true with
                // Or.
                switch (parameter as string)
                {
                    default:
                    case "And": result &= value; break;
                    case "Or": result |= value; break;
                }
            }
            return result;
        }

        /// <summary>
        /// does not support Two-Way-Binding
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only bool targets receive the value when it is a bool. Every other slot stays null.
            var result = new object[targetTypes.Length];
            for (int i = 0; i < targetTypes.Length; i++)
            {
                if (targetTypes[i].FullName == typeof(bool).FullName && value is bool)
                {
                    result[i] = value;
                }
            }
            return result;
        }
    }
}
