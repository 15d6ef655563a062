using System.ServiceProcess;

namespace ALDATIAService
{
    internal static class Program
    {
        static void Main()
        {
            // Hands the process to the service control manager; returns only after the service
            // stops.
            ServiceBase.Run(new Service());
        }
    }
}
