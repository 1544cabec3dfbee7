/*
 * Base class whose Notify raises PropertyChanged for the named property; with no subscriber
 * nothing happens.
 */
using System.ComponentModel;

namespace NORNEZO.Recorder;

public abstract class RecorderObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Notify(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
