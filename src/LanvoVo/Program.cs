using System.ServiceProcess;

namespace LanvoVo
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main()
        {
            // This process hosts one service. Run blocks until that service stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new GartaLor.Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
