// Stand-in for MaterialDesignThemes.Wpf.Card from the MaterialDesignThemes package (Material Design In XAML),
// which NuGet here does not serve: a plain content container that keeps Padding, Background and Content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        static Card()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(Card),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(Card)) { VisualTree = border }));
        }
    }
}
