using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MilaLia.Neutro.Agent
{
    internal class BatchScript
    {
        private StringBuilder sbScript;

        internal BatchScript()
        {
            sbScript = new StringBuilder();
        }

        protected BatchScript Append(string scriptText)
        {
            sbScript.Append(scriptText);
            return this;
        }

        public override string ToString()
        {
            return sbScript.ToString();
        }

        internal void Write(string batFilePath)
        {
            // cmd reads a batch file in the OEM code page
            using (StreamWriter sw = new StreamWriter(batFilePath, false, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)))
            {
                sw.Write(ToString());
            }
        }

        internal BatchScript NewLine()
        {
            sbScript.Append(Environment.NewLine);
            return this;
        }

        internal BatchScript RedirStdout(string stdoutFilePath)
        {
            sbScript.Append(BatUtils.RedirStdout(stdoutFilePath));
            return this;
        }

        internal BatchScript RedirStderr(string stderrFilePath)
        {
            sbScript.Append(BatUtils.RedirStderr(stderrFilePath));
            return this;
        }

        internal BatchScript Quotes(string text)
        {
            sbScript.Append(BatUtils.Quotes(text));
            return this;
        }

        internal BatchScript ExitErrorLevel()
        {
            sbScript.AppendLine(BatUtils.ExitErrorLevel());
            return this;
        }

        internal BatchScript EchoErrorLevel(string redirFilePath)
        {
            sbScript.AppendLine(BatUtils.EchoErrorLevel(redirFilePath));
            return this;
        }

        internal BatchScript EchoErrorLevel()
        {
            sbScript.AppendLine(BatUtils.EchoErrorLevel());
            return this;
        }

        internal BatchScript CommandExec(string scriptPath)
        {
            string cmd = Settings.Default.ACTION_SCRIPT_USE_COMSPEC ? BatUtils.Quotes("%ComSpec%") : "cmd.exe";
            return Cmd(cmd, scriptPath, Settings.Default.ACTION_SCRIPT_IGNORE_AUTORUN, Settings.Default.ACTION_SCRIPT_USE_CALL);
        }

        private BatchScript Cmd(string cmdPath, string scriptPath, bool ignoreAutorun, bool doCall)
        {
            sbScript.AppendLine(BatUtils.Cmd(cmdPath, scriptPath, ignoreAutorun, doCall));
            return this;

        }

        internal BatchScript EchoOff()
        {
            sbScript.AppendLine(BatUtils.EchoOff());
            return this;
        }

        internal BatchScript EchoOn()
        {
            sbScript.AppendLine(BatUtils.EchoOn());
            return this;
        }

        internal BatchScript SetLocal()
        {
            sbScript.AppendLine(BatUtils.SetLocal());
            return this;
        }

        internal BatchScript SetLocalEnableExtensions()
        {
            sbScript.AppendLine(BatUtils.SetLocalEnableExtensions());
            return this;
        }

        internal BatchScript Comment(string comment)
        {
            sbScript.AppendLine(BatUtils.Comment(comment));
            return this;
        }

        internal BatchScript SetEnvVar(string varName, string varValue)
        {
            sbScript.AppendLine(BatUtils.SetEnvVar(varName, varValue));
            return this;
        }

        internal BatchScript SetEnvVarStdin(string varName)
        {
            sbScript.AppendLine(BatUtils.SetEnvVarStdin(varName));
            return this;
        }

        internal BatchScript PauseRedirNul()
        {
            sbScript.AppendLine(BatUtils.PauseRedirNul());
            return this;
        }
        
        internal BatchScript Cd(string path)
        {
            sbScript.AppendLine(BatUtils.Cd(path));
            return this;

        }
    }
}
