/*
 * Builds the NFC settings view at runtime from the parameter definitions of a ParamREV1 schema.
 * The constructor sets the device type and makes the control its own DataContext. BuildColumns
 * then splits the definitions into cards of up to twelve ParameterRowControl rows, registers each
 * row through AddParameterRow and adds the cards to PART_ColumnsPanel. UpdateColumnSizes runs on
 * SizeChanged and Loaded and sizes every card for three columns across the viewport and the
 * control's height. PopulateNumerics later fills the registered numerics from a configuration
 * dictionary and falls back to each control's default value.
 */
using MaterialDesignThemes.Wpf;
using NORNEZO.Class;
using static NORNEZO.Class.JSONConverter;
using NORNEZO.Class.Extension;
using NORNEZO.NFC.Model;
using NORNEZO.NFC.Schemas;
using NORNEZO.Parameter;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Xceed.Wpf.Toolkit;

namespace NORNEZO.View.NastawyControls {
    public partial class NastawyControl_NFC : NastawyControl {
        public ObservableCollection<NFCParameterViewModel> Parameters { get; } = new ObservableCollection<NFCParameterViewModel>();

        public NastawyControl_NFC() {
            InitializeComponent();
            DeviceType = EDeviceType.NFC;
            // Bindings in the markup resolve against this control's own properties, such as
            // Parameters.
            DataContext = this;
            ParamREV1 schema = new();   
            List<NFCParameterDefinition> list = schema.Parameters.ToList();   
            BuildColumns(list);
        }

        private void BuildColumns(List<NFCParameterDefinition> list) {
            // The division is done in floating point so that a partial last column still counts:
            // for example, 30 definitions give 30 / 12.0 = 2.5, which rounds up to 3 cards.
            int totalColumns = (int)Math.Ceiling(list.Count / 12.0);
            for (int col = 0; col < totalColumns; col++) {
                Card card = new() {
                    Margin = new Thickness(5),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left, 
                    VerticalAlignment = VerticalAlignment.Stretch,
                };

                Border container = new() {
                    Margin = new Thickness(5, 0, 5, 0),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };

                Grid grid = new() {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                for (int i = 0; i < 12; i++) {
                    grid.RowDefinitions.Add(new RowDefinition {
                        Height = new GridLength(1, GridUnitType.Star)
                    });
                }

                // With 30 definitions, card 0 ends at index min(12, 30) - 1 = 11 and card 2 ends
                // at min(36, 30) - 1 = 29.
                int lastIndexInColumn = Math.Min((col + 1) * 12, list.Count) - 1;

                for (int row = 0; row < 12; row++) {
                    int index = col * 12 + row;
                    // Only the last card can run short. Its unused rows stay empty but still take
                    // an equal star share of the height.
                    if (index >= list.Count)
                        break;

                    NFCParameterDefinition def = list[index];

                    // The Ci row uses a fixed description key, while its tooltip keeps the schema
                    // text. Read-only rows and the nt and 8i codes start unchecked.
                    ParameterRowControl rc = new() {
                        Margin = new Thickness(0),
                        Description = (def.Code == "Ci") ? "NFC_Ci_Name" : def.Description,
                        ToolTip =  def.Description,
                        Code = def.Code,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        IsChecked = !def.IsReadOnly && def.Code is not ("nt" or "8i"),

                        Minimum = Convert.ToDecimal(def.Minimum),
                        Maximum = Convert.ToDecimal(def.Maximum),
                        DefaultValue = Convert.ToDecimal(def.DefaultValue),
                        Increment = def.Increment,
                        StringFormat = def.StringFormat,
                        WithComboBox = def.HasOptions
                    };

                    if (def.HasOptions) {
                        // Each schema option is copied into a new ParameterOption with the same
                        // tag and content.
                        rc.ComboBoxItems = (new ObservableCollection<ParameterOption>(
                            def.Options.Select(o => new ParameterOption {
                                Tag = o.Tag,
                                Content = o.Content
                            })));
                    }

                    // Only the final row of each card loses its row border.
                    if (index == lastIndexInColumn) {
                        rc.RowBorderThickness = new Thickness(0);
                    }

                    Grid.SetRow(rc, row);
                    grid.Children.Add(rc);

                    // The definition's read-only flag is passed on, so registration can tell
                    // editable rows from fixed ones.
                    AddParameterRow(rc, def.IsReadOnly);
                }

                container.Child = grid;
                card.Content = container;
                PART_ColumnsPanel.Children.Add(card);
            }

            // Both handlers are attached once, after all cards exist. Loaded gives a first pass
            // once real sizes are known.
            SizeChanged += (s, e) => UpdateColumnSizes();
            Loaded += (s, e) => UpdateColumnSizes();
        }

        private void UpdateColumnSizes() {
            double scrollbarHeight = SystemParameters.HorizontalScrollBarHeight; 
            // The height reserves room for the horizontal scrollbar plus a 15-unit margin. Before
            // layout, ActualHeight is 0, so the method returns without changes.
            double availableHeight = ActualHeight - scrollbarHeight - 15;
            if (availableHeight <= 0) {
                return;
            }

            // When the scroll viewer is missing or not yet measured (width of 1 or less), the
            // control's own width minus 15 is used instead.
            double viewportWidth = PART_ScrollViewer?.ViewportWidth ?? 0;
            if (viewportWidth <= 1)
                viewportWidth = ActualWidth - 15;

            int columns = 3;
            double spacing = 10;

            double spacingTotal = columns * spacing;
            // Three columns share the width after 10 units of spacing each. A viewport of 990
            // gives (990 - 30) / 3 = 320. A viewport of 600 gives 190, which is raised to the 220
            // floor, so the cards together become wider than the viewport.
            double columnWidth = Math.Max(220, (viewportWidth - spacingTotal) / columns);

            // Children that are not Card instances keep their size.
            foreach (UIElement child in PART_ColumnsPanel.Children) {
                if (child is Card card) {
                    card.Width = columnWidth;
                    card.Height = availableHeight;

                    if (card.Content is Border container) {
                        if (container.Child is Grid grid) {
                            // The grid is kept 20 units shorter than its card and never goes below
                            // zero.
                            grid.Height = Math.Max(0, availableHeight - 20); 
                        }
                    }
                }
            }
        }

        public override void PopulateNumerics(NastawConf nastaw, bool warnAboutCount = true) {
            // Without a value dictionary, the base class handles population.
            if (nastaw.dataNastaw == null) {
                base.PopulateNumerics(nastaw, warnAboutCount);
                return;
            }

            foreach (DecimalUpDown num in DecNumericList) {
                string variable = num.GetVariableCode();
                bool found = nastaw.dataNastaw.TryGetValue(variable, out decimal val);
                // The lookup falls back to the control's Name only when it has no variable code.
                if (found == false && variable.Length == 0) {
                   found = nastaw.dataNastaw.TryGetValue(num.Name, out val);
                }

                // A missing key resets the control to its default value and unchecks it. Found
                // values leave the checked state as it was.
                num.Value = found ? val : num.DefaultValue;

                if (found == false) {
                    num.SetIsChecked(false);
                }

            }
        }
    }

}
