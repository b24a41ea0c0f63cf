/*
 * Builds the batch file that runs one task operation. It turns echo off, enables command
 * extensions and changes to the working directory. It then switches echo on around the operation's
 * own action, turns echo off again and adds the post-script steps, which by default end with the
 * exit error level. Write saves the composed text to the script path given at construction.
 */
using System;

namespace MilaLia.Neutro.Agent
{
    class OperationBat : BatchScript
    {
        private readonly string scriptFilePath;
        private readonly string workingDirPath;
        
        internal OperationBat(string scriptPath, 
			MilaLia.Neutro.Tasks.Protobuf.Operation operation,
			string workingDir)
        {
            this.scriptFilePath = scriptPath;
            this.workingDirPath = workingDir;
            // ComposeScript is virtual and called from the constructor, so an override runs before
            // any derived constructor body. The path fields are set just above because the script
            // uses workingDirPath.
            ComposeScript (operation);
        }

        protected virtual void ComposeScript(MilaLia.Neutro.Tasks.Protobuf.Operation operation)
        {
            EchoOff();
            Comment("Pre script operations added by Neutro");
            SetLocalEnableExtensions();
            Comment("To prevent Autorun scripts that may change the working directory");
            Cd(workingDirPath);
            NewLine();
            Comment("Body of the - " + operation.Name + " - operation after next '@echo on' ");
            EchoOn ();
            NewLine();
            Append(operation.Action);
            NewLine();
            EchoOff();
            Comment("Post script operations added by Neutro");
            PostScript();
        }

        protected virtual void PostScript()
        {
			ExitErrorLevel ();
        }

        internal void Write()
        {
            Write(scriptFilePath);
        }
    }
}
