/*
 * Walks a WPF element tree and replaces display text with strings from
 * ParameterTextLocalizationService. The public entry decides once, from the root alone, whether
 * the tree shows an MSTX device, and passes that flag to every recursive call. For MSTX, parameter
 * rows build their name and help keys from the row code. For other trees, the text already shown
 * is used as the key. Each element has its type-specific text handled first, then its string
 * tooltip, then its logical and visual children. One visited set is shared across the whole walk,
 * so an element reached through both trees is localized only once.
 */
using NORNEZO.Class;
using NORNEZO.Parameter;
using NORNEZO.View;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NORNEZO.Localization
{
    public static class ParameterTextLocalizer
    {
        public static void Localize(DependencyObject? root)
        {
            if (root is null)
            {
                return;
            }

            // The MSTX flag comes from the root only; a nested NastawyControl further down does
            // not change it.
            Localize(root, new HashSet<DependencyObject>(), root is NastawyControl { DeviceType: EDeviceType.MSTX });
        }

        private static void Localize(DependencyObject element, ISet<DependencyObject> visited, bool isMstx)
        {
            // Processing an element a second time would look up its already localized text as a
            // key, and revisiting could also loop forever.
            if (!visited.Add(element))
            {
                return;
            }

            switch (element)
            {
                case ParameterRowControl parameterRow:
                    // For MSTX the key is built from the code, e.g. Code "P01" gives
                    // "MSTX_P01_Name"; otherwise the current Description is the key.
                    // SetCurrentValue changes the value without removing bindings.
                    parameterRow.SetCurrentValue(
                        ParameterRowControl.DescriptionProperty,
                        ParameterTextLocalizationService.GetString(isMstx ? $"MSTX_{parameterRow.Code}_Name" : parameterRow.Description));
                    if (isMstx)
                    {
                        // The tooltip is set as a plain string, and each combo option refreshes
                        // its own text.
                        parameterRow.ToolTip = ParameterTextLocalizationService.GetString($"MSTX_{parameterRow.Code}_Help");
                        foreach (ParameterOption option in parameterRow.ComboBoxItems)
                        {
                            option.RefreshLocalization();
                        }
                    }
                    break;

                // Skips TextBlocks whose Text has no local value, such as default or
                // style-supplied text.
                case TextBlock textBlock when textBlock.ReadLocalValue(TextBlock.TextProperty) != DependencyProperty.UnsetValue:
                    LocalizeText(textBlock, TextBlock.TextProperty, textBlock.Text);
                    break;
                case Run run:
                    LocalizeText(run, Run.TextProperty, run.Text);
                    break;
                // Must come before the ContentControl case because HeaderedContentControl derives
                // from it. If the header is not a string, the guard fails and the next case can
                // still localize string Content.
                case HeaderedContentControl headeredContentControl when headeredContentControl.Header is string header:
                    headeredContentControl.SetCurrentValue(
                        HeaderedContentControl.HeaderProperty,
                        ParameterTextLocalizationService.GetString(header));
                    break;
                case ContentControl contentControl when contentControl.Content is string content:
                    contentControl.SetCurrentValue(
                        ContentControl.ContentProperty,
                        ParameterTextLocalizationService.GetString(content));
                    break;
            }

            // Applies to any FrameworkElement with a string tooltip, in addition to whatever the
            // switch changed.
            if (element is FrameworkElement frameworkElement && frameworkElement.ToolTip is string toolTip)
            {
                frameworkElement.SetCurrentValue(
                    FrameworkElement.ToolTipProperty,
                    ParameterTextLocalizationService.GetString(toolTip));
            }

            // The children are copied into an array first, so the enumeration is not disturbed if
            // localizing a child changes the logical children.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToArray())
            {
                Localize(child, visited, isMstx);
            }

            // VisualTreeHelper only accepts visuals, so content elements such as Run are reached
            // only through the logical tree.
            if (element is System.Windows.Media.Visual)
            {
                int visualChildCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < visualChildCount; i++)
                {
                    Localize(System.Windows.Media.VisualTreeHelper.GetChild(element, i), visited, isMstx);
                }
            }
        }

        /// <summary>
        /// The property is written only when the lookup returns different text, so untranslated
        /// text keeps its original value source.
        /// </summary>
        private static void LocalizeText(DependencyObject element, DependencyProperty property, string sourceText)
        {
            string localized = ParameterTextLocalizationService.GetString(sourceText);
            if (localized != sourceText)
            {
                element.SetCurrentValue(property, localized);
            }
        }
    }
}
