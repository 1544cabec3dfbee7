/*
 * A dialog for adding or editing a named parameter set stored through JSONConverter. Choosing a
 * device type swaps one of eleven prebuilt parameter controls into nastaw_grid and resets it to
 * defaults; PopulateWithConf then fills it from a saved set. SetAction picks add or edit mode, and
 * SetAuthView enables the fields and the save button from the current user's capabilities.
 * SetAuthView runs again on each control switch and whenever the authentication type changes.
 * Saving checks the capability and the name, then either adds a new set or replaces the set
 * recorded in oldName.
 */
using NORNEZO.Authorization;
using NORNEZO.Class;
using static NORNEZO.Class.JSONConverter;
using NORNEZO.View;
using NORNEZO.View.NastawyControls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using MessageBox = System.Windows.MessageBox;

namespace NORNEZO.Form
{
    /// <summary>
    /// Logika interakcji dla klasy EditNastawForm.xaml
    /// </summary>
    public partial class EditNastawForm : Window
    {
        /// <summary>
        /// Name of the set as loaded or last saved. ModifyNastaw uses it as the key of the entry to
        /// replace and compares it with the typed name to detect a rename. It stays null until
        /// PopulateWithConf runs or AddNastaw chooses to overwrite.
        /// </summary>
        string? oldName = null;
        /// <summary>
        /// Set only by SwitchView, and only after a recognised type. CreateModifiedNastaw and the
        /// save-button rule read it, while GetDeviceFeature reads type_cb directly.
        /// </summary>
        public EDeviceType DeviceType { get; private set; }

        /// <summary>
        /// Defaults to ADD; SetAction also changes the save button's caption and access rule.
        /// </summary>
        ACTION action { get; set; } = ACTION.ADD;
        public enum ACTION
        {
            EDIT,
            ADD
        }

        /// <summary>
        /// One control per device type is kept for the window's lifetime, so switching back to a
        /// type reuses its instance; its values are reset on every switch. NastawyMST_5_6 is an MST
        /// control built for EDeviceType.MST_5_6.
        /// </summary>
        readonly NastawyControl_MRT6 NastawyMRT6 = new();
        readonly NastawyControl_MRT12 NastawyMRT12 = new();
        readonly NastawyControl_MRT_MARTA NastawyMRTMarta = new();
        readonly NastawyControl_MST NastawyMST = new();
        readonly NastawyControl_MST NastawyMST_5_6 = new(EDeviceType.MST_5_6);
        readonly NastawyControl_MST_MARTA NastawyMST_MARTA = new();
        readonly NastawyControl_MST_AKVmini NastawyMST_AKVmini = new();
        readonly NastawyControl_AKVmini Nastawy_AKVmini = new();
        readonly NastawyControl_MSTX Nastawy_MSTX = new();
        readonly NastawyControl_MSTX_MARTA Nastawy_MSTX_MARTA = new();
        readonly NastawyControl Nastawy_NFC = new NastawyControl_NFC();

        /// <summary>
        /// Shows the MRT_6 view first. The handler on the static UTypeChanged event is removed on
        /// Closed, so the static event does not keep a closed window alive.
        /// </summary>
        public EditNastawForm()
        {
            InitializeComponent();
            SwitchView(EDeviceType.MRT_6);

            NORNEZO.Class.Static.Authenticate.UTypeChanged += Authenticate_UTypeChanged;
            this.Closed += (_, _) => NORNEZO.Class.Static.Authenticate.UTypeChanged -= Authenticate_UTypeChanged;
        }
        private void Authenticate_UTypeChanged(Class.Static.Authenticate.AUTH_TYPE auth)
        {
            SetAuthView();
        }

        /// <summary>
        /// Rule for the save button: in add mode it needs ManageParameterSets. In edit mode it
        /// needs EditParameterSets plus either full mode or an access profile for the current
        /// DeviceType. For example, a user with EditParameterSets, not in full mode and with no
        /// profile for MST, sees Save disabled on an MST set.
        /// </summary>
        private void SetAuthView()
        {
            bool isSetEditor = Class.Static.Authenticate.HasCapability(AppCapability.ManageParameterSets);
            name_lbl.IsEnabled = isSetEditor;
            type_cb.IsEnabled = isSetEditor;
            rejestrator_chbox.IsEnabled = isSetEditor;
            editable_chbox.IsEnabled = isSetEditor;
            editable_chbox.ToolTip = isSetEditor ? null : Localization.LocalizationService.GetString("ParameterSet_AdminOnlyToolTip");

            nastawyControl1.ApplyParameterAccess(
                Class.Static.CurrentAccessMode,
                fullModeEditingEnabled: true,
                showWriteSelection: false,
                useCategorizedLayout: NORNEZO.Interface.PropertiesInterface.GetShouldCategorizeParameters());

            save_btn.IsEnabled = action == ACTION.ADD
                ? isSetEditor
                : Class.Static.Authenticate.HasCapability(AppCapability.EditParameterSets) &&
                  (Class.Static.IsFullMode || AccessPolicy.HasParameterAccessProfile(DeviceType));
        }

        /// <summary>
        /// If the name already exists and the user answers Yes, oldName is set to that name and the
        /// edit path replaces the existing set; No leaves everything unchanged. A new set stores
        /// every numeric of the control, unlike CreateModifiedNastaw, which filters them outside
        /// full mode. A missing type selection fails the cast and is reported through PrintError.
        /// </summary>
        private void AddNastaw()
        {
            string name = name_lbl.Text;

            if (JSONConverter.NastawExists(name))
            {
                var result = MessageBox.Show(
                    Localization.LocalizationService.GetString("ParameterSet_OverwritePrompt"),
                    Localization.LocalizationService.GetString("ParameterSet_OverwriteTitle"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );
                if (result == MessageBoxResult.Yes)
                {
                    oldName = name;
                    ModifyNastaw();
                }
            }
            else
            {
                try
                {
                    var deviceType = (EDeviceType)type_cb.SelectedValue;
                    var deviceFeature = GetDeviceFeature();

                    JSONConverter.Add(new JSONConverter.NastawConf(name, nastawyControl1.DecNumericList, deviceType, deviceFeature));
                    MessageBox.Show(
                        Localization.LocalizationService.GetString("ParameterSet_AddedSuccess"),
                        Localization.LocalizationService.GetString("ParameterSet_AddTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                catch (System.Exception ex) { PrintError(ex.Message); }
            }
        }
        /// <summary>
        /// Rejects renaming onto a different existing set. Edit replaces the entry keyed by
        /// oldName, and oldName then follows the new name, so a second save edits the renamed set.
        /// Example: loaded "A", typed "B"; if "B" exists an error is shown, otherwise Edit("A", set
        /// named "B") runs and oldName becomes "B".
        /// </summary>
        private void ModifyNastaw()
        {
            string name = name_lbl.Text;
            try
            {
                if (oldName != name && JSONConverter.NastawExists(name))
                {
                    throw new System.Exception(Localization.LocalizationService.GetString("ParameterSet_NameExists"));
                }

                JSONConverter.Edit(oldName, CreateModifiedNastaw());
                oldName = name;
            }
            catch (System.Exception e)
            {
                PrintError(e.Message);
                return;
            }
            MessageBox.Show(
                Localization.LocalizationService.GetString("ParameterSet_EditedSuccess"),
                Localization.LocalizationService.GetString("ParameterSet_EditingTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// In full mode every numeric is saved; otherwise only those the access rules left enabled
        /// and writable.
        /// </summary>
        internal JSONConverter.NastawConf CreateModifiedNastaw()
        {
            IEnumerable<DecimalUpDown> numerics = Class.Static.IsFullMode
                ? nastawyControl1.DecNumericList
                : nastawyControl1.DecNumericList.Where(control => control.IsEnabled && !control.IsReadOnly);
            return new JSONConverter.NastawConf(name_lbl.Text, numerics, DeviceType, GetDeviceFeature());
        }

        /// <summary>
        /// REJESTRATOR is returned only for MRT_6 with the checkbox checked; other types, or an
        /// unchecked or indeterminate box, give NONE.
        /// </summary>
        private JSONConverter.NastawConf.DeviceFeature GetDeviceFeature()
        {
            var deviceType = (EDeviceType)type_cb.SelectedValue;

            if (deviceType == EDeviceType.MRT_6)
            {
                bool? isRejestratorChecked = rejestrator_chbox.IsChecked;
                if (isRejestratorChecked != null)
                {
                    if ((bool)isRejestratorChecked)
                    {
                        return NastawConf.DeviceFeature.REJESTRATOR;
                    }
                }
            }
            return NastawConf.DeviceFeature.NONE;
        }

        /// <summary>
        /// Calls SetAuthView because the save-button rule depends on the action.
        /// </summary>
        public void SetAction(ACTION _action)
        {
            action = _action;
            if (action == ACTION.ADD)
            {
                save_btn.Content = Localization.LocalizationService.GetString("Common_Add");
            }
            if (action == ACTION.EDIT)
            {
                save_btn.Content = Localization.LocalizationService.GetString("Common_Save");
            }

            SetAuthView();
        }

        /// <summary>
        /// An indeterminate (null) checkbox counts as editable.
        /// </summary>
        private bool IsCheckedEditable()
        {
            if (editable_chbox.IsChecked == null) return true;
            return (bool)editable_chbox.IsChecked;
        }
        private void PrintError(string message)
        {
            System.Windows.MessageBox.Show(message,
                                           Localization.LocalizationService.GetString("Error_InputTitle"),
                                           MessageBoxButton.OK,
                                           MessageBoxImage.Warning);
        }

        /// <summary>
        /// oldName is set first, so a later save edits this set. SwitchView resets the control to
        /// defaults, so PopulateNumerics must come after it. Setting SelectedValue may already
        /// trigger SwitchView through SelectionChanged; the explicit call covers the case where the
        /// selection did not change.
        /// </summary>
        public void PopulateWithConf(JSONConverter.NastawConf conf)
        {
            oldName = conf.nameNastaw;
            name_lbl.Text = conf.nameNastaw;
            type_cb.SelectedValue = conf.deviceType;
            rejestrator_chbox.IsChecked = conf.deviceFeature.HasFlag(NastawConf.DeviceFeature.REJESTRATOR);
            SwitchView(conf.deviceType);
            nastawyControl1.PopulateNumerics(conf);
        }

        /// <summary>
        /// The required capability depends on the mode. An empty name is rejected before anything
        /// is written, and any other exception is shown as a generic data error.
        /// </summary>
        private void save_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Class.Static.Authenticate.EnsureCapability(
                    action == ACTION.ADD ? AppCapability.CreateParameterSet : AppCapability.EditParameterSets))
                return;

            try
            {
                if (name_lbl.Text.Equals(""))
                {
                    System.Windows.MessageBox.Show(Localization.LocalizationService.GetString("ParameterSet_NameRequired"),
                                    Localization.LocalizationService.GetString("ParameterSet_InvalidDataTitle"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    return;
                }
                switch (action)
                {
                    case ACTION.ADD:
                        AddNastaw();
                        break;
                    case ACTION.EDIT:
                        ModifyNastaw();
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(Localization.LocalizationService.Format("Message_GenericErrorFormat", ex.Message),
                    Localization.LocalizationService.GetString("Error_DataTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void cancel_btn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Acts only while the checkbox is disabled, opening the login screen.
        /// </summary>
        private void editable_chbox_Click(object sender, RoutedEventArgs e)
        {
            if (editable_chbox.IsEnabled) return;
            Class.Static.Authenticate.LoginScreen();
        }

        /// <summary>
        /// The type test ignores a null or non-enum selection.
        /// </summary>
        private void type_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object? result = type_cb.SelectedValue;
            if (result is EDeviceType)
            {
                EDeviceType deviceType = (EDeviceType)result;
                SwitchView(deviceType);
            }
        }

        /// <summary>
        /// Dims and disables the window and detaches the current control. The recorder checkbox is
        /// hidden here and shown again only for MRT_6.
        /// </summary>
        private void PreSwitchViewPrepare()
        {
            this.dim_grid.Visibility = Visibility.Visible;
            rejestrator_chbox.Visibility = Visibility.Hidden;
            this.IsEnabled = false;
            nastaw_grid.Children.Remove(nastawyControl1);
        }

        private void SwitchView(EDeviceType deviceType)
        {
            // Ignores calls that arrive before the named elements exist, such as a
            // SelectionChanged raised while InitializeComponent is still loading the XAML.
            if (this.params_gb == null) return;

            PreSwitchViewPrepare();

            switch (deviceType)
            {
                case EDeviceType.MRT_6:
                    nastawyControl1 = NastawyMRT6;
                    rejestrator_chbox.Visibility = Visibility.Visible;
                    break;
                case EDeviceType.MRT_12:
                    nastawyControl1 = NastawyMRT12;
                    break;
                case EDeviceType.MRT_MARTA:
                    nastawyControl1 = NastawyMRTMarta;
                    break;
                case EDeviceType.MST:
                    nastawyControl1 = NastawyMST;
                    break;
                case EDeviceType.MST_5_6:
                    nastawyControl1 = NastawyMST_5_6;
                    break;
                case EDeviceType.MST_MARTA:
                    nastawyControl1 = NastawyMST_MARTA;
                    break;
                case EDeviceType.MST_AKVmini:
                    nastawyControl1 = NastawyMST_AKVmini;
                    break;
                case EDeviceType.AKVmini:
                    nastawyControl1 = Nastawy_AKVmini;
                    break;
                case EDeviceType.MSTX:
                    nastawyControl1 = Nastawy_MSTX;
                    break;
                case EDeviceType.MSTX_MARTA:
                    nastawyControl1 = Nastawy_MSTX_MARTA;
                    break;
                case EDeviceType.NFC:
                    nastawyControl1 = Nastawy_NFC;
                    break;
                default:
                    // Throws before DeviceType changes and before PostSwitchViewShow runs.
                    throw new System.Exception(Localization.LocalizationService.GetString("ParameterSet_InitializationError"));
            }

            DeviceType = deviceType;
            PostSwitchViewShow();
        }

        /// <summary>
        /// Resets sensor-offset decimal modes and default values on every switch, so values typed
        /// into a reused control are lost. Access rules are then reapplied to the newly attached
        /// control.
        /// </summary>
        private void PostSwitchViewShow()
        {
            nastawyControl1.ApplySensorOffsetDecimalModes(null);
            nastawyControl1.SetDefaultValues();
            nastaw_grid.Children.Add(nastawyControl1);
            SetAuthView();
            this.dim_grid.Visibility = Visibility.Hidden;
            this.IsEnabled = true;
        }

        private void editable_chbox_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
