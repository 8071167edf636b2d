/*
 * Base for page models. It raises PropertyChanged, offers SetProperty helpers that store a value
 * only when it differs, and has an overridable Dispose that does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.Resources;

namespace DRADARIO.Plugin.V1.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null, Action<T> onChanged = null)
        {
            // Equal values, compared with the default comparer, leave the field alone and raise
            // nothing. Otherwise the event fires before onChanged.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            onChanged?.Invoke(value);
            return true;
        }

        protected bool SetProperty<T>(ref T field, T value, Func<T, bool> validator, [CallerMemberName] string propertyName = null, Action<T> onChanged = null)
        {
            // A rejected value returns false without touching the field. An accepted value still
            // goes through the equality check.
            if (!validator(value))
                return false;

            return SetProperty(ref field, value, propertyName, onChanged);
        }

        public virtual void Dispose()
        {
        }
    }
}
