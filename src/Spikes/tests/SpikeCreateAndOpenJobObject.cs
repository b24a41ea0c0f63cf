/*
 * Writes two batch scripts to disk, then starts the first one through cmd.exe inside named job
 * objects and prints each job's handle, activity and process count. The static constructor runs
 * first, writing the scripts and keeping the path of the starting one. Main loops on a menu until
 * it gets 1, 2 or 3, then runs one flow. MainCreate makes four named jobs and starts the script in
 * each, MainOpen opens the same four names, and MainSimple uses one job with an optional
 * terminate. Background threads wait on the jobs while the console thread reads keys, and each
 * flow ends by closing its jobs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace MilaLia.Neutro.Agent.tests
{
    class SpikeCreateAndOpenJobObject
    {
        /// <summary>
        /// The Global\ prefix places each name in the Windows global kernel-object namespace, so
        /// another process can open the job by the same string; the four names differ only in their
        /// digit.
        /// </summary>
        private const string JOBOBJECT_NAME1 = "Global\\Neutro-1-getStatus-123";
        private const string JOBOBJECT_NAME2 = "Global\\Neutro-2-getStatus-123";
        private const string JOBOBJECT_NAME3 = "Global\\Neutro-3-getStatus-123";
        private const string JOBOBJECT_NAME4 = "Global\\Neutro-4-getStatus-123";

        /// <summary>
        /// These are both the keys of BATCH_SCRIPTS and the file names written to disk. The
        /// starting script calls the second one by this bare name, so both files must be in the
        /// same directory.
        /// </summary>
        private const string STARTING_BATCH = "testContainer.bat";
        private const string CALLED_BATCH = "testOperation.bat";

        /// <summary>
        /// Candidate directories, tried in order; %TEMP% is expanded at run time. Each one that
        /// exists receives a copy of both scripts.
        /// </summary>
        private static readonly string[] WDS = new string[] { "C:\\tmp", "C:\\temp", "%TEMP%" };
        
        /// <summary>
        /// The starting script sets DOYOUSEEIT and holds at pause, reading standard input. It then
        /// runs the second script in a child cmd, writes the exit level to a file named exitcode in
        /// the working directory and exits with it. The second script echoes the inherited
        /// variable, lists c:\, waits about two seconds with ping, and launches a new cmd and
        /// notepad. Those two give the job processes outside the script's own cmd chain.
        /// </summary>
        private static readonly IDictionary<String, String> BATCH_SCRIPTS = new Dictionary<String, String>
        {
            [STARTING_BATCH] = @"@echo off

set DOYOUSEEIT=me lo vedi?
REM set /p wait_close_stdin=""
pause > NUL 2> NUL
ver > NUL
cmd /c testOperation.bat
echo %ERRORLEVEL% > exitcode
exit %ERRORLEVEL%
",
            [CALLED_BATCH] = @"@echo off

echo %DOYOUSEEIT%

echo dir with NO error
dir c:\
rem echo dir with error - this causes an error level of 1 (ciccia does not exist)s
rem dir c:\ciccia

ping 127.0.0.1 -n 3 >nul 2>nul
start cmd
start notepad

rem pause 
rem ==== Added by Neutro Agent
echo BAT Finished
exit %ERRORLEVEL%
"
        };

        /// <summary>
        /// Maps each script name to its absolute path; the static constructor fills it once.
        /// </summary>
        private static IDictionary<String, String> Scripts { get; set; }

        private static String StartingBatchScript { get; set; }

        /// <summary>
        /// Runs before Main or any other static member, so the scripts are on disk before any flow
        /// starts. A directory failure here surfaces as a TypeInitializationException wrapping the
        /// InvalidOperationException.
        /// </summary>
        static SpikeCreateAndOpenJobObject()
        {
            Scripts = CheckAndGenerateBatchScripts(true);
            StartingBatchScript = Scripts[STARTING_BATCH];
        }

        /// <exception cref="InvalidOperationException">If there is no directory to create the scripts</exception>
        /// <param name="overwrite">if true the file will be overwritten by default it is put into action if the file doesn't exist</param>
        /// <returns>the dictionari [ScriptNeutroName] = [AbosultePathOfTheFileCreated]</returns>
        private static IDictionary<String, String> CheckAndGenerateBatchScripts(bool overwrite)
        {
            Boolean found = false;
            IDictionary<String, String> scripts = new Dictionary<String, String>();

            // Every existing directory is written, not just the first. Because scripts[...] is
            // overwritten per directory, the returned paths point at the last existing one.
            // Example: if C:\tmp and C:\temp both exist, the dictionary ends with
            // C:\temp\testContainer.bat and C:\temp\testOperation.bat.
            foreach (String currWD in WDS)
            {
                String workDir = Environment.ExpandEnvironmentVariables(currWD);
                if (Directory.Exists(workDir))
                {
                    foreach (String scriptName in BATCH_SCRIPTS.Keys)
                    {
                        String scriptPath = Path.Combine(workDir, scriptName);
                        // With overwrite false, an existing file is kept as it is, but its path is
                        // still recorded.
                        if (!File.Exists(scriptPath) || overwrite)
                        {
                            File.WriteAllText(scriptPath, BATCH_SCRIPTS[scriptName]);
                        }
                        scripts[scriptName] = scriptPath;
                    }
                    found = true;
                }
            }
            // found stays false only when none of the candidate directories exists.
            if (!found)
                throw new InvalidOperationException("There is no dir where it's possible to generate the scripts!");
            return scripts;
        }

        /// <summary>
        /// Returns the result of AddProcess for the new process; the Process object itself is not
        /// returned.
        /// </summary>
        internal static Boolean ForkProcessInJob(String batchScript, JobObject job)
        {
            // The script's own folder becomes the working directory. The starting script needs
            // this to find testOperation.bat by bare name, and it writes exitcode there.
            String workDir = new FileInfo(batchScript).DirectoryName;
            Console.WriteLine($"WorkingDir ({workDir}) - BatchScript ({batchScript})");

            // The quotes around the path keep a directory containing spaces as one argument.
            // UseShellExecute must be false for standard input to be redirected.
            ProcessStartInfo psiStart = new ProcessStartInfo("cmd.exe", "/c \"" + batchScript + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = workDir,

                RedirectStandardError = false,
                RedirectStandardOutput = false,
                RedirectStandardInput = true
            };

            // EnableRaisingEvents must be true for Exited to fire.
            Process proc = new Process
            {
                StartInfo = psiStart,
                EnableRaisingEvents = true
            };
            proc.Exited += OnExitHandler;

            proc.Start();

            // The process already runs when AddProcess gets its handle, but the starting script is
            // held at pause on the redirected input meanwhile.
            Boolean assigned = job.AddProcess(proc.Handle);

            // Closing the input ends the pause, so the script starts its children only after the
            // job assignment has been attempted.
            proc.StandardInput.Close();

            return assigned;
        }

        /// <summary>
        /// Fires when the cmd.exe process exits, not when the job empties; the notepad or cmd
        /// launched by the script can outlive it.
        /// </summary>
        private static void OnExitHandler(object sender, EventArgs eventArgs)
        {
            Console.WriteLine("=====> Ho finito!!");
        }
        

        public static void Main(string[] args)
        {
            Boolean done = false;
            do
            {
                Console.WriteLine("==> Which Main do you want to execute?");
                Console.WriteLine("\t1) MainCreate");
                Console.WriteLine("\t2) MainOpen");
                Console.WriteLine("\t3) MainSimple");

                String num = Console.ReadLine();
                done = true;

                // Any answer other than 1, 2 or 3 resets done, and the menu is shown again.
                switch (num)
                {
                    case "1":
                        MainCreate();
                        break;
                    case "2":
                        MainOpen();
                        break;
                    case "3":
                        MainSimple();
                        break;
                    default:
                        done = false;
                        break;
                }
            } while (!done);
            
        }

        private static void MainSimple()
        {
            // The job is waited on for 300000 ms (five minutes) rather than the 60000 ms default
            // in WaitForJob. It is terminated only on an answer that starts with y or Y.
            JobObject jobft = new JobObject(JOBOBJECT_NAME1, false, true);

            Console.WriteLine($"JobFT handle: {jobft.Handle}");

            Console.WriteLine("Enter to create the process");
            Console.ReadLine();

            Console.WriteLine($"jobft.AddProcess(): {ForkProcessInJob(StartingBatchScript, jobft)}");

            new Thread(() =>
            {
                WaitForJob(jobft, 300000);
            }).Start();

            Console.WriteLine($"==> Hit a key to go on");
            Console.ReadLine();
            // Status is printed before and after the optional Terminate so the process counts can
            // be compared.
            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.Write("==> Do you want to terminate the job? (y/n): ");
            String response = Console.ReadLine();
            if(response.ToLower().StartsWith("y"))
            {
                Console.WriteLine($"==> Terminating the job and all its *{jobft.GetNumProcesses()}* processes");
                jobft.Terminate();
            }
            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.WriteLine($"==> Hit a key to close all Job handles");
            Console.ReadLine();

            // The waiting thread is not joined, so it may still be inside WaitForJob when Close
            // runs.
            jobft.Close();

        }

        /// <summary>
        /// The two letters after "job" in each variable name mirror the two boolean constructor
        /// arguments in order, T for true and F for false. The same script is started in each job
        /// so the effects of the flags can be compared.
        /// </summary>
        private static void MainCreate()
        {
            JobObject jobft = new JobObject(JOBOBJECT_NAME1, false, true),
                      jobff = new JobObject(JOBOBJECT_NAME2, false, false),
                      jobtf = new JobObject(JOBOBJECT_NAME3, true, false),
                      jobtt = new JobObject(JOBOBJECT_NAME4, true, true);

            Console.WriteLine($"JobFT handle: {jobft.Handle}");
            Console.WriteLine($"JobFF handle: {jobff.Handle}");
            Console.WriteLine($"JobTF handle: {jobtf.Handle}");
            Console.WriteLine($"JobTT handle: {jobtt.Handle}");

            Console.WriteLine("==> Enter to create the processes");
            Console.ReadLine();

            Console.WriteLine($"jobft.AddProcess(): {ForkProcessInJob(StartingBatchScript, jobft)}");
            Console.WriteLine($"jobff.AddProcess(): {ForkProcessInJob(StartingBatchScript, jobff)}");
            Console.WriteLine($"jobtf.AddProcess(): {ForkProcessInJob(StartingBatchScript, jobtf)}");
            Console.WriteLine($"jobtt.AddProcess(): {ForkProcessInJob(StartingBatchScript, jobtt)}");

            // There is one waiting thread per job, each with the 60000 ms default, so the console
            // thread stays free for the key that closes the handles.
            new Thread(() =>
            {
                WaitForJob(jobft);
            }).Start();
            new Thread(() =>
            {
                WaitForJob(jobff);
            }).Start();
            new Thread(() =>
            {
                WaitForJob(jobtf);
            }).Start();
            new Thread(() =>
            {
                WaitForJob(jobtt);
            }).Start();

            Console.WriteLine($"==> Hit a key to close all Job handles");
            Console.ReadLine();

            Console.WriteLine($"*** Before closing");
            // Status is read just before the handles close, while the waiting threads may still be
            // blocked.
            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.WriteLine($"jobff.IsActive(): {jobff.IsActive()}, numProcesses: {jobff.GetNumProcesses()}");
            Console.WriteLine($"jobtf.IsActive(): {jobtf.IsActive()}, numProcesses: {jobtf.GetNumProcesses()}");
            Console.WriteLine($"jobtt.IsActive(): {jobtt.IsActive()}, numProcesses: {jobtt.GetNumProcesses()}");
            jobft.Close();
            jobff.Close();
            jobtf.Close();
            jobtt.Close();
        }

        /// <summary>
        /// Opens the four names used by MainCreate. A name that cannot be opened is replaced by a
        /// fresh job from OpenJobObject, so every variable below is non-null.
        /// </summary>
        private static void MainOpen()
        {
            JobObject jobft = OpenJobObject(JOBOBJECT_NAME1);
            JobObject jobff = OpenJobObject(JOBOBJECT_NAME2);
            JobObject jobtf = OpenJobObject(JOBOBJECT_NAME3);
            JobObject jobtt = OpenJobObject(JOBOBJECT_NAME4);

            Console.WriteLine($"JobFT handle ({jobft.Handle}) name({jobft.Name}) ");
            Console.WriteLine($"JobFF handle ({jobff.Handle}) name({jobff.Name}) ");
            Console.WriteLine($"JobTF handle ({jobtf.Handle}) name({jobtf.Name}) ");
            Console.WriteLine($"JobTT handle ({jobtt.Handle}) name({jobtt.Name}) ");

            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.WriteLine($"jobff.IsActive(): {jobff.IsActive()}, numProcesses: {jobff.GetNumProcesses()}");
            Console.WriteLine($"jobtf.IsActive(): {jobtf.IsActive()}, numProcesses: {jobtf.GetNumProcesses()}");
            Console.WriteLine($"jobtt.IsActive(): {jobtt.IsActive()}, numProcesses: {jobtt.GetNumProcesses()}");


            // Each thread waits 60000 ms on its job; none is joined.
            new Thread(() =>
            {
                jobft.WaitForExit(60000);
            }).Start();
            new Thread(() =>
            {
                jobff.WaitForExit(60000);
            }).Start();
            new Thread(() =>
            {
                jobtf.WaitForExit(60000);
            }).Start();
            new Thread(() =>
            {
                jobtt.WaitForExit(60000);
            }).Start();

            Console.WriteLine($"*** Hit a key to see again the status of the Job Objects");
            Console.ReadLine();
            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.WriteLine($"jobff.IsActive(): {jobff.IsActive()}, numProcesses: {jobff.GetNumProcesses()}");
            Console.WriteLine($"jobtf.IsActive(): {jobtf.IsActive()}, numProcesses: {jobtf.GetNumProcesses()}");
            Console.WriteLine($"jobtt.IsActive(): {jobtt.IsActive()}, numProcesses: {jobtt.GetNumProcesses()}");

            Console.WriteLine($"*** Hit a key to terminate and close all Job handles");
            Console.ReadLine();
            // Terminate runs on all four jobs before any Close, and status is printed in between
            // to show its effect.
            jobft.Terminate();
            jobff.Terminate();
            jobtf.Terminate();
            jobtt.Terminate();

            Console.WriteLine($"jobft.IsActive(): {jobft.IsActive()}, numProcesses: {jobft.GetNumProcesses()}");
            Console.WriteLine($"jobff.IsActive(): {jobff.IsActive()}, numProcesses: {jobff.GetNumProcesses()}");
            Console.WriteLine($"jobtf.IsActive(): {jobtf.IsActive()}, numProcesses: {jobtf.GetNumProcesses()}");
            Console.WriteLine($"jobtt.IsActive(): {jobtt.IsActive()}, numProcesses: {jobtt.GetNumProcesses()}");
            jobft.Close();
            jobff.Close();
            jobtf.Close();
            jobtt.Close();
        }

        /// <summary>
        /// One-minute default (60000 ms), used by MainCreate.
        /// </summary>
        private static void WaitForJob(JobObject job)
        {
            WaitForJob(job, 60000);
        }

        private static void WaitForJob(JobObject job, int msecs)
        {
            // An InvalidOperationException from WaitForExit is reported with the job's name; any
            // other exception propagates out of the waiting thread.
            try
            {
                job.WaitForExit(msecs);
            }catch(InvalidOperationException)
            {
                Console.WriteLine($"==> Job ({job.Name}) was closed while waiting for exit.");
            }
        }

        /// <summary>
        /// Catches any exception from JobObject.Open, prints it, and returns a new job named
        /// jobName plus -NEW, built with the same (false, true) arguments as jobft in MainCreate.
        /// The caller can tell the two outcomes apart only through Name, which MainOpen prints.
        /// </summary>
        private static JobObject OpenJobObject(String jobName)
        {
            try
            {
                return JobObject.Open(jobName);
            }
            catch(Exception e)
            {
                Console.WriteLine("Error! - " + e.ToString());
            }
            return new JobObject(jobName+"-NEW", false, true);
        }
    }
}
