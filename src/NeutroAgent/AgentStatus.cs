/*
 * Declares four agent status values, with ANNOUNCING as the zero default.
 */
namespace MilaLia.Neutro.Agent
{
	enum AgentStatus
	{
		ANNOUNCING, STARTING, RUNNING, CLOSING
	}
}
