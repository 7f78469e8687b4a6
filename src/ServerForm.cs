using System;
using System.Windows.Forms;

namespace ImageServer {
/**
 * ServerForm is the program's window: its buttons start and stop the
 * ImageServer, and its label shows whether the server listens.
 */
internal class ServerForm : Form, ServerConnectionListener {

    private ImageServer server;
    private Label status= new Label();

    public ServerForm() {
	server= new ImageServer(this);
	Text= "ImageServer";
	Button start= new Button();
	start.Text= "Start";
	start.Click+= (sender, e) => server.Startup();
	Button stop= new Button();
	stop.Text= "Stop";
	stop.Click+= (sender, e) => { if (server.isRunning()) server.Stop(); };
	status.Text= "Stopped";
	foreach (Control control in new Control[] { stop, start, status }) {
	    control.Dock= DockStyle.Top;
	    Controls.Add(control);
	}
    }

    /** Runs on the service thread, so the label is set on the window's own */
    public void onStartServer() {
	BeginInvoke(new MethodInvoker(() => status.Text= "Listening on port " + server.GetPort()));
    }

    public void onStopServer() {
	BeginInvoke(new MethodInvoker(() => status.Text= "Stopped"));
    }

    /** The service thread is a foreground thread: stop it, or the process goes on */
    protected override void OnFormClosing(FormClosingEventArgs e) {
	if (server.isRunning()) server.Stop();
	base.OnFormClosing(e);
    }

    /** Usage: ImageServer.exe [port [host]] */
    [STAThread]
    public static void Main(String[] args) {
	ServerForm form= new ServerForm();
	if (args.Length > 0) form.server.SetPort(int.Parse(args[0]));
	if (args.Length > 1) form.server.SetHost(args[1]);
	Application.Run(form);
    }
}

}
