using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MARS.UI;

/// <summary>База строк таблиц: уведомляет привязки об изменении свойства.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Записывает значение и уведомляет, если оно изменилось.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
