/*
 * Declares parameterless Start, Stop and Join members; implementers decide blocking and call
 * order.
 */
namespace MilaLia.Neutro.Agent
{
	interface IDaemon
	{
		void Start();
		void Stop();
		void Join();
	}
}
