using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Represents the observable object.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when property changed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Executes set property.
    /// </summary>
    /// <typeparam name="T">Variable T.</typeparam>
    /// <param name="field">Field.</param>
    /// <param name="value">Value.</param>
    /// <param name="propertyName">Property name.</param>
    /// <returns>The result of the operation.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise no event, which lets callers skip dependent work and
        // avoids redundant refreshes.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is assigned before notifying so handlers read the new value.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Executes on property changed.
    /// </summary>
    /// <param name="propertyName">Property name.</param>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The caller's member name is the default, so a call from any other member must pass the
        // property name explicitly.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
