// Stand-in for the Neutro master (a server that commands other machines, not part of this repository):
// prints what the agent pushes, answers its ANNOUNCE with a HANDSHAKE request, and sends the requests typed to it.
//
// Usage: mono Master.exe [<bind address>[,<bind address>...]]   (default tcp://*:20001, where the agent pushes)
// The requests go from a REQ socket to tcp://<first network address>:<port> of the last host heard of.
// Commands on stdin, one per line; a value may be double-quoted to hold spaces ("a b" or name="a b"):
//   handshake
//   submit <taskId> main=<action> [name=<name>] [<op>=<action> ...] [<op>.<option>=<value> ...] [env.<NAME>=<value> ...]
//   op <taskId> <operationName> [<NAME>=<value> ...]
//   dispose <taskId>
//   quit
// At the end of stdin it keeps printing the pushes until it is interrupted (Ctrl-C) or terminated.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Resources.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;
using NetMQ;
using NetMQ.Sockets;
using ProtoBuf;
using TaskEnvironment = MilaLia.Neutro.Tasks.Protobuf.Environment;

namespace MilaLia.Neutro.Stubs
{
    internal static class Master
    {
        private const string Usage = "commands:\n"
            + "  handshake\n"
            + "  submit <taskId> main=<action> [name=<name>] [<op>=<action> ...] [<op>.<option>=<value> ...] [env.<NAME>=<value> ...]\n"
            + "  op <taskId> <operationName> [<NAME>=<value> ...]\n"
            + "  dispose <taskId>\n"
            + "  quit";

        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);

        // State shared by the receiver thread, the handshakes and the command loop
        private static readonly object sync = new object();
        private static Host target;
        private static readonly HashSet<string> handshaking = new HashSet<string>();
        private static readonly Dictionary<string, List<TaskInstanceReference>> tasksByHost = new Dictionary<string, List<TaskInstanceReference>>();

        // One request at a time on the REQ socket
        private static readonly object socketLock = new object();
        private static RequestSocket requester;
        private static string requesterAddress;

        private static void Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.CancelKeyPress += (sender, e) => System.Environment.Exit(0);

            string[] bindAddresses = (args.Length > 0 ? args[0] : "tcp://*:20001").Split(',');
            PullSocket puller = new PullSocket();
            foreach (string address in bindAddresses)
            {
                puller.Bind(address.Trim());
            }
            Print("Master pulling on " + string.Join(", ", bindAddresses) + "\n" + Usage);

            Thread receiver = new Thread(() => Receive(puller));
            receiver.Name = "Master-Receiver";
            receiver.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                List<string> words = Tokenize(line);
                if (words.Count == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    System.Environment.Exit(0);
                }
                try
                {
                    Execute(words);
                }
                catch (Exception e)
                {
                    Print("!! " + e.Message);
                }
            }
            receiver.Join();
        }

        #region Pushes from the agent

        private static void Receive(PullSocket puller)
        {
            while (true)
            {
                byte[] frame = puller.ReceiveFrameBytes();
                NodeMessage message;
                try
                {
                    message = Serializer.Deserialize<NodeMessage>(new MemoryStream(frame));
                }
                catch (Exception e)
                {
                    Print("!! undecodable push of " + frame.Length + " bytes: " + e.Message);
                    continue;
                }
                Print(Describe(message));

                if (message.Host != null)
                {
                    lock (sync)
                    {
                        target = message.Host;
                    }
                    if (message.MessageType == NodeMessageType.ANNOUNCE)
                    {
                        StartHandshake(message.Host);
                    }
                }
            }
        }

        // An ANNOUNCE comes from an agent not handshaken yet, or restarted: handshake it, once at a time per host
        private static void StartHandshake(Host host)
        {
            lock (sync)
            {
                if (!handshaking.Add(host.Name))
                {
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Handshake(host);
                }
                catch (Exception e)
                {
                    Print("!! " + e.Message);
                }
                finally
                {
                    lock (sync)
                    {
                        handshaking.Remove(host.Name);
                    }
                }
            });
        }

        #endregion

        #region Requests to the agent

        private static void Execute(List<string> words)
        {
            switch (words[0])
            {
                case "handshake":
                    Handshake(Target());
                    break;
                case "submit":
                    Submit(words);
                    break;
                case "op":
                    Operate(words);
                    break;
                case "dispose":
                    if (words.Count != 2)
                    {
                        throw new ArgumentException("usage: dispose <taskId>");
                    }
                    Send(Target(), new MasterMessageRequest
                    {
                        RequestType = RequestType.TASKDISPOSEREQ,
                        TaskDisposeRequest = new TaskDisposeRequest { TaskId = words[1] }
                    }, "task " + words[1]);
                    break;
                default:
                    throw new ArgumentException("unknown command " + words[0] + "\n" + Usage);
            }
        }

        private static Host Target()
        {
            lock (sync)
            {
                if (target == null)
                {
                    throw new ArgumentException("no agent has announced itself yet");
                }
                return target;
            }
        }

        private static void Handshake(Host host)
        {
            HandshakeRequest handshake = new HandshakeRequest();
            lock (sync)
            {
                List<TaskInstanceReference> known;
                if (tasksByHost.TryGetValue(host.Name, out known))
                {
                    handshake.Tasks.AddRange(known);
                }
            }
            Send(host, new MasterMessageRequest { RequestType = RequestType.HANDSHAKEREQ, HandshakeRequest = handshake },
                "with tasks [" + string.Join(", ", handshake.Tasks.Select(t => t.TaskId + " in " + t.TaskDir)) + "]");
        }

        private static void Submit(List<string> words)
        {
            if (words.Count < 3)
            {
                throw new ArgumentException("usage: submit <taskId> main=<action> [name=<name>] [<op>=<action> ...] [<op>.<option>=<value> ...] [env.<NAME>=<value> ...]");
            }
            TaskDefinition definition = new TaskDefinition { Name = words[1] };
            List<Operation> operations = new List<Operation>();
            foreach (string word in words.Skip(2))
            {
                string name, value;
                SplitNameValue(word, out name, out value);
                int dot = name.IndexOf('.');
                if (name == "name")
                {
                    definition.Name = value;
                }
                else if (name.StartsWith("env."))
                {
                    if (definition.Environment == null)
                    {
                        definition.Environment = new TaskEnvironment();
                    }
                    definition.Environment.Variables.Add(new NameValue { Name = name.Substring(4), Value = value });
                }
                else if (dot < 0)
                {
                    GetOperation(operations, name).Action = value;
                }
                else
                {
                    GetOperation(operations, name.Substring(0, dot)).Options.Add(new Option { Name = name.Substring(dot + 1), Value = value });
                }
            }
            Operation withoutAction = operations.FirstOrDefault(o => o.Action == null);
            if (withoutAction != null)
            {
                throw new ArgumentException("operation " + withoutAction.Name + " has no action: give " + withoutAction.Name + "=<action>");
            }
            definition.Main = operations.FirstOrDefault(o => o.Name == "main");
            if (definition.Main == null)
            {
                throw new ArgumentException("submit needs main=<action>");
            }
            definition.Operations.AddRange(operations.Where(o => o != definition.Main));

            TaskSubmissionRequest submission = new TaskSubmissionRequest { TaskId = words[1], TaskDef = definition, User = System.Environment.UserName };
            Send(Target(), new MasterMessageRequest { RequestType = RequestType.TASKSUBMISSIONREQ, TaskSubmissionRequest = submission },
                "task " + submission.TaskId + " (" + definition.Name + ") main=" + definition.Main.Action
                + (definition.Operations.Count > 0 ? ", operations " + string.Join(", ", definition.Operations.Select(o => o.Name)) : ""));
        }

        private static Operation GetOperation(List<Operation> operations, string name)
        {
            Operation operation = operations.FirstOrDefault(o => o.Name == name);
            if (operation == null)
            {
                operation = new Operation { Name = name };
                operations.Add(operation);
            }
            return operation;
        }

        private static void Operate(List<string> words)
        {
            if (words.Count < 3)
            {
                throw new ArgumentException("usage: op <taskId> <operationName> [<NAME>=<value> ...]");
            }
            TaskOperationRequest operation = new TaskOperationRequest { TaskId = words[1], OperationName = words[2], User = System.Environment.UserName };
            foreach (string word in words.Skip(3))
            {
                string name, value;
                SplitNameValue(word, out name, out value);
                operation.InputOptions.Add(new NameValue { Name = name, Value = value });
            }
            Send(Target(), new MasterMessageRequest { RequestType = RequestType.TASKOPERATIONREQ, TaskOperationRequest = operation },
                "task " + operation.TaskId + " operation " + operation.OperationName);
        }

        // Sends the request, prints the response and keeps the task references of the host up to date
        private static void Send(Host host, MasterMessageRequest request, string description)
        {
            MasterMessageResponse response = Request(host, request, description);
            if (response == null)
            {
                return;
            }
            Print(Describe(response));

            lock (sync)
            {
                List<TaskInstanceReference> known;
                if (!tasksByHost.TryGetValue(host.Name, out known))
                {
                    known = new List<TaskInstanceReference>();
                    tasksByHost[host.Name] = known;
                }
                if (response.TaskSubmissionResponse != null)
                {
                    known.RemoveAll(t => t.TaskId == response.TaskSubmissionResponse.TaskId);
                    known.Add(new TaskInstanceReference { TaskId = response.TaskSubmissionResponse.TaskId, TaskDir = response.TaskSubmissionResponse.TaskDir });
                }
                if (response.TaskDisposeResponse != null)
                {
                    known.RemoveAll(t => t.TaskId == response.TaskDisposeResponse.TaskId);
                }
            }
        }

        private static MasterMessageResponse Request(Host host, MasterMessageRequest request, string description)
        {
            string address = "tcp://" + (host.NetworkAddresses.Count > 0 ? host.NetworkAddresses[0] : "localhost") + ":" + host.Port;
            MemoryStream payload = new MemoryStream();
            Serializer.Serialize(payload, request);

            lock (socketLock)
            {
                if (requester != null && requesterAddress != address)
                {
                    requester.Dispose();
                    requester = null;
                }
                if (requester == null)
                {
                    requester = new RequestSocket();
                    requester.Options.Linger = TimeSpan.Zero;
                    requester.Connect(address);
                    requesterAddress = address;
                }

                Print(">> " + ProtoName(request.RequestType) + " " + description + " to " + host.Name + " (" + address + ")");
                requester.SendFrame(payload.ToArray());
                byte[] reply;
                if (!requester.TryReceiveFrameBytes(ResponseTimeout, out reply))
                {
                    // A REQ socket waiting for its reply cannot send again: start over with a new one
                    Print("!! no response from " + address + " within " + ResponseTimeout.TotalSeconds + " s");
                    requester.Dispose();
                    requester = null;
                    return null;
                }
                try
                {
                    return Serializer.Deserialize<MasterMessageResponse>(new MemoryStream(reply));
                }
                catch (Exception e)
                {
                    Print("!! undecodable response of " + reply.Length + " bytes: " + e.Message);
                    return null;
                }
            }
        }

        #endregion

        #region Printing

        private static void Print(string text)
        {
            Console.WriteLine(text.TrimEnd('\r', '\n'));
        }

        private static string Describe(NodeMessage message)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("== " + ProtoName(message.MessageType) + " from " + message.HostName + " at " + Time(message.Timestamp));
            Host host = message.Host;
            if (host != null)
            {
                text.AppendLine("   host " + host.Name + ": port " + host.Port + ", task slots " + host.TaskSlots
                    + ", busy slots " + host.BusySlots + ", status " + ProtoName(host.Status));
                text.AppendLine("   network addresses: " + string.Join(", ", host.NetworkAddresses));
                foreach (Resource resource in host.Resources)
                {
                    text.AppendLine("   " + resource.Name + " = " + string.Join(", ", resource.Values) + " (" + ProtoName(resource.Type)
                        + ", " + ProtoName(resource.Mode) + ", " + (resource.Dynamic ? "dynamic" : "static") + ")");
                }
                if (host.Tags.Count > 0)
                {
                    text.AppendLine("   tags: " + string.Join(", ", host.Tags));
                }
            }
            if (message.TasksUpdate != null)
            {
                foreach (TaskInstanceUpdate task in message.TasksUpdate.TaskList)
                {
                    text.AppendLine("   " + Describe(task));
                }
            }
            return text.ToString();
        }

        private static string Describe(TaskInstanceUpdate task)
        {
            return "task " + task.Id + ": status " + ProtoName(task.Status) + ", exit code " + task.ExitCode
                + ", terminated " + (task.TerminationTime == 0 ? "-" : Time((long)task.TerminationTime));
        }

        private static string Describe(MasterMessageResponse response)
        {
            StringBuilder text = new StringBuilder("<< " + ProtoName(response.ResponseType));
            if (response.Error != null)
            {
                text.Append(" " + ProtoName(response.Error.Type) + ": " + response.Error.Message);
            }
            if (response.HandshakeResponse != null)
            {
                text.Append(": " + response.HandshakeResponse.Message);
            }
            TaskSubmissionResponse submission = response.TaskSubmissionResponse;
            if (submission != null)
            {
                text.Append(": task " + submission.TaskId + ", pid " + submission.TaskPid + ", dir " + submission.TaskDir);
            }
            TaskOperationResponse operation = response.TaskOperationResponse;
            if (operation != null)
            {
                text.Append(": task " + operation.TaskId + ", operation " + operation.OperationName + ", result: " + operation.Result);
                if (operation.TaskUpdate != null)
                {
                    text.Append("\n   " + Describe(operation.TaskUpdate));
                }
            }
            if (response.TaskDisposeResponse != null)
            {
                text.Append(": task " + response.TaskDisposeResponse.TaskId);
            }
            return text.ToString();
        }

        // Milliseconds since 1970 (UTC), with the date when it is one
        private static string Time(long milliseconds)
        {
            try
            {
                return milliseconds + " (" + DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC)";
            }
            catch (ArgumentOutOfRangeException)
            {
                return milliseconds.ToString();
            }
        }

        // The name in the protocol (HOST_UPDATE rather than HOSTUPDATE)
        private static string ProtoName(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            ProtoEnumAttribute attribute = field == null ? null : (ProtoEnumAttribute)Attribute.GetCustomAttribute(field, typeof(ProtoEnumAttribute));
            return attribute != null && attribute.Name != null ? attribute.Name : value.ToString();
        }

        #endregion

        #region Command line

        // Words separated by blanks; double quotes group blanks into a word and are dropped
        private static List<string> Tokenize(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                    }
                    word = null;
                }
                else
                {
                    word = word ?? new StringBuilder();
                    word.Append(c);
                }
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        private static void SplitNameValue(string word, out string name, out string value)
        {
            int equals = word.IndexOf('=');
            if (equals <= 0)
            {
                throw new ArgumentException("expected <name>=<value>, got " + word);
            }
            name = word.Substring(0, equals);
            value = word.Substring(equals + 1);
        }

        #endregion
    }
}
