/*
 * Extension that invokes a generic event delegate with the given sender and args only when it has
 * subscribers.
 */
namespace DeviceConfigurator.Controls {
	using System;
    using System.Runtime.CompilerServices;

	static class EventHandlerExtensions
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Raise<TEventArgs>(this EventHandler<TEventArgs> eventHandler, object sender, TEventArgs args) where TEventArgs : EventArgs
		{
			EventHandler<TEventArgs> handler = eventHandler;
			
            // A null delegate means no subscribers.
            if (handler != null) {
				
				handler(sender, (args));
			}
		}
	}
}
