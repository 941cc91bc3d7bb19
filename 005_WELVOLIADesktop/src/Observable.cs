using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WELVOLIA.Desktop
{
    /// <summary>Özellik değişikliğini bildiren sunum modellerinin tabanı.</summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Raise([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns false and raises nothing when the value is equal, letting callers raise
        /// dependent properties only on real change.
        /// </summary>
        protected bool Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            Raise(name);
            return true;
        }
    }

    /// <summary>Açılıp kapanabilen tek seçenek.</summary>
    public sealed class Choice : Observable
    {
        private bool _on;

        public Choice(string label, bool on = false)
        {
            _on = on;
            Label = label;
        }

        public string Label { get; }
        public bool On { get => _on; set => Set(ref _on, value); }
    }
}
