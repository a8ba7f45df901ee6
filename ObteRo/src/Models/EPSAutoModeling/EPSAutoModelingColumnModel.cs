/*
 * Holds one column's bindable header values: a KeyName fixed at creation and four editable
 * strings. Each string setter raises PropertyChanged only when the new value differs under ordinal
 * string comparison.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObteRo.Models.EPSAutoModeling;

public sealed class EPSAutoModelingColumnModel : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _busductType = string.Empty;
    private string _ratedCurrent = string.Empty;
    private string _wiringPattern = string.Empty;

    /// <summary>
    /// KeyName must be given in the object initializer and cannot change afterwards, so it has no
    /// change notification.
    /// </summary>
    public required string KeyName { get; init; }

    public string Name
    {
        get => _name;
        set
        {
            // Each of the four setters repeats this check-assign-notify pattern, and a null value
            // is stored as given.
            if (_name == value)
            {
                return;
            }

            _name = value;
            OnPropertyChanged();
        }
    }

    public string BusductType
    {
        get => _busductType;
        set
        {
            if (_busductType == value)
            {
                return;
            }

            _busductType = value;
            OnPropertyChanged();
        }
    }

    public string RatedCurrent
    {
        get => _ratedCurrent;
        set
        {
            if (_ratedCurrent == value)
            {
                return;
            }

            _ratedCurrent = value;
            OnPropertyChanged();
        }
    }

    public string WiringPattern
    {
        get => _wiringPattern;
        set
        {
            if (_wiringPattern == value)
            {
                return;
            }

            _wiringPattern = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the name of the property whose setter made the call.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
