// Stand-in for the Windows command processor cmd.exe: runs the batch scripts the Neutro agent writes; any other line goes to /bin/sh.
// Batch files are read in the OEM code page, as cmd reads them.
// Built-ins: @, echo [on|off], rem, setlocal (a no-op: each batch script runs in a process of its own), cd [/d], set, set /p, pause,
// call, ver, exit [/b] [code]. A .bat/.cmd file runs in this process; cmd, cmd.exe and %ComSpec% start this program again as a
// child process. Redirections (> >> 2> 2>&1, NUL) move this process's own descriptors 1 and 2, as cmd moves its standard
// handles, so the children inherit them. Between commands: & && ||. Expansion: %VAR% (names in any case, undefined is empty),
// %ERRORLEVEL%, %%. Not done: goto and labels, %0-%9, ^ escapes, < and | for built-ins (/bin/sh still sees them in its lines),
// paths with blanks on the cmd /c line, if, for, set /a, start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MilaLia.Neutro.Stubs
{
    internal static class Cmd
    {
        private const int O_WRONLY = 1, O_CREAT = 0x40, O_TRUNC = 0x200, O_APPEND = 0x400;
        private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;
        private static readonly string Self = Assembly.GetEntryAssembly().Location;
        private static bool echoOn = true;
        private static bool batchDone;
        private static int errorLevel;

        [DllImport("libc")]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        // cmd [/d] /c <command line>: Mono hands the line over split into words, they are joined back
        private static int Main(string[] args)
        {
            Environment.SetEnvironmentVariable("ComSpec", Self);
            int c = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
            RunLine(Expand(string.Join(" ", args.Skip(c + 1))));
            return errorLevel;
        }

        private static int RunBatch(string path)
        {
            foreach (string text in File.ReadAllLines(path, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)))
            {
                if (batchDone)
                {
                    break;
                }
                string line = Expand(text.TrimStart());
                if (line.Length == 0)
                {
                    continue;
                }
                if (echoOn && line[0] != '@')
                {
                    Print("\n" + Environment.CurrentDirectory + ">" + line);
                }
                RunLine(line);
            }
            batchDone = false;
            return errorLevel;
        }

        // Runs the commands of a line, split at & && || outside quotes (the & of 2>&1 stays)
        private static void RunLine(string line)
        {
            if (Regex.IsMatch(line, @"^[\s@]*rem(\s|$)", IgnoreCase))
            {
                return;
            }
            int status = 0;
            foreach (Match command in Regex.Matches(line, @"(^|&&?|\|\|)((""[^""]*""?|>&|\|(?!\|)|[^""&|])*)"))
            {
                string op = command.Groups[1].Value;
                if (op == "&&" && status != 0 || op == "||" && status == 0)
                {
                    continue;
                }
                status = Run(command.Groups[2].Value);
            }
        }

        // Takes the redirections out of the command, points descriptors 1 and 2 where they say, runs it and puts them back
        private static int Run(string command)
        {
            var saved = new Dictionary<int, int>();
            string text = Regex.Replace(command, @"""[^""]*""|(?<fd>(?<!\S)[12])?(?<op>>>?)\s*(?<to>&[12]|""[^""]*""|[^\s""]+)", m =>
            {
                if (!m.Groups["op"].Success)
                {
                    return m.Value;
                }
                int fd = m.Groups["fd"].Success ? int.Parse(m.Groups["fd"].Value) : 1;
                string to = m.Groups["to"].Value.Trim('"');
                if (!saved.ContainsKey(fd))
                {
                    saved[fd] = dup(fd);
                }
                if (to[0] == '&')
                {
                    dup2(to[1] - '0', fd);
                }
                else
                {
                    int flags = O_WRONLY | O_CREAT | (m.Groups["op"].Length == 2 ? O_APPEND : O_TRUNC);
                    int file = open(to.ToUpperInvariant() == "NUL" ? "/dev/null" : to, flags, Convert.ToInt32("666", 8));
                    dup2(file, fd);
                    close(file);
                }
                return "";
            });
            int status = Dispatch(text);
            foreach (KeyValuePair<int, int> fd in saved)
            {
                dup2(fd.Value, fd.Key);
                close(fd.Value);
            }
            return status;
        }

        private static int Dispatch(string text)
        {
            text = text.TrimStart(' ', '\t', '@');
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            string name = (space < 0 ? text : text.Substring(0, space)).Replace("\"", "");
            string rest = space < 0 ? "" : text.Substring(space + 1);
            switch (name.ToLowerInvariant())
            {
                case "":
                case "setlocal":
                    return 0;
                case "echo":
                    string word = rest.Trim().ToLowerInvariant();
                    if (word == "on" || word == "off")
                    {
                        echoOn = word == "on";
                    }
                    else
                    {
                        Print(rest);
                    }
                    return 0;
                case "cd":
                    // cd /d also changes the drive, which Linux has none of
                    Directory.SetCurrentDirectory(Regex.Replace(rest, "^/d ", "", IgnoreCase).Replace("\"", "").Trim());
                    return 0;
                case "set":
                    return Set(rest);
                case "pause":
                    Write("Press any key to continue . . . ");
                    ReadLine();
                    Print("");
                    return 0;
                case "call":
                    return Dispatch(rest);
                case "ver":
                    Print("\nNeutro stand-in for cmd.exe [Version 10.0]\n");
                    return 0;
                case "exit":
                    // exit ends this process; exit /b ends the batch script only
                    bool fromBatch = Regex.IsMatch(rest, "^/b", IgnoreCase);
                    string code = (fromBatch ? rest.Substring(2) : rest).Trim();
                    errorLevel = code.Length > 0 ? int.Parse(code) : errorLevel;
                    if (!fromBatch)
                    {
                        Environment.Exit(errorLevel);
                    }
                    batchDone = true;
                    return errorLevel;
            }
            if (Regex.IsMatch(name, @"\.(bat|cmd)$", IgnoreCase))
            {
                return RunBatch(name);
            }
            if (Regex.IsMatch(name, @"(^|/)cmd(\.exe)?$", IgnoreCase))
            {
                // Each word goes single-quoted, so that Mono hands it over as written, quotes and all
                return Start(Self, string.Join(" ", rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(ShQuote)));
            }
            return Start("/bin/sh", "-c " + ShQuote(text));
        }

        // set NAME=VALUE (an empty value removes the variable); set /p NAME=PROMPT reads the value from standard input
        private static int Set(string arg)
        {
            bool prompt = Regex.IsMatch(arg, @"^/p\s", IgnoreCase);
            if (prompt)
            {
                arg = arg.Substring(3).TrimStart();
            }
            int equals = arg.IndexOf('=');
            string value = arg.Substring(equals + 1);
            if (prompt)
            {
                Write(value.Trim('"'));
                value = ReadLine();
                if (value.Length == 0)
                {
                    return errorLevel = 1;
                }
            }
            Environment.SetEnvironmentVariable(FindVar(arg.Substring(0, equals)), value);
            return 0;
        }

        private static int Start(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return errorLevel = process.ExitCode;
            }
        }

        private static string Expand(string line)
        {
            return Regex.Replace(line, "%([^%]*)%", m => m.Groups[1].Length == 0 ? "%"
                : m.Groups[1].Value.ToUpperInvariant() == "ERRORLEVEL" ? errorLevel.ToString()
                : Environment.GetEnvironmentVariable(FindVar(m.Groups[1].Value)) ?? "");
        }

        // Variable names are not case-sensitive on Windows
        private static string FindVar(string name)
        {
            return Environment.GetEnvironmentVariables().Keys.Cast<string>()
                .FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }

        private static string ShQuote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }

        // Standard input is read a byte at a time, so that what is left of it stays for the commands started next
        private static string ReadLine()
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (read(0, one, (IntPtr)1) == (IntPtr)1 && one[0] != '\n')
            {
                bytes.Add(one[0]);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        // Output goes straight to descriptor 1, unbuffered, so that it lands wherever it points now
        private static void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            write(1, bytes, (IntPtr)bytes.Length);
        }

        private static void Print(string text)
        {
            Write(text + "\n");
        }
    }
}
