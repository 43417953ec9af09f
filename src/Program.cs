using System.ServiceProcess;


namespace Zalrivex.Skyline.Converter.MasterService
{
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main()
		{
			// A single service runs in this process; ServiceBase.Run blocks until the Service
			// Control Manager stops it.
			ServiceBase[] servicesToRun = new ServiceBase[]
                                              {
                                                  new MasterService()
                                              };
			ServiceBase.Run(servicesToRun);
		}
	}
}
