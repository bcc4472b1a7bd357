using System.ComponentModel;
using System.ServiceProcess;

namespace tor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service1() 
            };
            // Blocks until the service has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }

    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Runs synchronously. Feed downloads and the RSS queue both finish before OnStart
            // returns.
            BotTorrent.Begin();
        }

        protected override void OnStop()
        {
            // The IRC thread is a background thread, so it ends with the process and is not
            // stopped here.
            TorrentService.Torrents.TorrentClient.shutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
