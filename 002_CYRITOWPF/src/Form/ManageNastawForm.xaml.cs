/*
 * Lists the saved parameter sets from JSONConverter, newest first, and lets the user filter, add,
 * edit, delete or pick one; a pick is returned through Nastaw with DialogResult true.
 * PopulateNastawyLv reloads the list at startup and again whenever an add or edit dialog closes. A
 * PresetLibraryException from loading, deleting or opening marks the library unavailable, empties
 * the list and shows an error banner. ApplyAccessPolicy recomputes which buttons are enabled from
 * library availability, the selection and the user's capabilities, and it reruns on selection
 * changes and when the authentication type changes.
 */
using NORNEZO.Authorization;
using NORNEZO.Class;
using static NORNEZO.Class.JSONConverter;
using static NORNEZO.Class.Static;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NORNEZO.Properties;

namespace NORNEZO.Form
{
    /// <summary>
    ///     Interakční logika pro ManageNastawForm.xaml
    /// </summary>
    public partial class ManageNastawForm : Window
    {
        /// <summary>
        /// A new instance is created on every edit click, so no dialog state carries over between
        /// uses.
        /// </summary>
        private EditNastawForm Edit;
        private EditNastawForm Add;
        /// <summary>
        /// Set to true only after GetSortedList succeeds, and reset by any library error; every
        /// button handler checks it again before acting.
        /// </summary>
        private bool _libraryAvailable;

        /// <summary>
        /// Filled by ok_btn_Click from a fresh GetNastaw read by name, not from the list item
        /// itself.
        /// </summary>
        public NastawConf Nastaw { get; set; }
        public ObservableCollection<NastawConf> NastawDataList { get; private set; } = new ObservableCollection<NastawConf>();

        public ManageNastawForm()
        {
            InitializeComponent();
            DataContext = this;
            PopulateNastawyLv();
            // Preselects the set whose name matches the recently opened setting; when no name
            // matches, the null item is skipped and nothing is selected.
            UpdateSelectedItem(NastawDataList.FirstOrDefault(item => item.nameNastaw == Settings.Default.RecentlyOpened));
            ApplyAccessPolicy();
            Authenticate.UTypeChanged += Authenticate_UTypeChanged;
            // The event is static, so unsubscribing on close stops it from calling
            // ApplyAccessPolicy on a closed window.
            Closed += (_, _) => Authenticate.UTypeChanged -= Authenticate_UTypeChanged;
        }

        private void Authenticate_UTypeChanged(Authenticate.AUTH_TYPE auth)
        {
            ApplyAccessPolicy();
        }

        private void ApplyAccessPolicy()
        {
            // Add and remove require ManageParameterSets, while edit depends only on whether the
            // selected item is editable; OK needs just an available library and a selection.
            var canManageParameterSets = _libraryAvailable
                && Authenticate.HasCapability(AppCapability.ManageParameterSets);
            add_btn.IsEnabled = canManageParameterSets;
            edit_btn.IsEnabled = _libraryAvailable
                && JSONConverter.NastawEditable(nastawy_lb.SelectedItem as NastawConf);
            remove_btn.IsEnabled = canManageParameterSets && !(nastawy_lb.SelectedIndex < 0);
            ok_btn.IsEnabled = _libraryAvailable && !(nastawy_lb.SelectedIndex < 0);
        }

        private void InitAddForm()
        {
            // The sub-dialog gets this window's owner, not this window, as its owner.
            Add = new EditNastawForm { Owner = Owner };
            Add.SetAction(EditNastawForm.ACTION.ADD);
            // The list is reloaded on every close, whether or not the dialog saved anything.
            Add.Closing += EditOnClosing;
        }

        private void InitEditForm()
        {
            Edit = new EditNastawForm { Owner = Owner };
            Edit.SetAction(EditNastawForm.ACTION.EDIT);
            Edit.Closing += EditOnClosing;
        }

        private void UpdateSelectedItem(NastawConf item)
        {
            if (item != null)
            {
                // Matches by nameNastaw rather than by reference.
                var index = IndexOf(item);
                if (index >= 0 && NastawDataList.Count > index)
                {
                    nastawy_lb.SelectedIndex = index;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first entry with the same name, or -1 when none matches.
        /// </summary>
        private int IndexOf(NastawConf item)
        {
            var index = -1;
            foreach (var conf in NastawDataList)
            {
                if (conf.nameNastaw == item.nameNastaw)
                {
                    index = NastawDataList.IndexOf(conf);
                    break;
                }
            }
            return index;
        }

        private void PopulateNastawyLv()
        {
            // Buttons are disabled before loading, so they stay off if loading throws.
            _libraryAvailable = false;
            ApplyAccessPolicy();
            // The old position is restored by index, not by item. If a reload reorders the list,
            // the same index can show a different set. If the list shrinks, for example to 2 items
            // while index 2 was selected, Count > 2 fails and nothing is selected.
            var selectedIndex = nastawy_lb.SelectedIndex;
            nastawy_lb.SelectedIndex = -1;
            NastawDataList.Clear();

            try
            {
                var list = GetSortedList();
                _libraryAvailable = true;
                libraryErrorText.Text = string.Empty;
                libraryErrorBanner.Visibility = Visibility.Collapsed;

                foreach (NastawConf item in list)
                    NastawDataList.Add(item);

                // With no prior selection, selectedIndex is -1, which always passes this test and
                // simply reapplies -1.
                if (NastawDataList.Count > selectedIndex)
                    nastawy_lb.SelectedIndex = selectedIndex;
            }
            catch (PresetLibraryException exception)
            {
                ShowLibraryError(exception);
            }

            // Runs again now that availability and selection are settled.
            ApplyAccessPolicy();
        }

        private void ShowLibraryError(PresetLibraryException exception)
        {
            _libraryAvailable = false;
            NastawDataList.Clear();
            nastawy_lb.SelectedIndex = -1;
            libraryErrorText.Text = exception.Message;
            libraryErrorBanner.Visibility = Visibility.Visible;
            ApplyAccessPolicy();
        }

        private System.Collections.Generic.List<NastawConf> GetSortedList()
        {
            var list = JSONConverter.GetList();

            // sort by NastawConf lastModified, newest first
            list.Sort((x, y) =>
            {
                // Dates are parsed with the invariant culture, so the stored format does not
                // depend on the machine's locale.
                var xDate = DateTime.Parse(x.lastModified, System.Globalization.CultureInfo.InvariantCulture);
                var yDate = DateTime.Parse(y.lastModified, System.Globalization.CultureInfo.InvariantCulture);

                // Returning -1 when x is later puts newer sets first. Equal dates return 0, and
                // List.Sort is not stable, so the relative order of such sets is not fixed.
                if (xDate > yDate)
                    return -1;
                else if (xDate < yDate)
                    return 1;
                else
                    return 0;
            });

            return list;
        }

        private NastawConf GetSelectedNastaw()
        {
            try
            {
                return (NastawConf)nastawy_lb.SelectedItem;
            }
            catch (Exception ex)
            {
                // On a failed cast, a warning is shown and null is returned instead.
                MessageBox.Show(ex.Message, LocalizationService.GetString("Error_OpenTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return null;
        }

        private void EditOnClosing(object sender, CancelEventArgs e)
        {
            PopulateNastawyLv();
        }

        private void edit_btn_Click(object sender, RoutedEventArgs e)
        {
            // Conditions are checked again at click time because availability, selection or rights
            // may have changed since the buttons were enabled.
            if (!_libraryAvailable
                || !JSONConverter.NastawEditable(GetSelectedNastaw())
                || !Authenticate.EnsureCapability(AppCapability.EditParameterSets, false))
            {
                return;
            }

            try
            {
                InitEditForm();
                Edit.PopulateWithConf(GetSelectedNastaw());
                Edit.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors from building or showing the edit dialog are shown as a warning instead
                // of escaping the handler.
                MessageBox.Show(ex.Message, LocalizationService.GetString("Error_LoadTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void remove_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!_libraryAvailable || !Authenticate.EnsureCapability(AppCapability.ManageParameterSets, false))
            {
                return;
            }

            if (nastawy_lb.SelectedIndex >= 0)
            {
                var conf = GetSelectedNastaw();

                try
                {
                    if (MessageBox.Show(
                        LocalizationService.GetString("ParameterSet_DeletePrompt"),
                        LocalizationService.GetString("ParameterSet_DeleteTitle"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The set is deleted from the store before the list, so if Remove throws,
                        // the entry stays visible. No reload follows a successful delete.
                        JSONConverter.Remove(conf.nameNastaw);
                        NastawDataList.Remove(conf);
                    }
                }
                catch (PresetLibraryException exception)
                {
                    ShowLibraryError(exception);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, LocalizationService.GetString("Error_DeleteTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void add_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!_libraryAvailable || !Authenticate.EnsureCapability(AppCapability.ManageParameterSets, false))
            {
                return;
            }
            InitAddForm();
            Add.ShowDialog();
        }

        private void ok_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!_libraryAvailable)
            {
                return;
            }

            try
            {
                var conf = GetSelectedNastaw();
                if (conf == null)
                {
                    return;
                }

                // Re-reads the set by name. A null result means it no longer exists, so the list
                // is reloaded and the dialog stays open.
                Nastaw = JSONConverter.GetNastaw(conf.nameNastaw);
                if (Nastaw == null)
                {
                    PopulateNastawyLv();
                    return;
                }

                // Records the name, which the constructor uses to preselect this set the next time
                // the window opens.
                PropertiesInterface.UpdateRecentlyOpened(Nastaw.nameNastaw);
                // Setting DialogResult closes a window that was opened with ShowDialog.
                DialogResult = true;
            }
            catch (PresetLibraryException exception)
            {
                ShowLibraryError(exception);
            }
        }

        private void cancel_btn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void nastawy_lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyAccessPolicy();
        }

        private void search_tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The filter on the default view is replaced on each keystroke and leaves
            // NastawDataList unchanged. It is a case-insensitive substring match, so empty text
            // shows every set.
            CollectionViewSource.GetDefaultView(nastawy_lb.ItemsSource).Filter = o =>
            {
                return ((NastawConf)o).nameNastaw.Contains(search_tb.Text, StringComparison.OrdinalIgnoreCase);
            };
        }
    }
}
