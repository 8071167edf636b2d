using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Base class for all ViewModels in the system.
    /// Implements the INotifyPropertyChanged pattern for WPF data binding.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Implementation
        /// <summary>
        /// Event raised when a property value has been changed.
        /// Required so that WPF data binding will update the UI.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Methods

        /// <summary>
        /// Raises the PropertyChanged event to notify subscribers (usually the UI)
        /// that a property value has changed.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.
        /// Can be omitted when called from a property setter because of [CallerMemberName].</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resource cleanup virtual method.
        /// Override this method in derived ViewModels to release specific resources
        /// such as HID handles, event handlers, etc.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Common logic for property setters with validation and change notification.
        /// Prevents redundant updates and reduces boilerplate code in derived ViewModels.
        /// </summary>
        protected bool SetProperty<T>(
            ref T field,
            T value,
            Func<T, bool> validator,
            [CallerMemberName] string propertyName = null,
            Action<T> onChanged = null)
        {
            // A rejected value leaves the field unchanged, raises no notification and skips
            // onChanged.
            if (!validator(value))
                return false;
            return SetProperty(ref field, value, propertyName, onChanged);
        }

        /// <summary>
        /// Overload of SetProperty without validation.
        /// </summary>
        protected bool SetProperty<T>(
            ref T field,
            T value,
            [CallerMemberName] string propertyName = null,
            Action<T> onChanged = null)
        {
            // An equal value raises nothing and skips onChanged, so bindings only refresh on a
            // real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            // onChanged runs after the field is stored and PropertyChanged is raised, so the
            // callback sees the new state.
            onChanged?.Invoke(value);
            return true;
        }
        #endregion
    }
}
