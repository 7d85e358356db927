using System.ServiceProcess;

namespace HTServerServer
{
    /// <summary>
    /// The Windows service: starts the server on start and stops it on stop.
    /// </summary>
    public class HTServerService : ServiceBase
    {
        private Server server = new Server();

        public HTServerService()
        {
            ServiceName = "htserver2";
        }

        protected override void OnStart(string[] args)
        {
            server.Run();
        }

        protected override void OnStop()
        {
            server.Stop();
        }

        public static void Main()
        {
            ServiceBase.Run(new HTServerService());
        }
    }
}
