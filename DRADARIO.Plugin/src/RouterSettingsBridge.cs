using System;
using System.Linq.Expressions;
using SimHub.Plugins;

namespace DRADARIO.Plugin
{
    // Delegate holder that lets the loader read and save SimHub common
    // settings without calling SimHub's generic extension methods itself.
    // The router fills these in and dispatches to the closed generic
    // methods through reflection.
    public class RouterSettingsBridge
    {
        // Read a persisted value. The 'defaultFactory' parameter is
        // expressed as Func<object>; the type of the value it produces
        // decides the T used for the read.
        public Func<string, Func<object>, object> Read { get; set; }

        // Write a value with the key the inner plugin registered.
        public Action<string, object> Save { get; set; }
    }
}
