/*
 * Declares a message handler delegate and an interface exposing one event of that type.
 */
namespace MilaLia.Neutro.Agent
{
	delegate void MessageEventHandlerType (object sender, MessageEventArgs eventArgs);

	interface MessageEventGenerator
	{
		event MessageEventHandlerType MessageEvent;
	}
}
