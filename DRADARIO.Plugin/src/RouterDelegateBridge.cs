using System;

namespace DRADARIO.Plugin
{
    // Delegate-registry shim: lets the loader push getter closures
    // into SimHub's delegate registry without the loader itself needing
    // SimHub's generic extension methods.
    public class RouterDelegateBridge
    {
        // (variableName, valueType, getter) -> AttachDelegate<T>.
        public Action<string, Type, Func<object>> Attach { get; set; }

        /// <summary>
        /// Takes only the variable name that an earlier Attach registered.
        /// </summary>
        public Action<string> Detach { get; set; }
    }
}
