/*
 * Callbacks ImageServer fires when its service thread starts, and when it stops.
 */
namespace ImageServer {
internal interface ServerConnectionListener {
    void onStartServer();
    void onStopServer();
}

}
