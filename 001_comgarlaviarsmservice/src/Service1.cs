/*
 * Windows service wrapper: OnStart builds a Server, which runs its own listener thread, so OnStart
 * returns at once. OnStop ends the process by killing it.
 */
using System.ServiceProcess;
using System.ComponentModel.Design;

namespace com.garlavia.rsm.service
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Server server = new Server(Client.ExecState.SERVICE);
        }

        protected override void OnStop()
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
