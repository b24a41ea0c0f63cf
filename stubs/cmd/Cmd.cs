// Stand-in for the Windows command processor cmd.exe: runs the batch scripts the Neutro agent writes; any other line goes to /bin/sh.
// Built-ins: @, echo (on, off, echo.), rem and ::, setlocal/endlocal, cd [/d], set, set /p, pause, call (file or :label),
// goto, ver, exit [/b] [code]. A .bat/.cmd file runs in this process; cmd, cmd.exe and %ComSpec% start this program again
// as a child process. Redirections (> >> 2> 2>&1 <, NUL) move this process's own descriptors 0-2, as cmd moves its standard
// handles, so the children inherit them. Between commands: & && || (a line with | goes whole to /bin/sh).
// Expansion: %VAR% (names in any case; undefined is empty in a batch file, left as written on a /c line), %ERRORLEVEL%,
// %CD%, %RANDOM%, %%, %0-%9, %*, %~1, %~dp0. Not done: if, for, ( ) blocks, !delayed! expansion, %VAR:x=y%, set /a, start.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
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
        private class Batch
        {
            public string Path;
            public List<string> Args;
            public string[] Lines;
            public int Next;
            public bool Done;
            public int LocalDepth;
        }

        private class Redirection
        {
            public int Fd;
            public bool Input;
            public bool Append;
            public int DupOf = -1;
            public string Target;
        }

        private class Command
        {
            public string Op = "&";
            public string Text = "";
            public bool Piped;
            public readonly List<Redirection> Redirections = new List<Redirection>();
        }

        private class Local
        {
            public Dictionary<string, string> Variables;
            public string Directory;
        }

        private const int O_RDONLY = 0, O_WRONLY = 1, O_CREAT = 0x40, O_TRUNC = 0x200, O_APPEND = 0x400, EINTR = 4;
        private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;
        private static readonly string NL = Environment.NewLine;
        private static readonly string Self = Assembly.GetEntryAssembly().Location;
        private static readonly Regex Switch = new Regex(@"^/[a-z](:.*)?$", IgnoreCase);
        private static readonly Regex EchoWord = new Regex(@"^echo(?=$|[\s.:/\\(\[\]+=,;])", IgnoreCase);
        private static readonly Regex ArgRef = new Regex(@"\G%(~[fdpnx]*)?([0-9*])");
        private static readonly Stack<Local> locals = new Stack<Local>();
        private static bool echoOn = true;
        private static int errorLevel;
        private static Batch batch;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);

        private static int Main(string[] args)
        {
            SetVar("ComSpec", Self);
            string mode = null;
            int i = 0;
            for (; i < args.Length && mode == null && Switch.IsMatch(args[i]); i++)
            {
                string option = args[i].ToLowerInvariant();
                if (option == "/c" || option == "/k")
                {
                    mode = option;
                }
                else if (option == "/q")
                {
                    echoOn = false;
                }
            }
            if (mode != null)
            {
                RunLine(Expand(CommandLine(args.Skip(i))));
            }
            for (string line; mode != "/c" && (line = ReadLine()) != null; )
            {
                RunLine(Expand(line));
            }
            return errorLevel;
        }

        // Mono splits the arguments like a POSIX shell: join them back, quoting those with blanks. Like cmd /c, drop the
        // outer quotes of "..." that is not the name of a file, and of ""..."" (but keep "a b.bat" > "out" as it is).
        private static string CommandLine(IEnumerable<string> args)
        {
            string line = string.Join(" ", args.Select(a => a.Length == 0 || a.Any(char.IsWhiteSpace) && a.IndexOf('"') < 0 ? "\"" + a + "\"" : a));
            int close = line.IndexOf('"', Math.Min(1, line.Length));
            if (line.StartsWith("\"\"") || line.StartsWith("\"") && close == line.Length - 1 && !File.Exists(line.Substring(1, close - 1)))
            {
                int last = line.LastIndexOf('"');
                line = line.Substring(1, last - 1) + line.Substring(last + 1);
            }
            return line;
        }

        private static int RunLine(string line)
        {
            if (Regex.IsMatch(line, @"^[\s@]*rem(\s|$)", IgnoreCase))
            {
                return 0;
            }
            int status = 0;
            foreach (Command command in Parse(line))
            {
                if (batch != null && batch.Done)
                {
                    break;
                }
                if (command.Op == "&" || (command.Op == "&&") == (status == 0))
                {
                    status = Run(command);
                }
            }
            return status;
        }

        private static int Run(Command command)
        {
            Dictionary<int, int> saved = Redirect(command.Redirections);
            if (saved == null)
            {
                return errorLevel = 1;
            }
            try
            {
                return Dispatch(command);
            }
            finally
            {
                Restore(saved);
            }
        }

        private static int Dispatch(Command command)
        {
            string text = command.Text.TrimStart(' ', '\t', '@');
            if (text.Length == 0)
            {
                return 0;
            }
            if (!command.Piped && EchoWord.IsMatch(text))
            {
                return Echo(text.Length > 4 ? text.Substring(5) : "", text.Length > 4 && !char.IsWhiteSpace(text[4]));
            }
            string name = Unquote(SplitFirst(text, out string rest));
            switch (command.Piped ? "" : name.ToLowerInvariant())
            {
                case "rem":
                    return 0;
                case "setlocal":
                    return SetLocal(rest);
                case "endlocal":
                    return EndLocal();
                case "cd":
                case "chdir":
                    return Cd(rest);
                case "set":
                    return Set(rest);
                case "pause":
                    return Pause();
                case "call":
                    return Call(rest);
                case "goto":
                    return Goto(rest);
                case "exit":
                    return Exit(rest);
                case "ver":
                    Print(NL + "Neutro stand-in for cmd.exe [Version 10.0]" + NL);
                    return errorLevel = 0;
            }
            if (!command.Piped && IsCmd(name))
            {
                // Each word goes single-quoted, so that Mono hands it over as written, quotes and all
                return Start(Self, string.Join(" ", Tokens(rest).Select(ShQuote)));
            }
            if (!command.Piped && Regex.IsMatch(name, @"\.(bat|cmd)$", IgnoreCase))
            {
                // A batch file started without call does not come back to the one that started it
                int status = RunBatch(name, rest, null);
                if (batch != null)
                {
                    batch.Done = true;
                }
                return status;
            }
            return Start("/bin/sh", "-c " + ShQuote(text));
        }

        private static int RunBatch(string path, string args, string label)
        {
            if (!File.Exists(path))
            {
                PrintErr("The system cannot find the path specified.");
                return errorLevel = 1;
            }
            Batch outer = batch;
            batch = new Batch { Path = Path.GetFullPath(path), Args = Tokens(args), Lines = File.ReadAllLines(path), LocalDepth = locals.Count };
            batch.Args.Insert(0, label == null ? path : ":" + label);
            try
            {
                if (label != null)
                {
                    Goto(label);
                }
                while (!batch.Done && batch.Next < batch.Lines.Length)
                {
                    string line = batch.Lines[batch.Next++].TrimStart(' ', '\t');
                    if (line.Length == 0 || line[0] == ':')
                    {
                        continue;
                    }
                    line = Expand(line);
                    if (echoOn && !line.StartsWith("@"))
                    {
                        Print(NL + Environment.CurrentDirectory + ">" + line);
                    }
                    RunLine(line);
                }
                return errorLevel;
            }
            finally
            {
                while (locals.Count > batch.LocalDepth)
                {
                    EndLocal();
                }
                batch = outer;
            }
        }

        private static int Echo(string text, bool verbatim)
        {
            string word = text.Trim().ToLowerInvariant();
            if (!verbatim && word.Length == 0)
            {
                Print("ECHO is " + (echoOn ? "on" : "off") + ".");
            }
            else if (!verbatim && (word == "on" || word == "off"))
            {
                echoOn = word == "on";
            }
            else
            {
                Print(text);
            }
            return 0;
        }

        private static int SetLocal(string options)
        {
            if (batch != null)
            {
                var variables = new Dictionary<string, string>();
                foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
                {
                    variables[(string)variable.Key] = (string)variable.Value;
                }
                locals.Push(new Local { Variables = variables, Directory = Environment.CurrentDirectory });
            }
            List<string> words = Tokens(options);
            if (words.Count > 0)
            {
                errorLevel = words.All(w => Regex.IsMatch(w, "^(enable|disable)(extensions|delayedexpansion)$", IgnoreCase)) ? 0 : 1;
            }
            return 0;
        }

        private static int EndLocal()
        {
            if (batch == null || locals.Count <= batch.LocalDepth)
            {
                return 0;
            }
            Local local = locals.Pop();
            foreach (string name in Environment.GetEnvironmentVariables().Keys.Cast<string>().ToList())
            {
                if (!local.Variables.ContainsKey(name))
                {
                    Environment.SetEnvironmentVariable(name, null);
                }
            }
            foreach (KeyValuePair<string, string> variable in local.Variables)
            {
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
            try
            {
                Directory.SetCurrentDirectory(local.Directory);
            }
            catch (IOException)
            {
            }
            return 0;
        }

        private static int Cd(string arg)
        {
            arg = arg.Trim();
            if (Regex.IsMatch(arg, @"^/d(\s|$)", IgnoreCase))
            {
                arg = arg.Substring(2);
            }
            arg = arg.Replace("\"", "").Trim();
            if (arg.Length == 0)
            {
                Print(Environment.CurrentDirectory);
                return 0;
            }
            try
            {
                Directory.SetCurrentDirectory(arg);
                return 0;
            }
            catch (Exception)
            {
                PrintErr("The system cannot find the path specified.");
                return errorLevel = 1;
            }
        }

        private static int Set(string arg)
        {
            arg = arg.TrimStart();
            bool prompt = Regex.IsMatch(arg, @"^/p(\s|$)", IgnoreCase);
            if (prompt)
            {
                arg = arg.Substring(2).TrimStart();
            }
            else if (Regex.IsMatch(arg, @"^/a(\s|$)", IgnoreCase))
            {
                PrintErr("set /a is not supported by this stand-in for cmd.exe");
                return errorLevel = 1;
            }
            if (arg.StartsWith("\"") && arg.LastIndexOf('"') > 0)
            {
                arg = arg.Substring(1, arg.LastIndexOf('"') - 1);
            }
            int equals = arg.IndexOf('=');
            if (equals < 0 && !prompt)
            {
                List<string> names = Environment.GetEnvironmentVariables().Keys.Cast<string>()
                    .Where(n => n.StartsWith(arg, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (string name in names)
                {
                    Print(name + "=" + Environment.GetEnvironmentVariable(name));
                }
                if (names.Count == 0)
                {
                    PrintErr("Environment variable " + arg + " not defined");
                    return errorLevel = 1;
                }
                return 0;
            }
            if (equals <= 0)
            {
                PrintErr("The syntax of the command is incorrect.");
                return errorLevel = 1;
            }
            string value = arg.Substring(equals + 1);
            if (prompt)
            {
                Write(1, value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value);
                value = ReadLine();
                if (string.IsNullOrEmpty(value))
                {
                    return errorLevel = 1;
                }
            }
            SetVar(arg.Substring(0, equals), value);
            return 0;
        }

        private static int Pause()
        {
            Write(1, "Press any key to continue . . . ");
            ReadLine();
            Print("");
            return 0;
        }

        private static int Call(string arg)
        {
            string target = SplitFirst(arg.TrimStart(), out string rest);
            if (target.StartsWith(":") && batch != null)
            {
                return RunBatch(batch.Path, rest, target.Substring(1));
            }
            if (Regex.IsMatch(Unquote(target), @"\.(bat|cmd)$", IgnoreCase))
            {
                return RunBatch(Unquote(target), rest, null);
            }
            return RunLine(arg);
        }

        private static int Goto(string arg)
        {
            string label = SplitFirst(arg.Trim().TrimStart(':'), out string rest);
            if (batch == null)
            {
                return 0;
            }
            if (label.Equals("eof", StringComparison.OrdinalIgnoreCase))
            {
                batch.Done = true;
                return 0;
            }
            int at = Array.FindIndex(batch.Lines, l => Regex.IsMatch(l, @"^\s*:" + Regex.Escape(label) + @"(\s|$)", IgnoreCase));
            if (at < 0)
            {
                PrintErr("The system cannot find the batch label specified - " + label);
                batch.Done = true;
                return errorLevel = 1;
            }
            batch.Next = at + 1;
            return 0;
        }

        private static int Exit(string arg)
        {
            List<string> words = Tokens(arg);
            bool fromBatch = words.Count > 0 && words[0].Equals("/b", StringComparison.OrdinalIgnoreCase);
            if (fromBatch)
            {
                words.RemoveAt(0);
            }
            int code = errorLevel;
            if (words.Count > 0 && !int.TryParse(words[0], out code))
            {
                code = 0;
            }
            if (!fromBatch || batch == null)
            {
                Environment.Exit(code);
            }
            batch.Done = true;
            return errorLevel = code;
        }

        private static int Start(string file, string arguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return errorLevel = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                PrintErr(file + ": " + e.Message);
                return errorLevel = 9009;
            }
        }

        private static bool IsCmd(string name)
        {
            string file = name.Substring(Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\')) + 1).ToLowerInvariant();
            return file == "cmd" || file == "cmd.exe" || name == GetVar("ComSpec");
        }

        // Splits a line into commands at & && ||, taking out their redirections; quotes and ^ protect characters
        private static List<Command> Parse(string line)
        {
            var commands = new List<Command> { new Command() };
            var text = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                Command command = commands[commands.Count - 1];
                if (c == '"' || quoted)
                {
                    quoted ^= c == '"';
                    text.Append(c);
                }
                else if (c == '^')
                {
                    if (++i < line.Length)
                    {
                        text.Append(line[i]);
                    }
                }
                else if (c == '&' || c == '|' && At(line, i + 1) == '|')
                {
                    command.Text = text.ToString();
                    text.Clear();
                    string op = At(line, i + 1) == c ? new string(c, 2) : "&";
                    i += op.Length - 1;
                    commands.Add(new Command { Op = op });
                }
                else if (c == '|')
                {
                    command.Piped = true;
                    text.Append(c);
                }
                else if (c == '<' || c == '>' || char.IsDigit(c) && (At(line, i + 1) == '>' || At(line, i + 1) == '<')
                         && (text.Length == 0 || char.IsWhiteSpace(text[text.Length - 1])))
                {
                    var redirection = new Redirection { Fd = char.IsDigit(c) ? c - '0' : c == '<' ? 0 : 1 };
                    if (char.IsDigit(c))
                    {
                        c = line[++i];
                    }
                    redirection.Input = c == '<';
                    if (c == '>' && At(line, i + 1) == '>')
                    {
                        redirection.Append = true;
                        i++;
                    }
                    if (At(line, i + 1) == '&' && char.IsDigit(At(line, i + 2)))
                    {
                        redirection.DupOf = line[i + 2] - '0';
                        i += 2;
                    }
                    else
                    {
                        i = ReadTarget(line, i + 1, out redirection.Target);
                    }
                    command.Redirections.Add(redirection);
                }
                else
                {
                    text.Append(c);
                }
            }
            commands[commands.Count - 1].Text = text.ToString();
            return commands;
        }

        private static int ReadTarget(string line, int i, out string target)
        {
            var text = new StringBuilder();
            bool quoted = false;
            while (i < line.Length && char.IsWhiteSpace(line[i]))
            {
                i++;
            }
            for (; i < line.Length && (quoted || !char.IsWhiteSpace(line[i]) && "&|<>".IndexOf(line[i]) < 0); i++)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else
                {
                    text.Append(line[i]);
                }
            }
            target = text.ToString();
            return i - 1;
        }

        // Points descriptors 0-2 where the command says; returns the saved originals, or null when a file cannot be opened
        private static Dictionary<int, int> Redirect(List<Redirection> redirections)
        {
            var saved = new Dictionary<int, int>();
            foreach (Redirection redirection in redirections)
            {
                if (!saved.ContainsKey(redirection.Fd))
                {
                    saved[redirection.Fd] = dup(redirection.Fd);
                }
                int fd = redirection.DupOf;
                if (fd < 0)
                {
                    string path = Regex.IsMatch(redirection.Target, "^nul:?$", IgnoreCase) ? "/dev/null" : redirection.Target;
                    int flags = redirection.Input ? O_RDONLY : O_WRONLY | O_CREAT | (redirection.Append ? O_APPEND : O_TRUNC);
                    fd = open(path, flags, Convert.ToInt32("666", 8));
                    if (fd < 0)
                    {
                        Restore(saved);
                        PrintErr("The system cannot find the path specified.");
                        return null;
                    }
                }
                dup2(fd, redirection.Fd);
                if (redirection.DupOf < 0)
                {
                    close(fd);
                }
            }
            return saved;
        }

        private static void Restore(Dictionary<int, int> saved)
        {
            foreach (KeyValuePair<int, int> fd in saved)
            {
                if (fd.Value < 0)
                {
                    close(fd.Key);
                }
                else
                {
                    dup2(fd.Value, fd.Key);
                    close(fd.Value);
                }
            }
        }

        private static string Expand(string line)
        {
            var text = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != '%')
                {
                    text.Append(line[i]);
                    continue;
                }
                Match arg = ArgRef.Match(line, i);
                int end = line.IndexOf('%', i + 1);
                string value = end > i + 1 ? GetVar(line.Substring(i + 1, end - i - 1)) : null;
                if (batch != null && end == i + 1)
                {
                    text.Append('%');
                    i++;
                }
                else if (batch != null && arg.Success)
                {
                    text.Append(Arg(arg));
                    i += arg.Length - 1;
                }
                else if (value != null)
                {
                    text.Append(value);
                    i = end;
                }
                else if (batch != null)
                {
                    i = Math.Max(i, end);
                }
                else
                {
                    text.Append('%');
                }
            }
            return text.ToString();
        }

        private static string Arg(Match reference)
        {
            string index = reference.Groups[2].Value;
            string value = index == "*" ? string.Join(" ", batch.Args.Skip(1)) : batch.Args.ElementAtOrDefault(int.Parse(index)) ?? "";
            if (!reference.Groups[1].Success)
            {
                return value;
            }
            string modifiers = reference.Groups[1].Value;
            value = value.Replace("\"", "");
            if (modifiers.Length == 1 || value.Length == 0)
            {
                return value;
            }
            string full = index == "0" ? batch.Path : Path.GetFullPath(value);
            if (modifiers.Contains('f'))
            {
                return full;
            }
            // d: no drive letters here
            return (modifiers.Contains('p') ? Path.GetDirectoryName(full).TrimEnd('/') + "/" : "")
                + (modifiers.Contains('n') ? Path.GetFileNameWithoutExtension(full) : "")
                + (modifiers.Contains('x') ? Path.GetExtension(full) : "");
        }

        private static string GetVar(string name)
        {
            string key = FindVar(name);
            if (key != null)
            {
                return Environment.GetEnvironmentVariable(key);
            }
            switch (name.ToUpperInvariant())
            {
                case "ERRORLEVEL":
                    return errorLevel.ToString();
                case "CD":
                    return Environment.CurrentDirectory;
                case "RANDOM":
                    return new Random().Next(32768).ToString();
                default:
                    return null;
            }
        }

        private static void SetVar(string name, string value)
        {
            Environment.SetEnvironmentVariable(FindVar(name) ?? name, value);
        }

        private static string FindVar(string name)
        {
            return Environment.GetEnvironmentVariables().Keys.Cast<string>().OrderBy(k => k != name)
                .FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string SplitFirst(string text, out string rest)
        {
            int i = 0;
            for (bool quoted = false; i < text.Length && (quoted || !char.IsWhiteSpace(text[i])); i++)
            {
                quoted ^= text[i] == '"';
            }
            rest = i < text.Length ? text.Substring(i + 1) : "";
            return text.Substring(0, i);
        }

        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            for (text = text.TrimStart(); text.Length > 0; text = text.TrimStart())
            {
                tokens.Add(SplitFirst(text, out text));
            }
            return tokens;
        }

        private static string Unquote(string text)
        {
            return text.Replace("\"", "");
        }

        private static string ShQuote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }

        private static char At(string text, int i)
        {
            return i < text.Length ? text[i] : '\0';
        }

        // Standard input is read a byte at a time, so that what is left of it stays for the commands started next
        private static string ReadLine()
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            long n;
            while ((n = (long)read(0, one, (UIntPtr)1)) == 1 && one[0] != '\n' || n < 0 && Marshal.GetLastWin32Error() == EINTR)
            {
                if (n == 1)
                {
                    bytes.Add(one[0]);
                }
            }
            return n != 1 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        // Output goes straight to the descriptor, unbuffered, so that it lands wherever descriptors 1 and 2 point now
        private static void Write(int fd, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            while (bytes.Length > 0)
            {
                long n = (long)write(fd, bytes, (UIntPtr)bytes.Length);
                if (n < 0 && Marshal.GetLastWin32Error() == EINTR)
                {
                    continue;
                }
                if (n <= 0)
                {
                    return;
                }
                bytes = bytes.Skip((int)n).ToArray();
            }
        }

        private static void Print(string text)
        {
            Write(1, text + NL);
        }

        private static void PrintErr(string text)
        {
            Write(2, text + NL);
        }
    }
}
