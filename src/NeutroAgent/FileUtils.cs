/*
 * Helpers for reading files that another process may still hold open, deleting files with retries,
 * and creating directories on demand. Reads open the file with read, write and delete sharing, so
 * a writer elsewhere does not block them. Deletes log each failed trial and report whether every
 * file went away.
 */
using System;
using System.IO;
using System.Text;

namespace MilaLia.Neutro.Agent
{
    static class FileUtils
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Trials per file in Delete; with 3, a file that throws every time logs warnings for
        /// trials 0, 1 and 2 and then one error.
        /// </summary>
        private static int NUM_DELETE_TRIALS = 3;

        internal static string ReadAllTextShared(string filePath)
        {
            return ReadAllTextShared(filePath, Encoding.Default);
        }

        internal static string ReadAllTextShared(string filePath, Encoding encoding)
        {
            string content = String.Empty;
            // Opening through OpenShared means another process writing to or deleting the file
            // does not make this read fail.
            using (FileStream logFileStream = OpenShared(filePath))
            using (StreamReader reader = new StreamReader(logFileStream, encoding))
            {
                content = reader.ReadToEnd();
            }
            return content;
        }

        internal static FileStream OpenShared(string filePath)
        {
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        internal static bool Delete(params string[] filePaths)
        {
            bool res = true;
            foreach (string filePath in filePaths)
            {
                bool fsuccess = false;
                // Retries run back to back with no wait, and the loop stops at the first trial
                // that succeeds. File.Delete does not throw for a missing file, so a missing file
                // counts as a success.
                for (int i = 0; i < NUM_DELETE_TRIALS && !fsuccess; i++)
                {
                    try
                    {
                        File.Delete(filePath);
                        fsuccess = true;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Delete of file ({0}) failed at trial ({1}). Cause {2}: {3}", filePath, i, ex.GetType(), ex.Message);
                    }
                }
                // A file that fails every trial makes the whole call return false, but the
                // remaining files are still tried.
                if (!fsuccess)
                {
                    res = false;
                    logger.Error("Delete of file (" + filePath + ") failed!");
                }
            }
            return res;
        }

        internal static void SetupDir(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
        }
    }
}
