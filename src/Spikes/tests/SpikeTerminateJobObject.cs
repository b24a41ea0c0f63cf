/*
 * Opens an existing job object named Global\Neutro, prints its handle and the result of Job.Query
 * on the same name, then waits for Enter. Main opens it through JobObject, and Main2 through the
 * Job type imported from SpikeCreateJobObject.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using Job = SpikeCreateJobObject.Job;

	using System;

	class SpikeTerminateJobObject
	{
		public static void Main(string[] args)
		{
			// The Global\ prefix puts the name in the kernel namespace shared by all sessions.
			string name = @"Global\Neutro";

			JobObject job = JobObject.Open (name);
			Console.WriteLine ("Job handle: " + job.Handle);

			bool queried = Job.Query (name);
			Console.WriteLine ("Job query: " + queried);

			Console.WriteLine("Hit a key to call terminate job object \'{0}\'", name);
			Console.ReadLine();
		}
	
		public static void Main2(string[] args)
		{
			string name = @"Global\Neutro";

			Job job = Job.Open (name);
			Console.WriteLine ("Job handle: " + job.Handle);

			bool queried = Job.Query (name);
			Console.WriteLine ("Job query: " + queried);

			Console.WriteLine("Hit a key to call terminate job object \'{0}\'", name);
			Console.ReadLine();
		}
	}
}
