/*
 * Wraps one parameter definition and its current value for data binding. Definition fields are
 * passed through read-only. The value can be edited, and each real change sets IsModified and
 * raises PropertyChanged. ToParameterValue turns the edited value back into a parameter value, and
 * ClearModifiedFlag resets the change tracking.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using NORNEZO.Parameter;

namespace NORNEZO.NFC.Model;

public sealed class NFCParameterViewModel : INotifyPropertyChanged
{
    private readonly NFCParameterDefinition _parameter;
    private long? _value;

    public NFCParameterViewModel(NFCParameterValue value)
    {
        _parameter = value.Parameter;
        _value = value.Value;
        // The options are copied once into new ParameterOption objects, so later changes to the
        // definition's list do not appear here.
        ComboBoxItems = new ObservableCollection<ParameterOption>(
            _parameter.Options.Select(o => new ParameterOption
            {
                Tag = o.Tag,
                Content = o.Content
            }));
    }

    public string Code => _parameter.Code;
    public string Description => _parameter.Description;
    public decimal Minimum => _parameter.Minimum;
    public decimal Maximum => _parameter.Maximum;
    public decimal DefaultValue => _parameter.DefaultValue;
    public decimal Increment => _parameter.Increment;
    public string StringFormat => _parameter.StringFormat;
    public bool WithComboBox => _parameter.HasOptions;
    public ObservableCollection<ParameterOption> ComboBoxItems { get; }
    public bool IsModified { get; private set; }

    public decimal? Value
    {
        get => _value;
        set
        {
            // Writes to a read-only parameter are ignored silently, with no notification.
            if (_parameter.IsReadOnly)
                return;

            // The explicit decimal-to-long cast drops the fraction toward zero, so 2.7 becomes 2
            // and -2.7 becomes -2.
            var storedValue = value is null ? (long?)null : (long)value.Value;
            // The comparison happens after truncation, so setting 2.3 while 2 is stored changes
            // nothing and raises nothing.
            if (_value == storedValue)
                return;

            _value = storedValue;
            IsModified = true;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A null value is written as 0.
    /// </summary>
    public NFCParameterValue ToParameterValue() => new(_parameter, _value ?? 0);
    public void ClearModifiedFlag() => IsModified = false;

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
