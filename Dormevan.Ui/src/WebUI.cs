/*
 * Runs a console status view for an OPC server: Run prints the server name once, then loops
 * forever, listing each device's name, URL and byte counts every five seconds and blocking its
 * thread.
 */
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui;

public class WebUI {
    private readonly ILPortOpcServerConfigurator opcConfigurator;

    public WebUI(ILPortOpcServerConfigurator opcConfigurator)
    {
        this.opcConfigurator = opcConfigurator;
    }

    public void Run()
    {
        Console.WriteLine("Starting UI for server {0}", opcConfigurator.OpcName());

        while (true)
        {
            Console.WriteLine("List:");
            foreach (var d in opcConfigurator.GetDeviceList())
            {
                Console.WriteLine("  {0}\t{1}\t{2}\t{3}", d.Name, d.Url, d.SentBytes, d.ReceivedBytes);
            }

            Thread.Sleep(5000);
        }
    }
}
