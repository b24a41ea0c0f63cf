/*
 * Declares seven task states; INVALID is zero, so default values read as INVALID.
 */
namespace MilaLia.Neutro.Agent
{
	enum TaskStatus
	{
		INVALID, DISPATCHED, RUN, DONE, EXIT, UNKNOWN, VANISHED
	}
}
