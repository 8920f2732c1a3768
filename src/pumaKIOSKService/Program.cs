/*
 * Entry point and shared state for the service. Without a debugger attached it runs as a Windows
 * service. Under a debugger it runs a loop that calls Kontrol once a second. Both paths first read
 * the config file and main connection string into static fields used by the other classes. Log
 * appends exception details to one file per day under the log folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
//
using pumaKIOSK_DB ;
using pumaGenel;

namespace pumaKIOSKService
{
	static class Program
	{
		public static string strConStr = "", strConStrFirma = "", strConStrMerkez = "";
		public static string strConfigKey = "CONFIG_KEY_PLACEHOLDER", strConfigFile = "", strLogFile = "";
		public static DataTable datMOC = null;
		public static bool ServisLog = false;

        /// <summary>
        /// Bu bir windows servisi olduđu için joint edilmELIDIR.
        /// </summary>
        internal static void Main(string[] args)
		{
			if(!Debugger.IsAttached)
			{
				// strLogFile is set only in service mode; Log builds its own path.
				strLogFile = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
				pumaKIOSKService_Init();
				ServiceBase[] ServicesToRun;
				ServicesToRun = new ServiceBase[] 
					{ 
						new pumaKIOSKService()
					};
				ServiceBase.Run(ServicesToRun);			
			}
			else
			{
				pumaKIOSKService_Init();
				// The integration object is built with a null connection and transaction in this
				// mode.
				KIOSKEntegrasyon entegrasyon = new KIOSKEntegrasyon(null, null);
				while(true)
				{
					entegrasyon.Kontrol();
					System.Threading.Thread.Sleep(1000);
				}
			}
		}
        /// <summary>
        /// Eđer birden fazla MS SQL veritabaný varsa hepsini ayrý ayrý çalýţtýracak
        /// </summary>
		public static void pumaKIOSKService_Init()
		{
			// The config file sits next to the executable and is named after the application
			// domain plus .config.
			Program.strConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".config");
			Program.strConStr = pumaGenel.MsSqlConn.ReadDefaultSetting(Program.strConfigFile);
        }

		public static void Log(string kaynak, Exception ex)
		{
			string strToday = DateTime.Now.ToShortDateString();
			// A new file is used each day, named by the short date string of the current culture.
			// The log folder is created on first use.
			string strFile = AppDomain.CurrentDomain.BaseDirectory + @"log\" + strToday + ".txt";
			if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "log")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "log");

			using (StreamWriter swLog = new StreamWriter(strFile, true))
			{
				swLog.WriteLine("Hata Zamaný : " + DateTime.Now.ToString());
                swLog.WriteLine(ex.Source + "," + kaynak);
                swLog.WriteLine("Hata Tanýmý : " + ex.Message);
				swLog.WriteLine();
				swLog.Close();
			}

		}

		public static void CreateViews(SqlConnection scn, SqlTransaction trn)
		{
            
			string stQuery = @"

";
			SqlCommand cmd = new SqlCommand(stQuery, scn, trn);
			// Allows up to 300 seconds for the command to run.
			cmd.CommandTimeout = 300;
			cmd.ExecuteNonQuery();
			cmd.Dispose();
		}
	}
}
