namespace MilaLia.Neutro.Agent.tests
{
	using System;

	class SpikeCreateJobObject
	{
		/// <summary>
		/// The job object of the first spike, opened by name (through the agent's JobObject).
		/// </summary>
		internal class Job
		{
			private JobObject jobObject;

			internal IntPtr Handle {
				get { return jobObject.Handle; }
			}

			internal static Job Open (string name)
			{
				return new Job { jobObject = JobObject.Open (name) };
			}

			/// <returns>true if the job object of that name can be opened and queried</returns>
			internal static bool Query (string name)
			{
				try {
					JobObject job = JobObject.Open (name);
					Console.WriteLine ("Job ({0}): active processes {1}", name, job.GetNumProcesses ());
					job.Close ();
					return true;
				}
				catch (JobObjectException e) {
					Console.WriteLine (e.Message);
					return false;
				}
			}
		}
	}
}
