/*
 * Base for the view models. It implements property change notification and a SetProperty helper
 * that writes a backing field, raises PropertyChanged only when the value really changes, and can
 * run a callback afterwards. A validating overload rejects values before any write. Dispose is a
 * virtual no-op that subclasses override; the class does not implement IDisposable, so callers
 * invoke it directly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Basic ViewModel with NotifyPropertyChanged implementation for MVVM pattern
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Event triggered when a property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the change of a property
        /// </summary>
        /// <param name="propertyName">The name of the changed property</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // [CallerMemberName] fills the name from the calling property; a null name tells WPF
            // bindings that all properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the value of a field and triggers PropertyChanged if the value has changed
        /// </summary>
        /// <typeparam name="T">The type of the field</typeparam>
        /// <param name="field">Reference to the field to modify</param>
        /// <param name="value">The new value</param>
        /// <param name="validator">Validation function</param>
        /// <param name="propertyName">The property name (automatically filled)</param>
        /// <returns>True if the value has been modified</returns>
        protected bool SetProperty<T>(ref T field, T value, System.Func<T, bool> validator, [CallerMemberName] string propertyName = null, System.Action<T> onChanged = null)
        {
            // A rejected value returns false with no write, no event and no callback.
            if (!validator(value)) return false;
            return SetProperty(ref field, value, propertyName, onChanged);
        }

        /// <summary>
        /// Sets the value of a field and triggers PropertyChanged if the value has changed
        /// </summary>
        /// <typeparam name="T">The type of the field</typeparam>
        /// <param name="field">Reference to the field to modify</param>
        /// <param name="value">The new value</param>
        /// <param name="propertyName">The property name (automatically filled)</param>
        /// <returns>True if the value has been modified</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null, System.Action<T> onChanged = null)
        {
            // Uses the type's default equality, so setting 5 over 5, or the same reference,
            // returns false and raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            // The callback runs after listeners have been notified and receives the new value.
            onChanged?.Invoke(value);
            return true;
        }

        /// <summary>
        /// Virtual method for cleanup, implemented in derived classes if needed
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
