/*
 * Hosts the kiosk service inside the test process and talks to it the way a client would. Its
 * protected OnStart and OnStop are called through reflection on one shared static instance. The
 * connection string comes from the service config copied beside the test binaries. Each command
 * opens a fresh TCP connection to local port 4234, and the reply is decrypted before it is
 * returned. Parallel test runs are turned off because every test shares this instance and port.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using pumaGenel;
using pumaKIOSKService;
using pumaSistem;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Servisi mono-service gibi baslatir (OnStart) ve ona TCP 4234 uzerinden komut gonderir
static class Ortam
{
	static pumaKIOSKService.pumaKIOSKService m_objServis;

	public static void Baslat()
	{
		// Idempotent, so every helper can call it first.
		if(m_objServis != null) return;
		Program.strConfigFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pumaKIOSKService.exe.config");
		Program.strConStr = MsSqlConn.ReadDefaultSetting(Program.strConfigFile);
		m_objServis = new pumaKIOSKService.pumaKIOSKService();
		// Stops the service when the test domain unloads, so its listener does not outlive the
		// run.
		AppDomain.CurrentDomain.DomainUnload += (s, e) => Cagir("OnStop", null);
		Calistir();
	}

	// Servisi durdurup yeniden baslatir
	public static void Yeniden()
	{
		// Starts the service if it is not running, so the following OnStop always has a live
		// instance.
		Baslat();
		Cagir("OnStop", null);
		Calistir();
	}

	static void Calistir()
	{
		Cagir("OnStart", new object[] { new string[0] });
		// Waits up to 300 × 100 ms = 30 s for the listener. On timeout it returns silently.
		for(int i = 0; i < 300 && !Acik(); i++) Thread.Sleep(100);
	}

	static void Cagir(string metot, object[] args)
	{
		typeof(pumaKIOSKService.pumaKIOSKService).GetMethod(metot, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_objServis, args);
	}

	public static bool Acik()
	{
		try
		{
			// A successful connect means something is listening on the port.
			using(new TcpClient("127.0.0.1", 4234)) return true;
		}
		catch(SocketException)
		{
			return false;
		}
	}

	public static string Gonder(string komut)
	{
		Baslat();
		using(TcpClient tc = new TcpClient("127.0.0.1", 4234))
		{
			NetTools.SendString(tc.GetStream(), komut);
			return CryptoString.DecryptString(NetTools.ReceiveString(tc.GetStream()));
		}
	}

	public static string Baglanti(string db)
	{
		Baslat();
		// Keeps the configured server and credentials but switches the catalog to the named
		// database.
		return new SqlConnectionStringBuilder(Program.strConStr) { InitialCatalog = db }.ConnectionString;
	}

	public static DataTable Sql(string db, string sorgu)
	{
		return MsSqlConn.Sorgu(new SqlConnection(Baglanti(db)), null, sorgu);
	}
}
