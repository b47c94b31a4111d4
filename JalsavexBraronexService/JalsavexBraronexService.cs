using System.ServiceProcess;
using Microsoft.Win32;
using Jalsavex.BraronexLib;

namespace Jalsavex.BraronexService
{
  //The Windows service that the registry utility's -start, -stop and -restart control. It answers
  //requests on the TcpPort that the utility writes under HKLM\SOFTWARE\Jalsavex\CatBraronex.
  public class JalsavexBraronexService : ServiceBase
  {
    //Kept for the life of the service; its destructor stops the listener.
    private SafTcpListener d_listener = null;

    public JalsavexBraronexService()
    {
      ServiceName = "Jalsavex Braronex Database Service";
    }

    protected override void OnStart(string[] args)
    {
      using (RegistryKey key =
          Registry.LocalMachine.OpenSubKey("SOFTWARE\\Jalsavex\\CatBraronex"))
      {
        d_listener = new SafTcpListener((int)key.GetValue("TcpPort"));
      }
    }

    public static void Main()
    {
      ServiceBase.Run(new JalsavexBraronexService());
    }
  }
}
