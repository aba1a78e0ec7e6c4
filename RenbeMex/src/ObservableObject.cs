using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenbeMex;

/// <summary>Base des objets liés à l'interface : notifie les changements de propriété.</summary>
internal abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Affecte et notifie ; vrai seulement si la valeur a changé.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
