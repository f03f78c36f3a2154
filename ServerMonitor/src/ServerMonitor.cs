using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;

namespace LabServer
{
    class ServerMonitor
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Listens for remoting calls over HTTP on port 8085.
            HttpChannel channel = new HttpChannel(8085);
            ChannelServices.RegisterChannel(channel);
            // Singleton mode makes one shared instance serve every client call made to the
            // "LabEquipmentInterface" URI.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(LabEquipmentInterface), "LabEquipmentInterface", WellKnownObjectMode.Singleton);
            Console.WriteLine("LabEquipmentInterface starts listening ... Enter any key to stop ...\n");
            // Blocks the main thread to keep the host alive; once input arrives, Main returns and
            // the service stops.
            Console.ReadLine();
        }
    }
}
