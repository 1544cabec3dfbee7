/*
 * Hosts a device's numeric parameter editors and, for each access mode, decides which of them are
 * shown, which can be edited and which offer a write checkbox. Editors are registered through
 * AddNumericControl or AddParameterRow. Each registration stores a snapshot of its container's
 * grid placement, visibility and row height. With that snapshot, ApplyParameterAccess can move
 * containers into generated columns or category expanders, and RestoreOriginalParameterLayout can
 * put them back. ConfigureDynamicParameterLayout must run before ApplyParameterAccess for any
 * regrouping to happen; otherwise only visibility and row heights change. The PopulateNumerics
 * overloads fill editors from a positional list or a code-keyed saved set, and ValidateForUpload
 * checks sensor offsets before writing.
 */
using NORNEZO.Authorization;
using NORNEZO.Class;
using NORNEZO.Class.Extension;
using NORNEZO.Parameter;
using Xceed.Wpf.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NORNEZO.Interface;
using System.Windows.Media;
using NORNEZO.View;
using MessageBox = System.Windows.MessageBox;

namespace NORNEZO.View
{
    /// <summary>
    /// Base for parameter panels: derived controls register their editors in order, and the
    /// positional PopulateNumerics overload relies on that order.
    /// </summary>
    public class NastawyControl : UserControl, INastawyInterface
    {
        /// <summary>
        /// Upper bound on parameters per generated column; for example, 23 visible parameters in
        /// the plain dynamic layout need Ceiling(23 / 10) = 3 columns.
        /// </summary>
        private const int MaxDynamicRowsPerColumn = 10;
        /// <summary>
        /// Minimum height of each parameter row inside a category expander.
        /// </summary>
        private const double CategorizedParameterMinRowHeight = 52d;
        /// <summary>
        /// Snapshot of where and how a parameter container sat in its original grid, taken at
        /// registration, so the original layout can be rebuilt after the container has been moved
        /// elsewhere.
        /// </summary>
        private sealed class ParameterControlRegistration
        {
            public ParameterControlRegistration(
                DecimalUpDown control,
                FrameworkElement container,
                bool isReadOnly
            )
            {
                Control = control;
                Container = container;
                IsReadOnly = isReadOnly;
                // All values below are read at construction, so registration must happen after the
                // container is in its designed place in the tree, or the snapshot records no
                // parent and default placement.
                OriginalVisibility = container.Visibility;
                // OriginalParent is null when the container is not directly inside a Grid, and
                // OriginalChildIndex is then -1; restore reinserts only containers with a recorded
                // Grid parent.
                OriginalParent = container.Parent as Grid;
                OriginalChildIndex = OriginalParent?.Children.IndexOf(container) ?? -1;
                OriginalGridRow = Grid.GetRow(container);
                OriginalGridColumn = Grid.GetColumn(container);
                OriginalGridRowSpan = Grid.GetRowSpan(container);
                OriginalGridColumnSpan = Grid.GetColumnSpan(container);
                // Containers that are not ParameterRowControl keep a default thickness, which
                // restore never applies because it writes thickness back only to
                // ParameterRowControl.
                OriginalRowBorderThickness =
                    (container as ParameterRowControl)?.RowBorderThickness ?? default;
                // The row definition is held by reference, so ApplyParameterAccess can shrink that
                // row to zero height and later give it back OriginalRowHeight.
                RowDefinition = FindRowDefinition(container);
                OriginalRowHeight = RowDefinition?.Height ?? default;
            }
            public DecimalUpDown Control { get; }
            public FrameworkElement Container { get; }
            public bool IsReadOnly { get; }
            public Visibility OriginalVisibility { get; }
            public Grid? OriginalParent { get; }
            public int OriginalChildIndex { get; }
            public int OriginalGridRow { get; }
            public int OriginalGridColumn { get; }
            public int OriginalGridRowSpan { get; }
            public int OriginalGridColumnSpan { get; }
            public Thickness OriginalRowBorderThickness { get; }
            public RowDefinition? RowDefinition { get; }
            public GridLength OriginalRowHeight { get; }
            /// <summary>
            /// Returns the parent grid's row definition at the container's Grid.Row, or null when
            /// the parent is not a Grid or the index is outside the row definitions.
            /// </summary>
            private static RowDefinition? FindRowDefinition(FrameworkElement container)
            {
                if (container.Parent is not Grid parent)
                    return null;
                int row = Grid.GetRow(container);
                return row < 0 || row >= parent.RowDefinitions.Count
                    ? null
                    : parent.RowDefinitions[row];
            }
        }
        /// <summary>
        /// State of the regrouping layout: the target column grids, the sibling section grids under
        /// their shared root, and the visibilities and row heights those had when configured, which
        /// RestoreOriginalParameterLayout writes back.
        /// </summary>
        private sealed class DynamicParameterLayout
        {
            public DynamicParameterLayout(
                IReadOnlyList<Grid> sections,
                IReadOnlyList<Grid> columns,
                IReadOnlyDictionary<Grid, Grid> sectionsByColumn
            )
            {
                Sections = sections;
                Columns = columns;
                SectionsByColumn = sectionsByColumn;
                // Column index of each column within its section, read from the column's parent
                // element when that is a FrameworkElement, else from the column itself;
                // PrepareDynamicLayout compares it with section children's Grid.Column to decide
                // which children belong to an active column.
                SectionColumnIndexes = columns.ToDictionary(column => column, column =>
                    column.Parent is FrameworkElement dynamicColumn
                        ? Grid.GetColumn(dynamicColumn)
                        : Grid.GetColumn(column));
                SectionVisibilities = sections.ToDictionary(section => section, section => section.Visibility);
                // Saves the visibility of every child of every section, so children collapsed for
                // inactive columns can be restored to their exact earlier state.
                SectionChildVisibilities = sections.SelectMany(section => section.Children.OfType<FrameworkElement>())
                    .ToDictionary(child => child, child => child.Visibility);
                // Row heights are copied into new lists, so later edits to a column's
                // RowDefinitions do not change the saved values.
                RowHeights = columns.ToDictionary(column => column,
                    column => column.RowDefinitions.Select(row => row.Height).ToList());
            }
            public IReadOnlyList<Grid> Sections { get; }
            public IReadOnlyList<Grid> Columns { get; }
            public IReadOnlyDictionary<Grid, Grid> SectionsByColumn { get; }
            public IReadOnlyDictionary<Grid, int> SectionColumnIndexes { get; }
            public IReadOnlyDictionary<Grid, Visibility> SectionVisibilities { get; }
            public IReadOnlyDictionary<FrameworkElement, Visibility> SectionChildVisibilities { get; }
            public IReadOnlyDictionary<Grid, List<GridLength>> RowHeights { get; }
            /// <summary>
            /// Expanders created by the categorized layout; RestoreOriginalParameterLayout detaches
            /// them and clears this list.
            /// </summary>
            public List<FrameworkElement> GeneratedCategoryControls { get; } = new();
            /// <summary>
            /// True while containers are away from their original places;
            /// RestoreOriginalParameterLayout does nothing while it is false.
            /// </summary>
            public bool IsActive { get; set; }
        }
        /// <summary>
        /// Registered editors in registration order; element i receives values[i] in the positional
        /// PopulateNumerics.
        /// </summary>
        public List<DecimalUpDown> DecNumericList { get; set; } = new List<DecimalUpDown>();
        public List<Border> SensorEnabledList = new List<Border>();

        public NastawyComponent? NastawyComponentRef { get; set; }
        public EDeviceType DeviceType { get; protected set; }
        /// <summary>
        /// Set by ApplySensorOffsetFirmwareRevision; once set, ValidateForUpload checks offsets
        /// against the revision instead of each row's own decimal mode.
        /// </summary>
        public uint? SensorOffsetFirmwareRevision { get; private set; }
        /// <summary>
        /// Derived panels override this to put all their parameters behind one capability; null
        /// means visibility comes per parameter from the device's access profile.
        /// </summary>
        protected virtual AppCapability? RequiredParameterCapability => null;
        internal AppCapability? ParameterCapability => RequiredParameterCapability;
        /// <summary>
        /// Below 2, EnableNumerics and ApplyParameterAccess call SwitchSensorEnabledFields(false);
        /// UpdateNumOfSensors and SetDefaultValues pass true only from 2 upward.
        /// </summary>
        public decimal NumOfSensors;
        public OperationDataFlow? OperationDataFlow;
        /// <summary>
        /// Filled in the same order as DecNumericList, because AddNumericControl appends to both.
        /// </summary>
        private readonly List<ParameterControlRegistration> _parameterControls = new();
        /// <summary>
        /// Null until ConfigureDynamicParameterLayout runs; while it is null, ApplyParameterAccess
        /// never regroups parameters.
        /// </summary>
        private DynamicParameterLayout? _dynamicParameterLayout;

        public NastawyControl()
        {
            Unloaded += NastawyControl_Unloaded;
            Loaded += NastawyControl_Loaded;
        }

        private void NastawyControl_Loaded(object? sender, RoutedEventArgs e)
        {
            // Localizes the control's texts whenever it is loaded.
            Localization.ParameterTextLocalizer.Localize(this);
        }

        private void NastawyControl_Unloaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Cleanup detaches both handlers, so after the first unload a later Loaded event
                // no longer triggers localization.
                Cleanup();
            }
            catch 
            {

            }
        }

        /// <summary>
        /// Detaches the two handlers attached in the constructor.
        /// </summary>
        public virtual void Cleanup()
        {
            Unloaded -= NastawyControl_Unloaded;
            Loaded -= NastawyControl_Loaded;
        }

        /// <summary>
        /// Registers an editor: applies the read-only flag, appends it to DecNumericList and
        /// snapshots its container. Without an explicit container, the nearest ParameterRowControl
        /// or Border ancestor is used, else the editor itself.
        /// </summary>
        protected void AddNumericControl(DecimalUpDown control, bool isReadOnly = false, FrameworkElement? parameterContainer = null)
        {
            control.IsReadOnly = isReadOnly;
            DecNumericList.Add(control);
            _parameterControls.Add(
                new ParameterControlRegistration(
                    control,
                    parameterContainer ?? FindParameterContainer(control),
                    isReadOnly
                )
            );
        }

        /// <summary>
        /// Registers a row's embedded editor, with the row's Code as the editor's Uid and the row's
        /// default as both current and default value.
        /// </summary>
        protected void AddParameterRow(ParameterRowControl prc, bool isReadOnly = false)
        {
            prc.PARAM_DecimalUpDown.Uid = prc.Code;
            prc.PARAM_DecimalUpDown.Value = prc.DefaultValue;
            prc.PARAM_DecimalUpDown.DefaultValue = prc.DefaultValue;
            AddNumericControl(prc.PARAM_DecimalUpDown, isReadOnly, prc);

            // For rows that can switch sensor offset resolution, the grid row holding the row gets
            // a minimum height of at least 64, keeping any larger existing minimum; rows outside
            // the defined row range are left alone.
            if (prc.SupportsSensorOffsetResolution && prc.Parent is Grid row
                && Grid.GetRow(prc) is int rowIndex && rowIndex < row.RowDefinitions.Count)
            {
                row.RowDefinitions[rowIndex].MinHeight = Math.Max(
                    row.RowDefinitions[rowIndex].MinHeight,
                    64d);
            }
        }

        /// <summary>
        /// Maps each resolution-capable row's code to whether it uses decimal offsets; two such
        /// rows with the same code would make ToDictionary throw.
        /// </summary>
        public Dictionary<string, bool> GetSensorOffsetDecimalModes()
        {
            return _parameterControls
                .Select(registration => registration.Container)
                .OfType<ParameterRowControl>()
                .Where(row => row.SupportsSensorOffsetResolution)
                .ToDictionary(row => row.Code, row => row.UseDecimalSensorOffset);
        }

        /// <summary>
        /// Rows missing from modes, and all rows when modes is null, are set to non-decimal.
        /// </summary>
        public void ApplySensorOffsetDecimalModes(IReadOnlyDictionary<string, bool>? modes)
        {
            foreach (var row in _parameterControls
                         .Select(registration => registration.Container)
                         .OfType<ParameterRowControl>()
                         .Where(row => row.SupportsSensorOffsetResolution))
            {
                row.UseDecimalSensorOffset = modes != null
                                             && modes.TryGetValue(row.Code, out bool useDecimal)
                                             && useDecimal;
            }
        }

        public void SetAutomaticSensorOffsetResolution(bool automatic)
        {
            foreach (var row in _parameterControls
                         .Select(registration => registration.Container)
                         .OfType<ParameterRowControl>()
                         .Where(row => row.SupportsSensorOffsetResolution))
            {
                row.IsSensorOffsetResolutionAutomatic = automatic;
            }
        }

        /// <summary>
        /// Records the revision and switches each capable row to the decimal mode the revision
        /// implies. With preserveValues, a row whose current value cannot be represented in the new
        /// mode keeps its present mode; rows without a value always switch.
        /// </summary>
        public void ApplySensorOffsetFirmwareRevision(uint revision, bool preserveValues)
        {
            SensorOffsetFirmwareRevision = revision;
            bool useDecimalOffsets = SensorOffsetResolution.UsesDecimals(revision);
            foreach (var row in _parameterControls
                         .Select(registration => registration.Container)
                         .OfType<ParameterRowControl>()
                         .Where(row => row.SupportsSensorOffsetResolution))
            {
                if (preserveValues && row.PARAM_DecimalUpDown.Value is { } currentValue
                    && !SensorOffsetResolution.CanRepresentValue(currentValue, useDecimalOffsets))
                    continue;
                row.UseDecimalSensorOffset = useDecimalOffsets;
            }
        }

        /// <summary>
        /// Records the column grids that parameters may be spread into. Each column's nearest Grid
        /// ancestor is its section, and all sections must sit directly in one shared panel. Every
        /// Grid child of that panel then becomes a section whose visibility is managed. Call it
        /// after the columns are in the tree, since ancestors are looked up now; passing the same
        /// column twice makes ToDictionary throw.
        /// </summary>
        protected void ConfigureDynamicParameterLayout(params Grid[] columns)
        {
            if (columns == null || columns.Length == 0 || columns.Any(column => column == null))
                throw new ArgumentException("Dynamic parameter layout requires at least one column.", nameof(columns));

            var sectionsByColumn = columns.ToDictionary(column => column, FindAncestor<Grid>);
            // The first column's section parent defines the layout root; a column with no Grid
            // ancestor gives a null section and fails here or in the next check.
            if (sectionsByColumn[columns[0]]?.Parent is not Panel layoutRoot)
                throw new InvalidOperationException("Dynamic parameter columns must belong to a shared panel.");
            if (sectionsByColumn.Values.Any(section => section?.Parent != layoutRoot))
                throw new InvalidOperationException("Dynamic parameter columns must belong to the same layout root.");

            // Section visibilities, child visibilities and row heights are captured at this
            // moment, and this is the state a later restore returns to.
            var sections = layoutRoot.Children.OfType<Grid>().ToList();
            _dynamicParameterLayout = new DynamicParameterLayout(sections, columns, sectionsByColumn);
        }

        /// <summary>
        /// Editors become enabled only when enabled is true and they are not read-only.
        /// </summary>
        public void EnableNumerics(bool enabled)
        {
            foreach (var item in DecNumericList)
                item.IsEnabled = enabled && !item.IsReadOnly;

            if (NumOfSensors < 2)
                SwitchSensorEnabledFields(false);
        }
        /// <summary>
        /// Applies an access mode to every registered parameter. It first undoes any earlier
        /// regrouping, then may regroup visible parameters into category expanders or evenly filled
        /// columns. Finally it sets visibility, editability and write-checkbox visibility for each
        /// parameter.
        /// </summary>
        public void ApplyParameterAccess(
            AccessMode mode,
            bool fullModeEditingEnabled,
            bool showWriteSelection,
            bool useCategorizedLayout = true)
        {
            var requestedCapability = RequiredParameterCapability;
            // Without a panel-wide capability, the registered variable codes are first validated
            // against the device's access profile.
            if (!requestedCapability.HasValue)
            {
                AccessPolicy.ValidateParameterAccessProfile(
                    DeviceType,
                    _parameterControls.Select(registration =>
                        registration.Control.GetVariableCode()));
            }

            bool usesParameterAccessProfile = !requestedCapability.HasValue && AccessPolicy.HasParameterAccessProfile(DeviceType);
            // True when at least one registered parameter, visible or not, has a category other
            // than Uncategorized in the profile.
            bool hasCategorizedParameters = usesParameterAccessProfile && _parameterControls.Any(registration =>
                AccessPolicy.GetParameterCategory(
                    DeviceType,
                    registration.Control.GetVariableCode()) != ParameterCategory.Uncategorized);
            // Regrouping needs a profile and a configured layout. It happens in Full mode, and in
            // other modes only when categorized layout is requested and some parameter has a
            // category.
            bool useCategorizedAccessLayout = usesParameterAccessProfile
                                              && _dynamicParameterLayout != null
                                              && (mode == AccessMode.Full
                                                  || (useCategorizedLayout && hasCategorizedParameters));
            // Containers must be back in their original grids before a new layout is built or
            // before plain visibility handling, because both start from the original placement.
            if (_dynamicParameterLayout?.IsActive == true)
                RestoreOriginalParameterLayout();

            if (useCategorizedAccessLayout)
            {
                var visibleParameters = _parameterControls.Where(registration =>
                        AccessPolicy.IsParameterVisible(
                            mode,
                            DeviceType,
                            registration.Control.GetVariableCode())).ToList();
                // Expanders are used only if a visible parameter is categorized and
                // useCategorizedLayout is set; otherwise, such as in Full mode with
                // useCategorizedLayout false, the plain column layout is used.
                if (visibleParameters.Any(registration =>
                        AccessPolicy.GetParameterCategory(
                            DeviceType,
                            registration.Control.GetVariableCode()) != ParameterCategory.Uncategorized)
                    && useCategorizedLayout)
                    ApplyCategorizedParameterLayout(visibleParameters);
                else
                    ApplyDynamicParameterLayout(visibleParameters);
            }

            foreach (var registration in _parameterControls)
            {
                string variableCode = registration.Control.GetVariableCode();
                // With a capability, visibility is all-or-nothing for the panel; otherwise each
                // code is looked up for the device and mode.
                bool visible = requestedCapability.HasValue
                               ? AccessPolicy.Allows(mode, requestedCapability.Value)
                               : AccessPolicy.IsParameterVisible(mode, DeviceType, variableCode);
                // Visible containers get back their original visibility rather than Visible, so a
                // container designed hidden stays hidden.
                registration.Container.Visibility = visible ? registration.OriginalVisibility : Visibility.Collapsed;
                // In the regrouped layouts, row heights are set by the layout code; otherwise a
                // hidden parameter's original grid row shrinks to zero height so it leaves no gap.
                if (!useCategorizedAccessLayout && registration.RowDefinition != null)
                    registration.RowDefinition.Height = visible
                        ? registration.OriginalRowHeight
                        : new GridLength(0);

                // With a capability, editing needs Full-mode editing enabled and the capability
                // allowed. Without one, Full mode follows fullModeEditingEnabled, and other modes
                // allow editing only under an access profile. For example, Full mode with editing
                // disabled leaves every editor disabled, yet write checkboxes still appear when
                // showWriteSelection is set.
                bool canEdit = requestedCapability.HasValue
                                  ? fullModeEditingEnabled && AccessPolicy.Allows(mode, requestedCapability.Value)
                                  : mode == AccessMode.Full
                                    ? fullModeEditingEnabled
                                    : usesParameterAccessProfile;
                // Write selection ignores fullModeEditingEnabled: without a capability, it is
                // allowed in Full mode or under an access profile.
                bool allowWrite = requestedCapability.HasValue
                                  ? AccessPolicy.Allows(mode, requestedCapability.Value)
                                  : mode == AccessMode.Full || usesParameterAccessProfile;
                registration.Control.IsEnabled = visible && canEdit && !registration.IsReadOnly;
                registration.Control.SetIsCheckBoxVisible(
                    showWriteSelection && visible && allowWrite && !registration.IsReadOnly);
            }

            if (NumOfSensors < 2)
                SwitchSensorEnabledFields(false);
        }

        /// <summary>
        /// Groups visible parameters by category, sorted by localized category name without regard
        /// to case in the current UI culture, and packs whole categories into columns of up to
        /// MaxDynamicRowsPerColumn parameters.
        /// </summary>
        private void ApplyCategorizedParameterLayout(IReadOnlyList<ParameterControlRegistration> visibleParameters)
        {
            var layout = _dynamicParameterLayout!;
            var categories = visibleParameters
                .GroupBy(registration => AccessPolicy.GetParameterCategory(
                    DeviceType,
                    registration.Control.GetVariableCode()))
                .OrderBy(group => Localization.LocalizationService.GetString($"ParameterCategory_{group.Key}"),
                    StringComparer.Create(System.Globalization.CultureInfo.CurrentUICulture, true))
                .Select(group => (Category: group.Key, Parameters: group.ToList()))
                .ToList();

            // Greedy packing: a category starts a new shard when adding it would push the current
            // shard past the limit. Categories of 4, 5 and 3 parameters give shards [4, 5] and
            // [3]; a single category larger than the limit still gets a shard of its own.
            var shards = new List<List<(ParameterCategory Category, List<ParameterControlRegistration> Parameters)>>();
            foreach (var category in categories)
            {
                var current = shards.LastOrDefault();
                int currentRows = current == null ? 0 : current.Sum(group => group.Parameters.Count);
                if (current == null || currentRows + category.Parameters.Count > MaxDynamicRowsPerColumn)
                {
                    current = new List<(ParameterCategory Category, List<ParameterControlRegistration> Parameters)>();
                    shards.Add(current);
                }
                current.Add(category);
            }

            // Shards beyond the available columns are merged into the last column, so that column
            // may exceed the limit.
            while (shards.Count > layout.Columns.Count)
            {
                var overflow = shards[layout.Columns.Count];
                shards[layout.Columns.Count - 1].AddRange(overflow);
                shards.RemoveAt(layout.Columns.Count);
            }

            var activeColumns = layout.Columns.Take(shards.Count).ToList();
            PrepareDynamicLayout(activeColumns);
            // Each column gets one Auto-height row per category in its shard; surplus rows, and
            // every row of unused columns, are set to zero height.
            for (int columnIndex = 0; columnIndex < layout.Columns.Count; columnIndex++)
            {
                var column = layout.Columns[columnIndex];
                int rows = columnIndex < shards.Count ? shards[columnIndex].Count : 0;
                while (column.RowDefinitions.Count < rows)
                    column.RowDefinitions.Add(new RowDefinition());
                for (int rowIndex = 0; rowIndex < column.RowDefinitions.Count; rowIndex++)
                    column.RowDefinitions[rowIndex].Height = rowIndex < rows
                        ? GridLength.Auto
                        : new GridLength(0);
            }

            // Expanders go into successive rows of their column and are recorded so restore can
            // remove them.
            for (int columnIndex = 0; columnIndex < shards.Count; columnIndex++)
            {
                var column = layout.Columns[columnIndex];
                var shard = shards[columnIndex];
                for (int categoryIndex = 0; categoryIndex < shard.Count; categoryIndex++)
                {
                    var category = shard[categoryIndex];
                    var expander = CreateParameterCategoryExpander(category.Category, category.Parameters);
                    Grid.SetRow(expander, categoryIndex);
                    column.Children.Add(expander);
                    layout.GeneratedCategoryControls.Add(expander);
                }
            }
            layout.IsActive = true;
        }

        /// <summary>
        /// Builds a collapsed expander headed by the localized category name and parameter count,
        /// for example a name followed by "(3)", holding the containers stacked one per row.
        /// </summary>
        private Expander CreateParameterCategoryExpander(
            ParameterCategory category,
            IReadOnlyList<ParameterControlRegistration> parameters)
        {
            var parameterPanel = new Grid();
            for (int parameterRow = 0; parameterRow < parameters.Count; parameterRow++)
            {
                var registration = parameters[parameterRow];
                var container = registration.Container;
                parameterPanel.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto,
                    MinHeight = CategorizedParameterMinRowHeight
                });
                // Row, column and spans are reset because the container still carries the
                // placement it had in its original grid.
                Grid.SetRow(container, parameterRow);
                Grid.SetColumn(container, 0);
                Grid.SetRowSpan(container, 1);
                Grid.SetColumnSpan(container, 1);
                // PrepareDynamicLayout collapsed every container, so each one moved here gets its
                // original visibility back.
                container.Visibility = registration.OriginalVisibility;
                if (container is ParameterRowControl row)
                {
                    // Every row except the last gets a bottom border as a separator.
                    row.RowBorderThickness = parameterRow == parameters.Count - 1
                        ? new Thickness(0)
                        : new Thickness(0, 0, 0, 1);
                }
                parameterPanel.Children.Add(container);
            }

            string categoryName = Localization.LocalizationService.GetString($"ParameterCategory_{category}");
            return new Expander
            {
                Tag = category,
                Header = new TextBlock
                {
                    Text = $"{categoryName} ({parameters.Count})",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(6, 3, 6, 3)
                },
                Content = parameterPanel,
                IsExpanded = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD7, 0xD7, 0xD7)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Detaches all registered containers from their current parents and collapses them, then
        /// shows only the sections and section children that belong to active columns, each with
        /// its saved visibility. Containers must be detached before being added to a column, since
        /// a WPF element can have only one logical parent.
        /// </summary>
        private void PrepareDynamicLayout(IReadOnlyList<Grid> activeColumns)
        {
            var layout = _dynamicParameterLayout!;
            var activeSections = activeColumns.Select(column => layout.SectionsByColumn[column]).ToHashSet();
            foreach (var registration in _parameterControls)
            {
                if (registration.Container.Parent is Panel currentParent)
                    currentParent.Children.Remove(registration.Container);
                registration.Container.Visibility = Visibility.Collapsed;
            }

            foreach (var section in layout.Sections)
                section.Visibility = activeSections.Contains(section) ? layout.SectionVisibilities[section] : Visibility.Collapsed;

            foreach (var child in layout.SectionChildVisibilities.Keys)
            {
                var childSection = child.Parent as Grid;
                int childColumnIndex = Grid.GetColumn(child);
                // A section child stays visible only if its section hosts an active column and the
                // child sits at that column's index within the section.
                bool activeChild = activeColumns.Any(column =>
                    ReferenceEquals(layout.SectionsByColumn[column], childSection)
                    && layout.SectionColumnIndexes[column] == childColumnIndex);
                child.Visibility = activeChild
                    ? layout.SectionChildVisibilities[child]
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Spreads visible parameters, in registration order, over as few columns as the limit
        /// requires, and balances the counts across those columns.
        /// </summary>
        private void ApplyDynamicParameterLayout(IReadOnlyList<ParameterControlRegistration> visibleParameters)
        {
            var layout = _dynamicParameterLayout!;
            int requiredColumns = visibleParameters.Count == 0
                ? 0
                : (int)Math.Ceiling(visibleParameters.Count / (double)MaxDynamicRowsPerColumn);
            int activeColumnCount = Math.Min(layout.Columns.Count, requiredColumns);
            var activeColumns = layout.Columns.Take(activeColumnCount).ToList();
            PrepareDynamicLayout(activeColumns);

            // With no visible parameters, every section is collapsed; the layout is still marked
            // active so the next call restores it.
            if (activeColumnCount == 0)
            {
                layout.IsActive = true;
                return;
            }

            // Per-column counts differ by at most one, and the first columns take the extra rows:
            // 23 parameters in 3 columns give 8, 8 and 7. With fewer columns than required, counts
            // exceed the limit; 25 parameters in 2 columns give 13 and 12.
            int baseRows = visibleParameters.Count / activeColumnCount;
            int remainingRows = visibleParameters.Count % activeColumnCount;
            for (int columnIndex = 0; columnIndex < layout.Columns.Count; columnIndex++)
            {
                var column = layout.Columns[columnIndex];
                int rows = columnIndex < activeColumnCount
                    ? baseRows + (columnIndex < remainingRows ? 1 : 0) : 0;
                while (column.RowDefinitions.Count < rows)
                    column.RowDefinitions.Add(new RowDefinition());
                // Used rows share the column height equally as star rows; the rest collapse to
                // zero.
                for (int rowIndex = 0; rowIndex < column.RowDefinitions.Count; rowIndex++)
                    column.RowDefinitions[rowIndex].Height = rowIndex < rows
                        ? new GridLength(1, GridUnitType.Star)
                        : new GridLength(0);
            }

            // Walks the visible list column by column, so the first column holds the first
            // parameters in registration order.
            int visibleIndex = 0;
            for (int columnIndex = 0; columnIndex < activeColumnCount; columnIndex++)
            {
                int rows = baseRows + (columnIndex < remainingRows ? 1 : 0);
                for (int rowIndex = 0; rowIndex < rows; rowIndex++)
                {
                    var registration = visibleParameters[visibleIndex++];
                    var container = registration.Container;
                    Grid.SetRow(container, rowIndex);
                    Grid.SetColumn(container, 0);
                    Grid.SetRowSpan(container, 1);
                    Grid.SetColumnSpan(container, 1);
                    container.Visibility = registration.OriginalVisibility;
                    if (container is ParameterRowControl row)
                    {
                        row.RowBorderThickness = rowIndex == rows - 1
                            ? new Thickness(0)
                            : new Thickness(0, 0, 0, 1);
                    }
                    layout.Columns[columnIndex].Children.Add(container);
                }
            }

            layout.IsActive = true;
        }

        /// <summary>
        /// Reverses the dynamic or categorized layout: detaches containers and generated expanders,
        /// trims each column back to its saved rows and heights, reinserts containers into their
        /// original grids and restores saved section visibilities.
        /// </summary>
        private void RestoreOriginalParameterLayout()
        {
            var layout = _dynamicParameterLayout;
            if (layout == null || !layout.IsActive)
                return;

            foreach (var registration in _parameterControls)
            {
                if (registration.Container.Parent is Panel currentParent)
                    currentParent.Children.Remove(registration.Container);
            }
            foreach (var generated in layout.GeneratedCategoryControls)
            {
                if (generated.Parent is Panel currentParent)
                    currentParent.Children.Remove(generated);
            }
            layout.GeneratedCategoryControls.Clear();

            foreach (var column in layout.Columns)
            {
                var originalHeights = layout.RowHeights[column];
                // Rows added by the layouts are removed from the end, and the saved heights are
                // reapplied to the remaining rows.
                while (column.RowDefinitions.Count > originalHeights.Count)
                    column.RowDefinitions.RemoveAt(column.RowDefinitions.Count - 1);
                for (int rowIndex = 0; rowIndex < originalHeights.Count; rowIndex++)
                    column.RowDefinitions[rowIndex].Height = originalHeights[rowIndex];
            }

            // Reinserting in ascending original index rebuilds the original child order; the index
            // is clamped to the parent's current child count so Insert never goes out of range.
            foreach (var registration in _parameterControls.Where(registration =>
                         registration.OriginalParent != null).OrderBy(registration => registration.OriginalChildIndex))
            {
                Grid.SetRow(registration.Container, registration.OriginalGridRow);
                Grid.SetColumn(registration.Container, registration.OriginalGridColumn);
                Grid.SetRowSpan(registration.Container, registration.OriginalGridRowSpan);
                Grid.SetColumnSpan(registration.Container, registration.OriginalGridColumnSpan);
                registration.Container.Visibility = registration.OriginalVisibility;
                if (registration.Container is ParameterRowControl row)
                    row.RowBorderThickness = registration.OriginalRowBorderThickness;
                int insertIndex = Math.Min(registration.OriginalChildIndex, registration.OriginalParent!.Children.Count);
                registration.OriginalParent.Children.Insert(insertIndex, registration.Container);
            }

            // Section children are restored before the sections themselves, each to the value
            // captured at configuration.
            foreach (var original in layout.SectionChildVisibilities)
                original.Key.Visibility = original.Value;
            foreach (var original in layout.SectionVisibilities)
                original.Key.Visibility = original.Value;
            layout.IsActive = false;
        }

        /// <summary>
        /// Climbs from the element's parent, preferring the logical parent and falling back to the
        /// visual one, and returns the first ancestor of type T, or null at the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject element)
            where T : DependencyObject
        {
            DependencyObject? current = GetParent(element);
            while (current != null)
            {
                if (current is T typed)
                    return typed;
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Climbs from the editor toward this control and returns the first ParameterRowControl or
        /// Border ancestor; if none appears before this control or the root, the editor is its own
        /// container.
        /// </summary>
        private FrameworkElement FindParameterContainer(DecimalUpDown control)
        {
            DependencyObject? current = control;
            while (current != null && current != this)
            {
                current = GetParent(current);
                if (current is ParameterRowControl parameterRow)
                    return parameterRow;
                if (current is Border border)
                    return border;
            }

            return control;
        }

        /// <summary>
        /// Logical parent first, visual parent only when there is no logical one.
        /// </summary>
        private static DependencyObject? GetParent(DependencyObject element)
        {
            if (element is FrameworkElement frameworkElement && frameworkElement.Parent != null)
                return frameworkElement.Parent;

            return System.Windows.Media.VisualTreeHelper.GetParent(element);
        }

        /// <summary>
        /// Resets every editor to its default, then enables sensor fields only for two or more
        /// sensors.
        /// </summary>
        public void SetDefaultValues()
        {
            foreach (var item in DecNumericList)
                item.Value = item.DefaultValue;

            SwitchSensorEnabledFields(NumOfSensors >= 2);
        }

        /// <summary>
        /// Assigns values by position, so the list must match registration order and count. On a
        /// count mismatch or any failure while assigning, an error box is shown. If editors exist,
        /// a second box announces defaults and they are loaded.
        /// </summary>
        public void PopulateNumerics(List<decimal> values)
        {
            try
            {
                if (DecNumericList?.Count != values.Count)
                    throw new Exception(Localization.LocalizationService.GetString("ParameterSet_CountMismatch"));

                for (int i = 0; i < values.Count; i++)
                {
                    DecNumericList[i].Value = values[i];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    Localization.LocalizationService.GetString("ParameterSet_OpenTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                if (DecNumericList?.Count != 0)
                {
                    MessageBox.Show(
                        Localization.LocalizationService.GetString("ParameterSet_OpenDefault"),
                        Localization.LocalizationService.GetString("ParameterSet_OpenTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    SetDefaultValues();
                }
            }
        }

        /// <summary>
        /// Loads a saved parameter set by variable code; sensor offset decimal modes from the set
        /// are applied before any value is assigned.
        /// </summary>
        public virtual void PopulateNumerics(JSONConverter.NastawConf nastaw, bool warnAboutCount = true)
        {
            ApplySensorOffsetDecimalModes(SensorOffsetResolution.GetModes(nastaw));
            // MSTX panels without a capability take the normalized preset: editors whose code is
            // absent get their default, with no count check and no message.
            if (DeviceType == EDeviceType.MSTX
                && RequiredParameterCapability == null
                && nastaw.dataNastaw != null)
            {
                var normalized = MstxPresetCompatibility.Normalize(nastaw.dataNastaw);
                foreach (var item in DecNumericList)
                    item.Value = normalized.TryGetValue(item.GetVariableCode(), out var value)
                        ? value
                        : item.DefaultValue;
                return;
            }
            try
            {
                // A missing data set is thrown as NullReferenceException and handled by the
                // general catch below, which loads defaults and shows an error.
                var rawParameters = nastaw.dataNastaw
                    ?? throw new NullReferenceException(
                        Localization.LocalizationService.GetString("ParameterSet_DataMissing"));
                // A count mismatch takes the lenient path below: editors with a matching code are
                // loaded and the rest take their defaults.
                if (DecNumericList.Count != rawParameters.Count)
                    throw new ParameterCountException(
                        Localization.LocalizationService.GetString("ParameterSet_CountMismatch"));

                // Restore consecutively each individual parameter by the code.
                foreach (var item in DecNumericList)
                {
                    var code = item.GetVariableCode();
                    // With equal counts, a missing code fails the whole load; the general catch
                    // then resets all editors to defaults, including any already assigned in this
                    // loop.
                    if (!rawParameters.TryGetValue(code, out var value))
                    {
                        throw new Exception(Localization.LocalizationService.Format(
                            "ParameterSet_MissingValueFormat", code));
                    }

                    item.Value = value;
                }
            }
            catch (ParameterCountException e)
            {
                // dataNastaw is non-null here, because the count exception is thrown only after
                // the null check.
                var rawParameters = nastaw.dataNastaw;
                foreach (var item in DecNumericList)
                {
                    var code = item.GetVariableCode();
                    if (rawParameters.ContainsKey(code))
                        item.Value = rawParameters[code];
                    else
                        item.Value = item.DefaultValue;
                }

                if (warnAboutCount)
                {
                    // The warning is shown on the UI thread through the application dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            Localization.LocalizationService.Format(
                                "ParameterSet_LoadDefaultsWarningFormat", e.Message),
                            Localization.LocalizationService.GetString("Common_Warning"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                    });
                }
            }
            catch (Exception e)
            {
                // When no editors are registered, nothing is reset or reported.
                if (DecNumericList.Any())
                {
                    SetDefaultValues();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            Localization.LocalizationService.Format(
                                "ParameterSet_LoadErrorFormat", e.Message),
                            Localization.LocalizationService.GetString(
                                "ParameterSet_LoadErrorTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    });
                }
            }
        }

        /// <summary>
        /// Marks a count mismatch so it can be caught apart from other load failures.
        /// </summary>
        private class ParameterCountException : Exception
        {
            public ParameterCountException(string message) : base(message) { }
        }

        /// <summary>
        /// Stores the count and enables sensor fields only for two or more sensors.
        /// </summary>
        protected void UpdateNumOfSensors(decimal numOfSensors)
        {
            NumOfSensors = numOfSensors;
            SwitchSensorEnabledFields(NumOfSensors >= 2);
        }

        /// <summary>
        /// Called with false whenever fewer than two sensors are configured, and with the result of
        /// the two-sensor test elsewhere.
        /// </summary>
        protected void SwitchSensorEnabledFields(bool on)
        {
        }

        /// <summary>
        /// Checks sensor offset values before upload, only for rows that support resolution
        /// switching, are selected for writing, are not read-only and hold a value. A row is
        /// checked only if writable: always in full mode, otherwise only when the device's profile
        /// shows it in the current access mode. A known firmware revision takes precedence;
        /// otherwise the row's own decimal mode is used.
        /// </summary>
        public virtual void ValidateForUpload()
        {
            foreach (var registration in _parameterControls)
            {
                if (registration.Container is not ParameterRowControl row
                    || !row.SupportsSensorOffsetResolution || !registration.Control.IsChecked()
                    || registration.Control.IsReadOnly
                    || !registration.Control.Value.HasValue)
                    continue;
                bool writable = Static.IsFullMode
                                || (AccessPolicy.HasParameterAccessProfile(DeviceType)
                                    && AccessPolicy.IsParameterVisible(
                                        Static.CurrentAccessMode, DeviceType, row.Code));
                if (!writable)
                    continue;
                if (SensorOffsetFirmwareRevision.HasValue)
                    SensorOffsetResolution.ValidateFirmwareValue(
                        row.Code, registration.Control.Value.Value,
                        SensorOffsetFirmwareRevision.Value);
                else
                    SensorOffsetResolution.ValidateValue(
                        row.Code, registration.Control.Value.Value,
                        row.UseDecimalSensorOffset);
            }
        }
        /// <summary>
        /// Overridable hook; the base does nothing.
        /// </summary>
        public virtual void SleepUI()
        {

        }
        /// <summary>
        /// Overridable hook; the base does nothing.
        /// </summary>
        public virtual void AwakeUI()
        {

        }
    }
}
