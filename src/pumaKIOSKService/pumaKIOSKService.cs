/*
 * Windows service host. A one-second timer first keeps calling ServiceStart until it succeeds,
 * then calls Kontrol on every tick. ServiceStart checks the main database, builds or refreshes the
 * integration map, and restores the shared datMOC table from the archive. It then starts a TCP
 * listener on port 4234. Listen runs on its own thread and hands each accepted client to Response
 * on another thread, which reads one command and dispatches it by prefix. blnStart and blnOnline
 * are the flags the timer and listener threads check.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Timers;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
//
using pumaKIOSK_DB ;
using pumaEntegrasyon ;
using pumaMerkez ;
using pumaSistem ;

namespace pumaKIOSKService
{
	/// <summary>
	/// Summary description for pumaKIOSKService.
	/// </summary>
	public class pumaKIOSKService : System.ServiceProcess.ServiceBase
	{
		private System.DateTime dtmPUMASync;
		private bool blnOnline;
		private bool blnStart;
		private IPAddress ipaHostIP;
		private int intHostPort;
		private TcpListener tcpHost;
		private System.Threading.Thread thrListen;
		private System.Threading.Thread thrInit;
		private System.Timers.Timer tmrService;

		private KIOSKEntegrasyon m_objEntegrasyon;

		private System.ComponentModel.IContainer components;

		public pumaKIOSKService()
		{
			dtmPUMASync = DateTime.Now;
			// Port the TCP listener binds on all interfaces.
			intHostPort = 4234;
			InitializeComponent();
			// Elapsed runs on a thread-pool thread, so ticks can overlap when a handler takes
			// longer than a second.
			tmrService = new System.Timers.Timer(1000);
			tmrService.Elapsed += new ElapsedEventHandler(tmrService_Elapsed);
		}

		protected override void OnStart(string[] args)
		{
			// Makes the next tick attempt ServiceStart instead of Kontrol.
			blnStart = true;
			tmrService.Enabled = true;
		}

		protected override void OnStop()
		{
			blnOnline = false;
			tmrService.Enabled = false;
			if(thrListen != null)
			{
				if(thrListen.IsAlive)
				{
					// The listener thread loops forever, so it is aborted here before the socket
					// is stopped.
					thrListen.Abort();
				}
			}
			if(tcpHost != null)
			{
				tcpHost.Stop();
			}
		}

		private void tmrService_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if(blnStart)
			{
				// The timer is paused while starting. blnStart stays true when ServiceStart fails,
				// so the next tick retries.
				tmrService.Enabled = false;
				blnStart = !this.ServiceStart();
				tmrService.Enabled = true;
				return;
			}
            
			if(m_objEntegrasyon != null)
			{
				// Kontrol has its own re-entry guard, so overlapping ticks return early.
				m_objEntegrasyon.Kontrol();
			}
		}

		private bool ServiceStart()
		{
			Program.ServisLog = pumaSistem.AppConfig.ReadSetting(Program.strConfigFile, "ServisLog") == "1";

			// VERITABANI KONTROL
			SqlConnection scn = new SqlConnection(Program.strConStr);
			try
			{
				scn.Open();
			}
			catch
			{
				// Database unreachable: the start is reported as failed and retried on the next
				// tick.
				scn.Dispose();
				return false;
			}
			Program.CreateViews(scn, null);

			// A retry after a partial start reuses the existing object and only rebuilds its map.
			if(m_objEntegrasyon == null)
			{
				m_objEntegrasyon = new KIOSKEntegrasyon(scn, null);
			}
			else
			{
				m_objEntegrasyon.Yenile(scn, null);
			}

			Arsiv ars = new Arsiv(scn, null, "MUTFAKPRINTER", "", 0, "", 0);
			ars.LoadData(scn, null);
			if(ars.Veri != null)
			{
				try
				{
					// The archived MUTFAKPRINTER data is decrypted and deserialized into the
					// shared datMOC table. Any failure fails the start, which is then retried.
					MemoryStream stmData = new MemoryStream( CryptoString.DecryptAES(ars.Veri, "AES_KEY_PLACEHOLDER") );
					IFormatter form = new BinaryFormatter();
					Program.datMOC = (DataTable)form.Deserialize(stmData);
				}
				catch
				{
					scn.Close();
					scn.Dispose();
					return false;
				}
			}
			else if(Program.datMOC == null)
			{
				// An empty table is created only when nothing was archived and none exists yet.
				// Its columns match the fields pumaMOC_AS fills.
				Program.datMOC = new DataTable("MOC");
				Program.datMOC.Columns.AddRange(new DataColumn[] { new DataColumn("IB", typeof(long)), new DataColumn("KB", typeof(long)), new DataColumn("SF"), new DataColumn("FT"), new DataColumn("FT2"), new DataColumn("SR"), new DataColumn("DATA"), new DataColumn("MOC"), new DataColumn("PAYMENT_TYPE"), new DataColumn("POST_DATE", typeof(DateTime)), new DataColumn("YLDZ", typeof(bool)) });
			}
			scn.Close();
			scn.Dispose();

			ipaHostIP = IPAddress.Any;
			tcpHost = new TcpListener(ipaHostIP, intHostPort);
			try
			{
				tcpHost.Start();
			}
			catch(Exception ex)
			{
				Program.Log("HOST LISTENER ERROR", ex);
				// Typically the port is already in use. This is logged and retried on the next
				// tick.
				return false;
			}
			blnOnline = true;
			thrListen = new System.Threading.Thread(new ThreadStart(this.Listen));
			thrListen.Start();
			return true;
		}

		/// <summary>
		/// Returns the last IPv4 address of the host, or the local machine when HostName is empty,
		/// or an empty string when there is none.
		/// </summary>
		private string GetIPAddress(string HostName)
		{
			string strResult = "";
			IPHostEntry ipa = null;
			if(HostName == "")
			{
				ipa = Dns.GetHostEntry(Dns.GetHostName());
			}
			else
			{
				ipa = Dns.GetHostEntry(HostName);
			}
			foreach(IPAddress ip in ipa.AddressList)
			{
				if(ip.AddressFamily.ToString() == "InterNetwork")
				{
					strResult = ip.ToString();
				}
			}
			return strResult;
		}

		private void Listen()
		{
			while(true)
			{
				if(blnOnline)
				{
					// Blocks until a client connects. Each client is served on its own thread, and
					// thrInit only keeps the most recent one.
					TcpClient client = tcpHost.AcceptTcpClient();
					if(client != null)
					{
						thrInit = new Thread(new ParameterizedThreadStart(this.Response));
						thrInit.Start(client);
					}
				}
				Thread.Sleep(100);
			}
		}

		private void Response(Object client)
		{
			if(client == null) return;
			TcpClient client_ = (TcpClient)client;
			try
			{
                NetworkStream st = client_.GetStream();
				// One command string per connection. Commands starting with MUTFAK go to the
				// kitchen handler, those starting with API go to pumaMOC_AS, and any other command
				// is ignored.
				string strKomut = NetTools.ReceiveString(st);

                // pumaMOC_MT mutfak
                if(strKomut.StartsWith("MUTFAK")) pumaMOC_MT.Uygula(st, strKomut);
                // pumaMOC_AS API --------------------------------------------
                if(strKomut.StartsWith("API")) pumaMOC_AS.Uygula(st, strKomut);
            }
			catch(Exception ex)
			{
				Program.Log("TCP Response Error", ex);
			}
			finally
			{
				// Always disconnects, whether the command succeeded, failed or was unknown.
				client_.Client.Disconnect(false);
			}
		}

		private string PreparePUMAServiceData()
		{
			SqlConnection scn = new SqlConnection(Program.strConStr);
			try
			{
				scn.Open();
			}
			catch
			{
				scn.Dispose();
				return "";
			}

			string strView = "vwAPI";
			DateTime dtTarih = DateTime.Now.AddDays(-1); // Günün bir önceki aktarýlan datalarý
			// Reads the previous day's view, whose name is vwAPI followed by that date in yyyyMMdd
			// form.
			string strTarih = strView + "_" + dtTarih.ToString("yyyyMMdd");

			string strCommand = "SELECT * FROM [" + strTarih + "] ORDER BY Saat";
			ArrayList lstData = new ArrayList();
			SqlCommand cmd = new SqlCommand(strCommand, scn);
			try
			{
				SqlDataReader dr = cmd.ExecuteReader();
				while(dr.Read())
				{
					Hashtable ht = new Hashtable();
					ht["POSID"] = dr["POSID"].ToString();
					ht["DATE"] = ((DateTime)dr["DATE"]).ToString("yyyyMMdd");
					ht["APP"] = dr["APP"].ToString();
					// The direct casts require IB, KB and ID as bigint, STATUS as bit, and QTY and
					// VALUE as float. A mismatch or a missing view throws, and the catch empties
					// the list so the method returns an empty string.
					ht["IB"] = (long)dr["IB"];
					ht["KB"] = (long)dr["KB"];
					ht["ID"] = (long)dr["ID"];
					ht["STATUS"] = (bool)dr["STATUS"];
					ht["QTY"] = (double)dr["QTY"];
					ht["VALUE"] = (double)dr["VALUE"];
					lstData.Add(JSON.JsonEncode(ht));
				}
				dr.Close();
				dr.Dispose();
			}
			catch
			{
				lstData.Clear();
			}
			cmd.Dispose();
			scn.Close();
			scn.Dispose();
			if(lstData.Count > 0)
			{
				return JSON.JsonEncode(lstData);
			}
			return "";
		}

		private void SendDataToPUMAService()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// pumaKIOSKService
			// 
			this.AutoLog = false ;
			this.ServiceName = "pumaKIOSK MS SQL Database API Service";
		}
		#endregion
	}
}
