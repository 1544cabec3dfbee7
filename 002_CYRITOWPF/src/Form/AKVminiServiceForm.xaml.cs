/*
 * Opens a service-parameter window for an AKVmini device on the given serial port and embeds a
 * NastawyControl_MST_AKVmini_Service in nastawyComponentService. The constructor wires that
 * control into the component and then adjusts the component's layout. When the window loads, it
 * reads parameter "r9" and writes the result into the numeric control named "r9_numeric".
 * DownloadButtonFunctionAsync runs the component's DownloadFunctionality between SleepUI and
 * AwakeUI, and shows a warning box if the read throws.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View;
using NORNEZO.View.NastawyControls;

namespace NORNEZO.Form
{
    public partial class AKVminiServiceForm : Window
    {
        private NastawyControl_MST_AKVmini_Service _nastawyControl { get; set; }
        public SerialPortInterface? _serialPortInterface { get; set; }
        public AKVminiServiceForm(SerialPortInterface spi)
        {
            _serialPortInterface = spi;
            // The control is built before InitializeComponent, so it is ready when
            // SetupNastawyComponent hands it to nastawyComponentService. That setup has to run
            // after InitializeComponent.
            _nastawyControl = new NastawyControl_MST_AKVmini_Service(_serialPortInterface);
            InitializeComponent();
            SetupNastawyComponent();

            // The parameter read starts only once the window has loaded, so the embedded control
            // already exists when its numeric list is searched.
            this.Loaded += async (s, e) => await RetrieveFirmwareRevisionAKV(_serialPortInterface);
        }
        private async Task RetrieveFirmwareRevisionAKV(SerialPortInterface spi)
        {
            var result = await ParameterReader.GetParameter(spi, "r9");
            // A failed read stores 0. For example, if GetParameter reports Success false, the r9
            // field shows 0.
            int value = (result.Success ? result.Value : 0).Value;
            // First throws InvalidOperationException if no numeric entry is named "r9_numeric".
            nastawyComponentService.nastawyControl1.DecNumericList
                .Where(x => x.Name == "r9_numeric")
                .First().Value = value;
        }
        private void SetupNastawyComponent()
        {
            nastawyComponentService.SPInterface = _serialPortInterface;
            // nastawyControl1 is assigned before SwitchToView, so the component's own methods see
            // the same control that is displayed.
            nastawyComponentService.nastawyControl1 = _nastawyControl;
            nastawyComponentService.SwitchToView<NastawyControl_MST_AKVmini_Service>(_nastawyControl);
            nastawyComponentService.ShouldShowManageNastawForm = false;
            nastawyComponentService.ShouldUpdateMainNastawControl = true;
            CustomizeUIElements();
        }
        private void CustomizeUIElements()
        {
            nastawyComponentService.download_btn.Visibility = Visibility.Collapsed;
            nastawyComponentService.upload_btn.Visibility = Visibility.Collapsed;
            nastawyComponentService.ParameterActionsRow.Height = GridLength.Auto;
            nastawyComponentService.boardTypeHeader_txtBlock.Visibility = Visibility.Collapsed;
            nastawyComponentService.nameNastaw_lbl.Visibility = Visibility.Collapsed;
            nastawyComponentService.header_text.Text = LocalizationService.GetString("Main_AkvMiniServiceParameters");
            nastawyComponentService.params_gb.Margin = new Thickness(0, 0, 0, 10);
            nastawyComponentService.Conf.deviceType = EDeviceType.MST;
            nastawyComponentService.upload_btn.Width = 100d;
            nastawyComponentService.download_btn.Width = 100d;
            // Detaches the component's own download_btn_Click from its download button, so a click
            // on that button no longer runs the component's handler.
            nastawyComponentService.download_btn.Click -= nastawyComponentService.download_btn_Click;
        }
        public async void download_btn_Click(object sender, EventArgs e)
        {
            await DownloadButtonFunctionAsync();
        }
        public async Task DownloadButtonFunctionAsync()
        {
            // A missing port shows a warning and returns before SleepUI, so the UI is never put to
            // sleep without being woken.
            if (_serialPortInterface == null)
            {
                Static.ShowWarningBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Error_ReadTitle"));
                return;
            }

            nastawyComponentService.SleepUI();
            try
            {
                nastawyComponentService.responseControl.Visibility = Visibility.Hidden;
                nastawyComponentService.upload_pb.Visibility = Visibility.Visible;
                await nastawyComponentService.DownloadFunctionality(nastawyComponentService.nastawyControl1);
                // AwakeUI is called on both paths. On failure, HidePB runs before AwakeUI and the
                // warning box.
                nastawyComponentService.AwakeUI();
            }
            catch (Exception ex)
            {
                nastawyComponentService.HidePB();
                nastawyComponentService.AwakeUI();
                Static.ShowWarningBox(LocalizationService.Format("Message_GenericErrorFormat", ex.Message), LocalizationService.GetString("Error_ReadTitle"));
            }
        }
    }
}
