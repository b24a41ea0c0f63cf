/*
 * Declares INIT and TERMINATE event kinds, a handler delegate, and an interface exposing that
 * event.
 */
namespace MilaLia.Neutro.Agent
{
	enum LifeEvent { INIT, TERMINATE }

	delegate void LifeEventHandlerType (object sender, LifeEventArgs eventArgs);

	interface LifeEventGenerator
	{
		event LifeEventHandlerType LifeEvent;
	}
}
