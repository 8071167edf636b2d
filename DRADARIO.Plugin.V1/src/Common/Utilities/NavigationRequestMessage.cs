/*
 * Carries the view-model type to navigate to; it is fixed at construction, and null is accepted.
 */
using System;

namespace DRADARIO.Plugin.V1.Common.Utilities
{
    public class NavigationRequestMessage
    {
        public Type DestinationViewModelType { get; }

        public NavigationRequestMessage(Type destinationViewModelType)
        {
            DestinationViewModelType = destinationViewModelType;
        }
    }
}
