/*
 * Singleton: the nested Holder initializes the only instance, GetInstance returns it, and the
 * private constructor prevents any other.
 */
namespace MilaLia.Neutro.Agent
{
	class TaskRepository
	{
		private static class Holder
		{
			internal static TaskRepository instance = new TaskRepository();
		}

		private TaskRepository ()
		{
		}

		internal static TaskRepository GetInstance(){
			return Holder.instance;
		}

	}
}
