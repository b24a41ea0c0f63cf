/*
 * Receives protobuf requests from the Master over ZeroMQ and replies according to the Agent's
 * current status. A receiver thread binds a TCP ROUTER socket on the configured port and an
 * in-process ROUTER for workers, starts the worker threads, and hands both sockets to LRUQueue.Run
 * together with GetBusyMessage. Each worker connects a REQ socket, announces itself with
 * LRU_READY, and loops reading an address frame, an empty frame and a request, which it then
 * dispatches by Agent status. The reply goes back in the same envelope. Stop only sets a flag that
 * these loops check, and Join waits for the receiver and then for every worker.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MilaLia.Neutro.Master.Protobuf;
using MilaLia.Neutro.Tasks.Protobuf;
using MilaLia.Neutro.Utils.Protobuf;

using ZMQ;
using NLog;

namespace MilaLia.Neutro.Agent
{
    internal class MasterMessageReceiver : IDaemon, MessageEventGenerator
    {
        #region Private consts

        // Thread names
        private const String THREAD_NAME = "NEUTRO-MasterMessageReceiver";

        private const String TCP_BIND_ADDRESS_PREFIX = "tcp://";

        /// <summary>
        /// Bound by the receiver's workers socket and connected to by each worker's REQ socket. The
        /// workers are started only after this bind, so the endpoint already exists when they
        /// connect.
        /// </summary>
        private const String WORKERS_BIND_ADDRESS = "inproc://workers";
        private const String WORKER_THREAD_NAME = "NEUTRO-MasterMessageWorkerThread";

        #endregion

        #region Private properties

        private TaskManager taskManager;
        private Context zmqContext;
        private Thread receiverThread;
        private Thread[] workers;
        /// <summary>
        /// Set by Stop on the calling thread and read by the receiver and worker threads. It ends
        /// the worker loops and silences error logs during shutdown.
        /// </summary>
        private Boolean stopRequested;

        #region Logging

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Computed once, with the host name, when the type is initialised. GetBusyMessage uses it
        /// for every busy reply.
        /// </summary>
        private static readonly String errorString = "The Agent on host (" + Utils.GetHostname() + ") is busy at the moment";

        #endregion

        #region Public events 
        
        /// <summary>
        /// Raised on worker threads: once with HANDSHAKEREQ before a handshake is handled, and
        /// again with HANDSHAKERES after its reply is sent.
        /// </summary>
        public event MessageEventHandlerType MessageEvent;

        #endregion

        #region Public properties
        
        /// <summary>
        /// Read from settings each time it is accessed, so GetBindAddress uses the current
        /// configured value.
        /// </summary>
        internal UInt32 Port { get { return Settings.Default.NE_AGENT_PORT; } }

        #endregion

        #region Constructors
        /// <summary>
        /// Only creates the threads. The receiver starts in Start, and the NUM_WORKER_THREADS
        /// workers are started later by the receiver itself, once both sockets are bound.
        /// </summary>
        internal MasterMessageReceiver(Context zmqContext, TaskManager taskManager)
        {
            this.taskManager = taskManager;
            this.zmqContext = zmqContext;

            // Init receiver thread
            this.receiverThread = new Thread(ReceiverThreadBody);
            this.receiverThread.Name = THREAD_NAME;

            // Init worker threads

            this.workers = new Thread[Settings.Default.NUM_WORKER_THREADS];
            for (int i = 0; i < workers.Length; i++)
            {
                this.workers[i] = new Thread(WorkerThreadBody);
                this.workers[i].Name = WORKER_THREAD_NAME + "-" + i; 
            }            
        }
        #endregion

        #region LRU Queue

        /// <summary>
        /// Receives the ZeroMQ context that Start passes in.
        /// </summary>
        private void ReceiverThreadBody(Object contextObj)
        {
            Context zmqContext = (Context)contextObj;
            try
            {
                using (Socket receiveSocket = zmqContext.Socket(SocketType.ROUTER),
                    workersSocket = zmqContext.Socket(SocketType.ROUTER))
                {
                    // Add linger time, as in abrupt aborts it could halt indefinitely
                    receiveSocket.Linger = 1000;
                    workersSocket.Linger = 1000;

                    // The TCP socket is bound first, then the inproc socket, and only then are the
                    // workers started.
                    String receiverBindAddress = GetBindAddress();
                    logger.Info("'Receive' socket binding to address (" + receiverBindAddress + ")");
                    receiveSocket.Bind(receiverBindAddress);

                    logger.Info("'Workers' socket binding to (" + WORKERS_BIND_ADDRESS + ")");
                    workersSocket.Bind(WORKERS_BIND_ADDRESS);

                    foreach (Thread w in workers)
                    {
                        w.Start(zmqContext);
                    }

                    // When Run returns or throws, the using block disposes both sockets and the
                    // thread ends.
                    LRUQueue.Run(receiveSocket, workersSocket, GetBusyMessage);
                }
            }
            catch (Exception ex)
            {
                // Errors raised while stopping are expected, so they are logged only when no stop
                // was requested.
                if (!stopRequested)
                {
                    logger.ErrorException("Error in the Receiver thread body.", ex);
                }
            }

            logger.Info("Terminating Receiver thread body.");
        }

        #endregion

        #region LRU Queue Behaviour

        /// <summary>
        /// Decodes the request only to choose an error type: a task submission gets
        /// RESOURCESNOTAVAILABLE, a task operation gets TASKOPERATIONFAILED, and anything else gets
        /// INCOMPATIBLEREQUEST. Each reply carries the busy text and is returned already
        /// serialised.
        /// </summary>
        public Byte[] GetBusyMessage(Byte[] request)
        {
            MasterMessageRequest mmReq = Serializer.Deserialize<MasterMessageRequest>(new MemoryStream(request));
            MasterMessageResponse mmRes;
            switch (mmReq.RequestType)
            {
                case RequestType.TASKSUBMISSIONREQ:
                    mmRes = BuildErrorResponse(ErrorType.RESOURCESNOTAVAILABLE, errorString);
                    break;
                case RequestType.TASKOPERATIONREQ:
                    mmRes = BuildErrorResponse(ErrorType.TASKOPERATIONFAILED, errorString);
                    break;
                default:
                    mmRes = BuildErrorResponse(ErrorType.INCOMPATIBLEREQUEST, errorString);
                    break;
            }
            return MessageToBytes(mmRes);
        }

        #endregion

        #region IDaemon Implementation

        public void Start()
        {
            // Passes the context to the receiver thread, which starts the workers itself.
            receiverThread.Start(zmqContext);
        }

        /// <summary>
        /// No socket is closed here. The receiver and the workers react when they next check the
        /// flag.
        /// </summary>
        public void Stop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Waits for the receiver first and then for each worker in turn.
        /// </summary>
        public void Join()
        {
            receiverThread.Join();
            foreach (Thread t in workers)
            {
                t.Join();
            }
        }

        #endregion

        #region Worker thread implementation
               
        private String GetBindAddress()
        {
            return TCP_BIND_ADDRESS_PREFIX + "*:" + Port;
        }

        /// <summary>
        /// Each worker gets its own REQ socket with a one-second linger, connected to the
        /// in-process endpoint.
        /// </summary>
        private Socket InitWorkerSocket(Context zmqContext)
        {
            Socket workerSocket = zmqContext.Socket(SocketType.REQ);
            workerSocket.Linger = 1000;
            workerSocket.Connect(WORKERS_BIND_ADDRESS);

            return workerSocket;
        }

        /// <summary>
        /// Does nothing if the argument is not a Context.
        /// </summary>
        private void WorkerThreadBody(Object contextObj)
        {           
            if (contextObj is Context)
            {               
                Context zmqContext = (Context)contextObj;

                using (Socket workerSocket = InitWorkerSocket(zmqContext))
                {
                    // A REQ socket has to send before it can receive. This first message tells the
                    // router that the worker is ready.
                    workerSocket.Send(LRUQueue.LRU_READY);

                    // The loop ends once Stop is called or the Agent status becomes CLOSING. These
                    // checks are made only between messages.
                    while (Thread.CurrentThread.IsAlive && !stopRequested && Agent.SharedInstance.Status != AgentStatus.CLOSING)
                    {
                        try
                        {                            
                            // rcvdClientAddr and empty is messages to be sent back
                            Byte[] rcvdClientAddr = workerSocket.Recv(SendRecvOpt.NONE);
                            // The remaining frames of a ZeroMQ multipart message are available
                            // once the first has arrived, so they are read without blocking. The
                            // empty delimiter frame is discarded.
                            workerSocket.Recv(SendRecvOpt.NOBLOCK);
                            Byte[] request = workerSocket.Recv(SendRecvOpt.NOBLOCK);

                            // For an empty or missing payload nothing is sent back, and only a
                            // warning is logged.
                            if (request != null && request.Length > 0)
                            {
                                MasterMessageRequest mmReq = Serializer.Deserialize<MasterMessageRequest>(new MemoryStream(request));
                                MasterMessageResponse mmRes = null;
                                logger.Trace("Thread ({0}) receiving message ({1}) ", Thread.CurrentThread.Name, mmReq.RequestType);

                                try
                                {                                    
                                    // Status is read at dispatch time. Any exception from the
                                    // handlers becomes an error response, so a decoded request
                                    // still gets a reply.
                                    if (Agent.SharedInstance.Status == AgentStatus.ANNOUNCING)
                                    {
                                        mmRes = ManageMessageAnnouncing(mmReq);
                                    }
                                    else if (Agent.SharedInstance.Status == AgentStatus.RUNNING)
                                    {
                                        mmRes = ManageMessageRunning(mmReq);
                                    }
                                    else
                                    {
                                        mmRes = ManageMessageTransitionStates(mmReq);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.ErrorException("Error processing the Master request", ex);
                                    mmRes = BuildErrorResponse(ex);
                                }

                                logger.Trace("Thread ({0}) sending response message ({1}) ", Thread.CurrentThread.Name, mmReq.RequestType);
                                // Rebuilds the envelope (client address, empty frame, payload) so
                                // the ROUTER delivers the reply to the client that sent the
                                // request.
                                workerSocket.SendMore(rcvdClientAddr);
                                workerSocket.SendMore();
                                workerSocket.Send(MessageToBytes(mmRes));
                                // Runs after the send, so handshake listeners hear about it only
                                // once the reply has left.
                                PostActions(mmRes);
                            }
                            else
                            {
                                logger.Warn("Reading empty/null messages !?!?");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!stopRequested)
                            {
                                logger.ErrorException("Error in the Worker main loop.", ex);
                            }
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Only HANDSHAKERES triggers an event; every other response type needs no follow-up.
        /// </summary>
        private void PostActions(MasterMessageResponse mmRes)
        {
            if (mmRes.ResponseType == ResponseType.HANDSHAKERES)
            {
                this.MessageEvent(this, new MessageEventArgs(ResponseType.HANDSHAKERES));
            }
        }

        #region Management of requests depending on the Agent state

        /// <summary>
        /// Only a handshake is accepted. The event is raised with the request type before
        /// TaskManager.Handshake runs.
        /// </summary>
        private MasterMessageResponse ManageMessageAnnouncing(MasterMessageRequest mmReq)
        {
            MasterMessageResponse result;
            switch (mmReq.RequestType)
            {
                case RequestType.HANDSHAKEREQ:
                    MessageEvent(this, new MessageEventArgs(mmReq.RequestType));
                    result = BuildResponse(taskManager.Handshake(mmReq.HandshakeRequest));
                    break;
                default:
                    // Agent should in announcing state
                    result = BuildErrorResponse(ErrorType.INCOMPATIBLEREQUEST, "The Agent on host (" + Utils.GetHostname() + ") is in (" + AgentStatus.ANNOUNCING + ") state");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Each accepted request type goes to its TaskManager method. Exceptions from those methods
        /// propagate to the worker loop, which turns them into error replies.
        /// </summary>
        private MasterMessageResponse ManageMessageRunning(MasterMessageRequest mmReq)
        {
            MasterMessageResponse result;
            switch (mmReq.RequestType)
            {
                case RequestType.TASKSUBMISSIONREQ:                    
                    result = BuildResponse(taskManager.Submit(mmReq.TaskSubmissionRequest));
                    break;
                case RequestType.TASKOPERATIONREQ:
                    result = BuildResponse(taskManager.Exec(mmReq.TaskOperationRequest));
                    break;
                case RequestType.TASKDISPOSEREQ:
                    result = BuildResponse(taskManager.Dispose(mmReq.TaskDisposeRequest));
                    break;
                default:
                    // Agent should in running state
                    result = BuildErrorResponse(ErrorType.INCOMPATIBLEREQUEST, "The Agent on host (" + Utils.GetHostname() + ") is in (" + AgentStatus.RUNNING + ") state");
                    break;
            }
            return result;
        }
        
        /// <summary>
        /// Used for every status other than ANNOUNCING and RUNNING. The message names the status
        /// the Agent is in at that moment.
        /// </summary>
        private MasterMessageResponse ManageMessageTransitionStates(MasterMessageRequest mmReq)
        {            
            return BuildErrorResponse(ErrorType.INCOMPATIBLEREQUEST, "The Agent on host (" + Utils.GetHostname() + ") is in (" + Agent.SharedInstance.Status + ") state");            
        }

        #endregion
        #region Builders

        /// <summary>
        /// Maps the Agent's own exceptions to protocol error types and keeps the exception message.
        /// For example, InvalidTaskException("42") gives TASKINSTANCENOTFOUND with "Task with Id
        /// (42) does not exist."
        /// </summary>
        private MasterMessageResponse BuildErrorResponse(Exception exc)
        {
            ErrorType errType;
            if (exc is InvalidTaskException)
            {
                errType = ErrorType.TASKINSTANCENOTFOUND;
            }
            else if (exc is InvalidTaskOperationException)
            {
                errType = ErrorType.TASKOPERATIONFAILED;
            }
            else if (exc is ResourcesNotAvailableException)
            {
                errType = ErrorType.RESOURCESNOTAVAILABLE;
            }
            else
            {
                errType = ErrorType.EXCEPTION;
            }
            return BuildErrorResponse(errType, exc.Message);
        }

        /// <summary>
        /// Each BuildResponse overload sets the ResponseType that matches its payload; PostActions
        /// relies on HANDSHAKERES being set this way.
        /// </summary>
        private MasterMessageResponse BuildResponse(TaskOperationResponse taskOperationResponse)
        {
            return new MasterMessageResponse() { ResponseType = ResponseType.TASKOPERATIONRES, TaskOperationResponse = taskOperationResponse };
        }

        private MasterMessageResponse BuildResponse(TaskDisposeResponse taskDisposeResponse)
        {
            return new MasterMessageResponse() { ResponseType = ResponseType.TASKDISPOSERES, TaskDisposeResponse = taskDisposeResponse };
        }

        private MasterMessageResponse BuildResponse(TaskSubmissionResponse taskSubmissionResponse)
        {
            return new MasterMessageResponse() { ResponseType = ResponseType.TASKSUBMISSIONRES, TaskSubmissionResponse = taskSubmissionResponse };
        }

        private MasterMessageResponse BuildResponse(HandshakeResponse handshakeResponse)
        {
            return new MasterMessageResponse() { ResponseType = ResponseType.HANDSHAKERES, HandshakeResponse = handshakeResponse };
        }

        private Byte[] MessageToBytes(MasterMessageResponse mmRes)
        {
            // ToArray copies only the bytes that were written, not the whole buffer.
            MemoryStream protoStream = new MemoryStream();
            Serializer.Serialize(protoStream, mmRes);            
            return protoStream.ToArray();
        }

        /// <summary>
        /// Error replies carry no task payload, only the ERROR type with an Error type and message.
        /// </summary>
        private MasterMessageResponse BuildErrorResponse(ErrorType errType, String message)
        {
            MasterMessageResponse mmRes = new MasterMessageResponse();
            mmRes.ResponseType = ResponseType.ERROR;

            mmRes.Error = new Error();
            mmRes.Error.Type = errType;
            mmRes.Error.Message = message;
            return mmRes;
        }
        #endregion
        #endregion       
        
    }
}
