using System.ComponentModel;

namespace NORNEZO.Class;

/// <summary>
/// Represents a digital output entity with state and metadata.
/// </summary>
public class DigitalOutput : INotifyPropertyChanged
{
    /// <summary>
    /// Stores the current state of the digital output.
    /// </summary>
    private DO_State _doState;

    /// <summary>
    /// Backing fields for the forced and confirmed states. Set them through their properties, or
    /// listeners are not notified.
    /// </summary>
    private DO_State _lastForcedState;
    private DO_State _lastConfirmedState;
    /// <summary>
    /// Gets or sets the DO number of this instance.
    /// </summary>
    public DO_Number DO_Number { get; set; }

    /// <summary>
    /// Gets or sets the name of this instance.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description of the cooling attribute of this instance.
    /// </summary>
    public string DescriptionCooling { get; set; }

    /// <summary>
    /// Gets or sets the description of the heating attribute of this instance.
    /// </summary>
    public string DescriptionHeating { get; set; }
    

    /// <summary>
    /// Gets or sets the state of this instance.
    /// </summary>
    public DO_State DO_State 
    {
        get =>_doState;
        set
        {
            // Assigning the value it already holds raises no PropertyChanged, so bindings refresh
            // only on real changes.
            if( _doState != value )
            {
                _doState = value;
                OnPropertyChanged( nameof( DO_State ) );
            }
        }
    }

    /// <summary>
    /// Tracked apart from DO_State and notified under its own name, so views can bind each state on
    /// its own.
    /// </summary>
    public DO_State LastForcedState
    {
        get => _lastForcedState;
        set 
        { 
            if( _lastForcedState != value)
            { 
                _lastForcedState = value; 
                OnPropertyChanged( nameof( LastForcedState ) ); 
            } 
        }
    }

    public DO_State LastConfirmedState
    {
        get => _lastConfirmedState;
        set 
        { 
            if( _lastConfirmedState != value)
            { 
                _lastConfirmedState = value; 
                OnPropertyChanged( nameof( LastConfirmedState ) ); 
            } 
        }
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
        // With no subscribers attached, raising the event does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
