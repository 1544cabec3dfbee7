/*
 * A service window that hosts the MST service parameter view on the given serial port and hides
 * the component's naming, download/upload and table controls. On load, it writes the firmware
 * revision into the "rE_numeric" field, then asks the view to initialize its readings. It closes
 * if either step throws or if initialization returns false, and reports exceptions through the
 * injected error callback. A closed flag, set on Closed, stops late async work from touching the
 * view, and the view is cleaned up on close.
 */
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View.NastawyControls;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
namespace NORNEZO.Form;

public partial class ServiceAccessForm : Window
{
    /// <summary>
    /// The public constructor reports errors through Static.ShowErrorBox.
    /// </summary>
    public ServiceAccessForm(SerialPortInterface serialPortInterface)
        : this(serialPortInterface, static message => Class.Static.ShowErrorBox(message))
    {
    }

    internal ServiceAccessForm(SerialPortInterface serialPortInterface, Action<string> showError)
    {
        _showError = showError;
        SPInterface = serialPortInterface;
        NastawyMSTService = new NastawyControl_MST_Service(SPInterface, false);
        InitializeComponent();
        // Runs after InitializeComponent because it configures nastawyComponentService, an element
        // created by the XAML.
        SetupNastawyComponent(serialPortInterface);

        Closed += (s, e) =>
        {
            _isClosed = true;
            NastawyMSTService.Cleanup();
        };
        Loaded += ServiceAccessForm_Loaded;
    }

    private bool _isClosed;
    private readonly Action<string> _showError;

    public SerialPortInterface SPInterface { get; set; }

    private NastawyControl_MST_Service NastawyMSTService { get; set; }


    private void SetupNastawyComponent(SerialPortInterface serialPortInterface)
    {
        nastawyComponentService.nastawyControl1 = NastawyMSTService;
        nastawyComponentService.nastawyControl1.SetDefaultValues();

        // A localized parameter set built from the view's own numeric list, for MST, with no
        // device features.
        JSONConverter.NastawConf serviceConf = new JSONConverter.NastawConf(LocalizationService.GetString("ParameterSet_Service"),
                          NastawyMSTService.DecNumericList,
                          EDeviceType.MST,
                          JSONConverter.NastawConf.DeviceFeature.NONE);
        nastawyComponentService.InitWithNastaw(serviceConf);

        nastawyComponentService.SwitchToView<NastawyControl_MST_Service>(NastawyMSTService);
        nastawyComponentService.EditionEnabled = true;
        nastawyComponentService.nastawyControl1.EnableNumerics(true);
        nastawyComponentService.SPInterface = serialPortInterface;

        // Customize Nastaw UI elements
        CustomizeUIElements();
    }
    private void CustomizeUIElements()
    {
        nastawyComponentService.nameNastaw_lbl.Visibility = Visibility.Collapsed;
        nastawyComponentService.download_btn.Visibility = Visibility.Collapsed;
        nastawyComponentService.boardTypeHeader_txtBlock.Visibility = Visibility.Collapsed;
        nastawyComponentService.upload_btn.Visibility = Visibility.Collapsed;
        nastawyComponentService.TableOptionsPanel.Visibility = Visibility.Collapsed;
        // The bottom margin and the auto-sized row make up the spacing left by the collapsed
        // controls.
        nastawyComponentService.params_gb.Margin = new Thickness(0, 0, 0, 10);
        nastawyComponentService.ParameterActionsRow.Height = GridLength.Auto;
        nastawyComponentService.header_text.Text = LocalizationService.GetString("Main_ServiceParameters");
        var uploadButtonMargin = nastawyComponentService.upload_btn.Margin;
        uploadButtonMargin.Right = 15;
        nastawyComponentService.upload_btn.Margin = uploadButtonMargin;
        var uploadProgressMargin = nastawyComponentService.upload_pb.Margin;
        uploadProgressMargin.Left = 15;
        uploadProgressMargin.Right = 15;
        nastawyComponentService.upload_pb.Margin = uploadProgressMargin;
    }

    private async Task RetrieveFirmwareRevision(SerialPortInterface spi)
    {
        uint firmwareRevision = await FirmwareRevisionReader.GetFirmwareRevision(spi);
        // The window may close while the revision is read; writing into the view after that is
        // skipped.
        if (_isClosed)
        {
            return;
        }
        // First requires the list to hold an entry named "rE_numeric"; if none exists, it throws,
        // and the load handler's catch reports that.
        NastawyMSTService.DecNumericList.First(x => x.Name == "rE_numeric").Value = new decimal(firmwareRevision);
    }
    private async void ServiceAccessForm_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await RetrieveFirmwareRevision(SPInterface);

            // The closed flag is checked before and after the readings await. Initialization
            // returning false closes the window.
            if (!_isClosed && !await NastawyMSTService.InitializeReadingsAsync() && !_isClosed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            if (!_isClosed)
            {
                _showError(LocalizationService.Format(
                    "Communication_FirmwareRevisionReadErrorFormat",
                    ex.Message));
                // Checked again after the error callback returns, because the window may have
                // closed meanwhile.
                if (!_isClosed)
                {
                    Close();
                }
            }
        }
    }

    private void nastawyComponentService_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
