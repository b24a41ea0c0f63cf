/*
 * Runs a least-recently-used broker over ZeroMQ in one process, with a time limit on queued
 * requests. Main binds a ROUTER frontend on TCP port 5555 and a ROUTER backend on an inproc
 * endpoint. It then starts two worker threads, one broker thread running LRUQueue and eighteen
 * client threads. Each client sends one request and waits for one reply. The broker keeps a queue
 * of free worker identities and a queue of pending requests, and pairs them after each poll. It
 * answers a request itself when the request queue is full or the request has waited too long.
 */
namespace MilaLia.Neutro.Agent.tests
{
    using ZMQ;
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Threading;

    internal class SpikeZMQLRUQueueTimeout
    {
        private static void ClientTask( string msg, int index )
        {
            // Each client has its own context, so it reaches the broker only over TCP.
            using ( Context ctx = new Context( 1 ) )
            {
                using (Socket client = ctx.Socket(SocketType.REQ))
                {
                    ZHelpers.SetID(client, Encoding.Unicode);

                    client.Connect( "tcp://localhost:5555" );

                    client.Send( msg + " " + index, Encoding.Unicode );
                    Console.WriteLine( "Client => sent {0}", msg + " " + index );

                    // Runs inside Context.Poller below when a reply arrives. The REQ socket has
                    // already removed the envelope, so one Recv yields the reply text.
                    client.PollInHandler += ( Socket socket, IOMultiPlex revents ) =>
                    {
                        string result = client.Recv( Encoding.Unicode );
                        if( string.IsNullOrEmpty( result ) )
                        {
                            Console.WriteLine("Client => reply null");
                        }
                        Console.WriteLine( "Client => reply {0}", result );
                    };

                    // count is the number of sockets that had events; zero or less is reported as
                    // no reply.
                    int count = Context.Poller( new List<Socket> { client }, 100000000 );
                    if( count <= 0) Console.WriteLine( "Client => I'm {0}, no reply!", index );
                }
            }
        }

        public static void LRUQueue( Socket frontend, Socket backend )
        {
            string workerRead = "READY";

            var masterMsgQueue = new Queue<Zmessage>();
            var workerQueue = new Queue<string>();

            backend.PollInHandler += ( Socket socket, IOMultiPlex revents ) =>
            {
                // A worker message arrives as [worker id][empty][READY or client id]... Every
                // message from a worker marks it free, so its id is queued before the rest is
                // inspected.
                string workerAdress = socket.Recv( Encoding.Unicode );
                workerQueue.Enqueue( workerAdress );
                socket.Recv(); // Delimiter
                string ready = socket.Recv( Encoding.Unicode );

                // Anything other than READY is a reply. The third frame was the client id, and
                // after a second delimiter comes the reply body, which is routed back to that
                // client as [client id][empty][body].
                if ( !ready.Equals( workerRead ) )
                {
                    socket.Recv(); // Delimiter
                    string tmp = socket.Recv( Encoding.Unicode );
                    Console.WriteLine( "Poller => sending reply {0}", tmp );

                    frontend.SendMore( ready, Encoding.Unicode );
                    frontend.SendMore();
                    frontend.Send( tmp, Encoding.Unicode );

                    Console.WriteLine( "Poller => sent reply {0}", tmp );
                }
            };

            frontend.PollInHandler += ( Socket socket, IOMultiPlex revents ) =>
            {
                // The frontend ROUTER prefixes the client identity, so a request reads as [client
                // id][empty][payload].
                string srcAddress = socket.Recv( Encoding.Unicode );
                socket.Recv(); // Delimiter
                string payload = socket.Recv( Encoding.Unicode );

                // At most 25 requests are held. The 26th pending one is answered at once with a
                // queue-full message and never stored.
                if ( masterMsgQueue.Count < 25 )
                {
                    masterMsgQueue.Enqueue( new Zmessage( srcAddress, payload ) );
                }
                else
                {
                    frontend.SendMore( srcAddress, Encoding.Unicode );
                    frontend.SendMore();
                    frontend.Send( "Pollin frontend => The queue is full for request: " + payload, Encoding.Unicode );
                }
            };

            while ( Thread.CurrentThread.IsAlive )
            {
                // Blocks until either socket has input and its handler has run. The loop below
                // then hands out work.
                int count = Context.Poller( new List<Socket>
                { 
                    frontend, backend 
                } );

                // Pairs requests with free workers in arrival order until either queue runs out.
                // Leftover requests wait for the next poll.
                while ( workerQueue.Count > 0 && masterMsgQueue.Count > 0 )
                {
                    Zmessage zmsg = masterMsgQueue.Dequeue();

                    // The age is in milliseconds, so the limit below is 20 s. A request queued
                    // 21500 ms ago gets the busy reply, and the worker it would have used stays
                    // queued for the next request.
                    double tInSec = ( DateTime.Now - zmsg.insertion ).TotalMilliseconds;
                    Console.WriteLine("Queue => time {0}", tInSec);
                    
                    if(tInSec < 20000)
                    {
                        // Sent as [worker id][empty][client id][empty][payload]. The backend
                        // ROUTER consumes the worker id and the worker's REQ socket consumes the
                        // first delimiter, so the worker reads client id, delimiter, payload.
                        backend.SendMore( workerQueue.Dequeue(), Encoding.Unicode );
                        backend.SendMore();
                        backend.SendMore( zmsg.srcAddress, Encoding.Unicode );
                        backend.SendMore();
                        backend.Send( zmsg.payload, Encoding.Unicode);
                    }
                    else
                    {
                        frontend.SendMore( zmsg.srcAddress, Encoding.Unicode );
                        frontend.SendMore();
                        frontend.Send( "Queue => All workers busy for request: " + zmsg.payload, Encoding.Unicode );
                    }
                }

                // A poller result of -1 ends the broker, but only after the dispatch above has
                // run.
                if( count == -1 )
                {
                    break;
                }
            }
        }

        private static void WorkerTask( Context ctx, int index )
        {
            using ( Socket worker = ctx.Socket( SocketType.REQ ) )
            {
                ZHelpers.SetID( worker, Encoding.Unicode );
                worker.Connect( "inproc://workers" );

                // This first message puts the worker in the broker's free queue; after that, each
                // reply does the same.
                worker.Send( "READY", Encoding.Unicode ); // Tell LRU queue worker start running

                Console.WriteLine( "Worker {1} => {0} I'm ready", worker.IdentityToString( Encoding.Unicode ), index );

                while ( true )
                {
                    string client = worker.Recv( Encoding.Unicode );
                    worker.Recv(); // Worker receives a request from LRU Queue
                    string task = worker.Recv( Encoding.Unicode );

                    Console.WriteLine( "Worker {1} => received client request {0}", task, index );

                    // BLOCK requests hold the worker for 15 s and OK requests for 1 s, so while a
                    // BLOCK request runs, only the other worker serves clients.
                    if (task.Contains("BLOCK"))
                    {
                        Thread.Sleep( 15000 );
                    }

                    if (task.Contains("OK"))
                    {

                        Thread.Sleep( 1000 );
                    }

                    // The reply is [client id][empty][text]. REQ adds its own delimiter and the
                    // backend ROUTER adds the worker id, giving the layout the broker's backend
                    // handler reads.
                    worker.SendMore( client, Encoding.Unicode );
                    worker.SendMore();
                    worker.Send( "Processed " + task, Encoding.Unicode );
                }
            }
        }

        public static void Main(string[] args)
        {
            using ( Context ctx = new Context( 1 ) )
            {
                using ( Socket frontend = ctx.Socket( SocketType.ROUTER ) ) // Send to frontend router to be dispatched to the Queue
                using ( Socket backend = ctx.Socket( SocketType.ROUTER ) ) // Back end queue (LRU Queue)
                {
                    frontend.Bind( "tcp://*:5555" );
                    // Workers are given this same ctx, because an inproc endpoint is reachable
                    // only from sockets of the context that bound it.
                    backend.Bind( "inproc://workers" );

                    var nbThreads = 2;
                    ThreadStart worker = null;
                    for( int nWorker = 0; nWorker < nbThreads; ++nWorker )
                    {
                        // a delegate for each worker, with an index of its own: the loop variable moves on
                        int index = nWorker;
                        worker = ( ) => WorkerTask( ctx, index );
                        new Thread( worker ).Start( );                       
                    }

                    ThreadStart queue = null;
                    if ( null == queue ) queue = ( ) => LRUQueue( frontend, backend );
                    new Thread( queue ).Start( );

                    new Thread( ( ) => ClientTask("BLOCK", 1) ).Start( );
                    // The pauses stagger the clients. Client 1's BLOCK request reaches a worker
                    // first, then OK clients arrive every 250 ms, faster than the one remaining
                    // worker finishes them at 1 s each, so requests pile up in the broker's queue.
                    Thread.Sleep(50);

                    ThreadStart client = null;
                    for(var nClient = 2; nClient < 10; ++nClient)
                    {
                        int index = nClient;
                        client = ( ) => ClientTask("OK", index);
                        new Thread( client ).Start();
                        Thread.Sleep(250);
                    }

                    new Thread( ( ) => ClientTask("BLOCK", 11) ).Start( );
                    Thread.Sleep(250);

                    client = null;
                    for(var nClient = 12; nClient < 20; ++nClient)
                    {
                        int index = nClient;
                        client = ( ) => ClientTask("OK", index);
                        new Thread( client ).Start();
                        Thread.Sleep(250);
                    }

                    // Keeps Main inside the using blocks. Leaving them would dispose the sockets
                    // and context that the other threads still use.
                    do
                    {
                    } while ( Thread.CurrentThread.IsAlive );
                
                }
            }
        }
    }
}
