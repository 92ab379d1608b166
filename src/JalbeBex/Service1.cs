/*
 * Windows service whose start creates a SyncDataGarvenix and calls load, which arms the timer and
 * starts the first sync pass in the background; any exception from that setup is logged through
 * MyDataLog, so OnStart returns normally.
 */
using System;

using System.Data.SqlClient;
using System.ServiceProcess;
using System.Timers;
using DataServer;
using DataServer.MySql;

namespace JalbeBex
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                 SyncDataGarvenix sc = new SyncDataGarvenix();
                 sc.load();
            }
            catch (Exception ex)
            {
                MyDataLog dl = new MyDataLog();
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        protected override void OnStop()
        {
        }
    }
}
