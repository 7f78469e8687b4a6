using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ImageServer {
/**
 * ClientAgent serves one client connection: it reads the name of an
 * image file and answers with the bytes of that file.
 */
internal class ClientAgent {

    private Socket socket;

    public ClientAgent(Socket socket) {
	this.socket= socket;
    }

    /** Read a name ended by a newline or by the client's close, send
	that file from the current folder, then close the connection */
    public void DoWork() {
	try {
	    String request= "";
	    byte[] bytes= new byte[1024];
	    int count;
	    while (request.IndexOf('\n') < 0 && (count= socket.Receive(bytes)) > 0)
		request+= Encoding.UTF8.GetString(bytes, 0, count);
	    String name= Path.GetFileName(request.Split('\n')[0].Trim());
	    socket.Send(File.ReadAllBytes(name));
	}
	catch (Exception e) {
	    System.Console.WriteLine(e.ToString());
	}
	finally {
	    try {
		socket.Shutdown(SocketShutdown.Both);
	    }
	    catch (Exception e) {
		System.Console.WriteLine(e.ToString());
	    }
	    socket.Close();
	}
    }
}

}
