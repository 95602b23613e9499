using System.ComponentModel;

namespace Alvemex.App;

/// <summary>
/// Bindable rows for the schedule editor: a wallpaper and the local time it is wanted from.
/// </summary>
public sealed class ScheduleRowVm : INotifyPropertyChanged
{
    /// <summary>The items a row may pick from: what is in the library right now.</summary>
    public required IReadOnlyList<ItemChoice> Choices { get; init; }

    /// <summary>
    /// Starts empty. The hh:mm form is not checked here, and any string is stored.
    /// </summary>
    private string _time = "";

    /// <summary>The local start time, hh:mm.</summary>
    public string Time
    {
        get => _time;
        // Notifies on every set, even when the value is unchanged.
        set { _time = value; PropertyChanged?.Invoke(this, new(nameof(Time))); }
    }

    private string _itemId;

    /// <summary>The library item this row is wanted on.</summary>
    public string ItemId
    {
        get => _itemId;
        set { _itemId = value; PropertyChanged?.Invoke(this, new(nameof(ItemId))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// A set-aside file, bindable: where it is, named, and offered to be checked again.
/// </summary>
public sealed class SetAsideRowVm
{
    /// <summary>Where the file is now.</summary>
    public required string Path { get; init; }

    /// <summary>
    /// Its name, with why.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>The text of the action that checks it again.</summary>
    public string ForgetName => "Check " + Label + " again";
}
