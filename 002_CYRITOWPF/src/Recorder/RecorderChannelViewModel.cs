/*
 * Holds one recorder channel for the list. Its name is localized from the channel's resource key,
 * and its selection can never be true for an unavailable channel.
 */
using CYRITO.Recorder;
using NORNEZO.Localization;

namespace NORNEZO.Recorder;

/// <summary>One channel in the channel list; a channel without data in the file cannot be selected.</summary>
public sealed class RecorderChannelViewModel : RecorderObservable
{
    private bool _isSelected;

    public RecorderChannelViewModel(RecorderChannel channel, bool isAvailable, bool visible)
    {
        Channel = channel;
        IsAvailable = isAvailable;
        Name = LocalizationService.GetString(channel.ResourceKey);
        _isSelected = visible && isAvailable;
    }

    public RecorderChannel Channel { get; }

    public string Name { get; }

    public bool IsAvailable { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Forces false for an unavailable channel. Notify runs only when the stored value
            // actually changes.
            value &= IsAvailable;
            if (_isSelected == value)
                return;
            _isSelected = value;
            Notify(nameof(IsSelected));
        }
    }
}
