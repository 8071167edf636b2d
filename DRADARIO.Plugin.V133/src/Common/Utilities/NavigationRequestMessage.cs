using System;

namespace DRADARIO.Plugin.V133.Common.Utilities
{
    /// <summary>
    /// Message to request navigation to a specific view model type
    /// </summary>
    public class NavigationRequestMessage
    {
        /// <summary>
        /// The type of view model to navigate to
        /// </summary>
        public Type DestinationViewModelType { get; }

        /// <summary>
        /// Initializes a new instance of NavigationRequestMessage
        /// </summary>
        /// <param name="destinationViewModelType">The destination view model type</param>
        public NavigationRequestMessage(Type destinationViewModelType)
        {
            // The type is stored as given; null is not rejected, so receivers see whatever was
            // passed.
            DestinationViewModelType = destinationViewModelType;
        }
    }
}
