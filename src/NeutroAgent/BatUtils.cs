namespace MilaLia.Neutro.Agent
{
    internal class BatUtils
    {
        internal static string RedirStdout(string stdoutFilePath)
        {
            return " > " + Quotes(stdoutFilePath);
        }

        internal static string RedirStdoutNul()
        {
            return " > NUL";
        }

        internal static string RedirStderr(string stderrFilePath)
        {
            return " 2> " + Quotes(stderrFilePath);
        }

        internal static string RedirStderrNul()
        {
            return " 2> NUL";
        }

        internal static string Quotes(string text)
        {
            return "\"" + text + "\"";
        }

        internal static string ExitErrorLevel()
        {
            return "exit %ERRORLEVEL%";
        }

        internal static string EchoErrorLevel(string redirFilePath)
        {
            return EchoErrorLevel() + " > " + Quotes(redirFilePath);
        }

        internal static string EchoErrorLevel()
        {
            return "echo %ERRORLEVEL%";
        }

        internal static string Cmd(string cmdPath, string scriptPath, bool ignoreAutorun, bool doCall)
        {
            string ignoreAutorunSwitch = ignoreAutorun ? " /d " : "";
            string callCommand = doCall ? " call " : "";
            return cmdPath + ignoreAutorunSwitch + " /c " + callCommand + Quotes(scriptPath);
        }

        internal static string EchoOff()
        {
            return "@echo off";
        }

        internal static string EchoOn()
        {
            return "@echo on";
        }

        internal static string SetLocal()
        {
            return "setlocal";
        }

        internal static string SetLocalEnableExtensions()
        {
            return SetLocal() + " enableextensions";
        }

        internal static string SetLocalDisableExtensions()
        {
            return SetLocal() + " disableextensions";
        }

        internal static string Comment(string comment)
        {
            return "REM " + comment;
        }

        internal static string SetEnvVar(string varName, string varValue)
        {
            return "set " + varName + "=" + varValue;
        }

        internal static string SetEnvVarStdin(string varName)
        {
            return "set /p " + varName + "=\"\"";
        }

        internal static string Pause()
        {
            return "pause";
        }

        internal static string PauseRedirNul()
        {
            return Pause() + RedirStdoutNul() + RedirStderrNul();
        }

        internal static string Cd(string path)
        {
            return "cd /d " + Quotes(path);
        }
    }
}
