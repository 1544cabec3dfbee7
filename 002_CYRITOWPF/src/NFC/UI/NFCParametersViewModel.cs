/*
 * Shows one parameter set as an observable list of NFCParameterViewModel items, which LoadAsync
 * fills through NFCParameterService and SaveAsync writes back. IsBusy stays set while the service
 * works and is reset in finally blocks even if the call throws.
 */
#nullable disable
using NORNEZO.NFC.Model;
using NORNEZO.NFC.Parameters;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace NORNEZO.NFC.UI;

public sealed class NFCParametersViewModel : INotifyPropertyChanged
{
    private readonly NFCParameterService _parameterService;
    private readonly INFCParameterSet _parameterSet;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        private set { _isBusy = value; OnPropertyChanged(); }
    }

    public ObservableCollection<NFCParameterViewModel> Parameters { get; } = new();

    public NFCParametersViewModel(NFCParameterService parameterService, INFCParameterSet parameterSet)
    {
        _parameterService = parameterService;
        _parameterSet = parameterSet;
    }

    public async Task LoadAsync(byte[] readPassword)
    {
        IsBusy = true;
        try
        {
            var param = await _parameterService.ReadParametersAsync(_parameterSet, readPassword);
            // The list is cleared only after the read returns, so a failed read leaves the
            // previous items in place.
            Parameters.Clear();
            foreach (var p in param)
                Parameters.Add(new NFCParameterViewModel(p));
        }
        finally { IsBusy = false; }
    }

    public async Task SaveAsync(byte[] readPassword, byte[] writePassword)
    {
        // With nothing modified, the method returns without setting IsBusy or calling the service.
        var modified = Parameters.Where(p => p.IsModified).Select(p => p.ToParameterValue()).ToList();
        if (!modified.Any()) return;

        IsBusy = true;
        try
        {
            await _parameterService.WriteParametersAsync(_parameterSet, modified, readPassword, writePassword);
            // Flags are cleared only after the write succeeds, so if it throws every edit stays
            // marked for the next save.
            foreach (var p in Parameters) p.ClearModifiedFlag();
        }
        finally { IsBusy = false; }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
