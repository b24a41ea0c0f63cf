/*
 * Declares four task operations; ToString returns their lowercase names exactly as written.
 */
namespace MilaLia.Neutro.Agent
{
	enum DefaultTaskOperation
	{
		getOutput, getStatus, kill, destroy
	}
}
