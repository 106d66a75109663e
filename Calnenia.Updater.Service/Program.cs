using System.ServiceProcess;

namespace Calnenia.Updater.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point of the service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new UpdaterService());
        }
    }
}
