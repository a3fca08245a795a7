using System;
using System.Configuration;
using System.Windows.Forms;
using AccessLogic;
using AccessTrackControlManager.Properties;

namespace AccessTrackControlManager
{
    /// <summary>
    /// The start: loads the parameters and devices, creates the manager's form and does the host's part
    /// that nothing in the form does: the timer of the database queues and the operators' menu.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            AccessUtils.AccessUtils.Log.Info("AccessTrackControlManager: a iniciar");

            AccessTrack acTrack = new AccessTrack();
            AccessControlManager acm = Start(acTrack);

            Application.Run(acm);
            acm.CloseAndClean();
        }

        /// <summary>
        /// Creates the form on the TCP port of the settings, with the queue timer and the operators' menu.
        /// </summary>
        public static AccessControlManager Start(AccessTrack acTrack)
        {
            AccessControlManager acm = new AccessControlManager(Settings.Default.portTCP, acTrack);
            acm.Text = "AccessTrack Control Manager";

            Timer queueTimer = new Timer();
            queueTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["queueTimerInterval"]);
            queueTimer.Tick += delegate { RunQueues(acm); };
            queueTimer.Enabled = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Reiniciar terminais", null, delegate { acm.RestartDevices(); });
            menu.Items.Add("Religar servidor TCP", null, delegate { acm.ReconnectTCPServer(); });
            menu.Items.Add("Religar terminais", null, delegate { acm.ReconnectDevices(); });
            menu.Items.Add("Reconstruir terminais", null, delegate { acm.destroyAndBuild(); });
            menu.Items.Add("Libertar terminais", null, delegate { acm.ReleaseAllDevices(); });
            menu.Items.Add("Sincronizar utilizadores POS", null, delegate { acm.SyncPOSUsers(); });
            menu.Items.Add("Limpar senhas diárias de visitantes", null, delegate { acm.CleanDailyVisitorsTickets(); });
            menu.Items.Add("Horários Suprema", null, delegate { acm.SupremaSchedule(); });
            acm.ContextMenuStrip = menu;
            return acm;
        }

        /// <summary>
        /// The queues that other applications fill in the database, run at each tick of the timer.
        /// </summary>
        public static void RunQueues(AccessControlManager acm)
        {
            acm.CheckCommands();
            acm.CheckGrant();
            acm.DeleteUsersFromDevices();
            acm.CheckDevices();
            acm.CheckAccessZoneCapacity();
        }
    }
}
