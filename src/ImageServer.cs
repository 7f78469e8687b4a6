using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace ImageServer {
/**
 * ImageServer accepts client connections and hands each one
 * to a ClientAgent running in its own thread.
 * ImageServer class takes a ServerConnectionListener to properly start-up!
 */
internal class ImageServer {

    public static readonly int DEFAULT_PORT= 7777;
    public static String data= null;
    private String host= Dns.GetHostName();
    private int port= DEFAULT_PORT;
    private ServerConnectionListener listener;
    private Socket server;
    private Thread thread;
    private Boolean shouldRun;

    public ImageServer(ServerConnectionListener listener) {
	this.listener = listener;
    }

    public String GetHost() {
	return host;
    }

    public void SetHost(String host) {
	this.host= host;
    }

    public int GetPort() {
	return port;
    }

    public void SetPort(int port) {
	this.port= port;
    }

    /** Startup a thread to service clients */
    public void Startup() {
	// Only one service thread is kept; a running one is stopped first, which also raises
	// onStopServer.
	if (thread != null)
	    Stop();
 	thread = new Thread(new ThreadStart(this.DoWork));
	thread.Start();
    }

    /** Stop the service thread */
    public void Stop() {
	try {
	    server.Shutdown(SocketShutdown.Both);
	}
	catch (Exception e) {
	    System.Console.WriteLine(e.ToString());
	}
	shouldRun= false;
	if (server != null) server.Close();
	// Waits at most two seconds, then drops the reference whether or not the thread ended.
	if (thread != null) thread.Join(2000);

	thread= null;
	server= null;
	if (listener != null) listener.onStopServer();
    }

    /** Return true only if the thread is running */
    public Boolean isRunning() { return (thread != null) && thread.IsAlive; }

    /** Implement a service thread that accepts incoming client
	requests and spawns agent threads to handle them */
    public void DoWork() {
	shouldRun= true;
	// Raised on the service thread before binding, so it fires even if Bind fails.
	if (listener != null) listener.onStartServer();
	Socket server= null;

	// The outer finally closes the socket when Bind or Listen throws before the loop starts.
	try {
	    try {
		IPHostEntry ipHost= Dns.Resolve(host);
		IPAddress ipAddr= ipHost.AddressList[0];
		IPEndPoint localEndPoint= new IPEndPoint(ipAddr, port);
		// Create a Socket that listens for incoming connections.
		this.server= server=new Socket(AddressFamily.InterNetwork,
				  SocketType.Stream, ProtocolType.Tcp);
		server.Bind(localEndPoint);
		// The argument limits how many pending connections queue before Accept takes them.
		server.Listen(10);
		System.Console.WriteLine("Started the server. Listening port " + port);

		try {
		    // Checked only between connections; Accept blocks, so the loop ends when Accept
		    // throws.
		    while (shouldRun) {
			System.Console.WriteLine("Waiting for a connection...");
			Socket handler= server.Accept();
			ClientAgent agent= new ClientAgent(handler);
			// Agent threads are not tracked, so Stop never waits for them.
			Thread agentThread= new Thread(new ThreadStart(agent.DoWork));
			agentThread.Start();
		    }
		}
		catch (ThreadAbortException e) {
		    System.Console.WriteLine(e.ToString());
		}
		catch (Exception e) {
		    System.Console.WriteLine(e.ToString());
		}
		finally {
		    if (server != null) {
			try {
			    server.Shutdown(SocketShutdown.Both);
			    server.Close();
			    server= null;
			}
			catch (Exception e) {
			    System.Console.WriteLine(e.ToString());
			}
		    }
		    if (thread == Thread.CurrentThread) shouldRun= false;
		}
	    } catch (Exception e) {
		System.Console.WriteLine(e.ToString());
		if (listener != null) listener.onStopServer();
	    }
	}
	finally { if (server != null) server.Close(); }
    }
}

}
