/*
 * Tests ImageServer on localhost, acting as its listener and counting start and stop calls. Start
 * picks a free port and starts the server, Connect retries until the service thread listens, and
 * Ask sends a name and reads every byte until the server closes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ImageServer {
/** Runs ImageServer on localhost and counts its listener's calls */
public class ImageServerTests : ServerConnectionListener {

    private int started, stopped;

    void ServerConnectionListener.onStartServer() { started++; }

    void ServerConnectionListener.onStopServer() { stopped++; }

    [Fact]
    public void ServesEachClientTheFileItNames() {
	File.WriteAllBytes("a.png", new byte[] { 1, 2, 3 });
	File.WriteAllBytes("b.png", new byte[] { 4, 5 });
	ImageServer server= Start();
	// Asking the second client before the first expects each connection to be served on its own,
	// not in connect order.
	TcpClient first= Connect(server.GetPort()), second= Connect(server.GetPort());
	// With no newline the client's close ends the name; only its file-name part is read.
	Assert.Equal(new byte[] { 4, 5 }, Ask(second, "some/dir/b.png"));
	Assert.Equal(new byte[] { 1, 2, 3 }, Ask(first, "a.png\n"));
	// A missing file gives an empty answer, since the agent logs the error and closes.
	Assert.Empty(Ask(Connect(server.GetPort()), "missing.png\n"));
	server.Stop();
    }

    [Fact]
    public void StartsStopsAndRestartsWhenRunning() {
	ImageServer server= Start();
	Connect(server.GetPort()).Close();
	Assert.Equal(1, started);
	// Startup on a running server is expected to stop it first, so stopped reaches 1 before
	// started reaches 2.
	server.Startup();
	Assert.Equal(1, stopped);
	Connect(server.GetPort()).Close();
	Assert.Equal(2, started);
	server.Stop();
	Assert.Equal(2, stopped);
	Assert.False(server.isRunning());
	Assert.Throws<SocketException>(() => new TcpClient("localhost", server.GetPort()));
	new ImageServer(null).Stop();
	// A host that does not resolve ends the start with onStopServer.
	server.SetHost("nosuchhost.invalid");
	server.Startup();
	while (server.isRunning()) Thread.Sleep(10);
	Assert.Equal(3, stopped);
    }

    private ImageServer Start() {
	// Binding port 0 lets the system pick a free port, which is released before the server binds
	// it.
	TcpListener free= new TcpListener(IPAddress.Loopback, 0);
	free.Start();
	ImageServer server= new ImageServer(this);
	server.SetHost("localhost");
	server.SetPort(((IPEndPoint) free.LocalEndpoint).Port);
	free.Stop();
	server.Startup();
	return server;
    }

    /** Connect once the service thread listens */
    private static TcpClient Connect(int port) {
	for (int tries= 1; ; tries++) {
	    try {
		return new TcpClient("localhost", port) { ReceiveTimeout= 5000 };
	    }
	    catch (SocketException) {
		// Fifty tries 100 ms apart give the server about five seconds to start listening.
		if (tries == 50) throw;
		Thread.Sleep(100);
	    }
	}
    }

    private static byte[] Ask(TcpClient client, String request) {
	byte[] bytes= Encoding.UTF8.GetBytes(request);
	client.GetStream().Write(bytes, 0, bytes.Length);
	// Without a newline, shutting the send side makes the agent's Receive return 0, which ends the
	// name.
	if (!request.EndsWith("\n")) client.Client.Shutdown(SocketShutdown.Send);
	MemoryStream answer= new MemoryStream();
	client.GetStream().CopyTo(answer);
	client.Close();
	return answer.ToArray();
    }
}

}
