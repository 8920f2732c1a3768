/*
 * Reads the first connection string from an XML config file into a shared default, runs SQL text
 * into a DataTable or its first row, quotes text for embedding in SQL, joins non-blank strings and
 * exposes a replaceable clock. ReadDefaultSetting must run before Sorgu or Kayit gets a null
 * connection, because the default starts empty.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;

namespace pumaGenel
{
	public static class MsSqlConn
	{
		private static string m_strVarsayilan = "";

		// config dosyasindaki ilk baglanti cumlesi
		public static string ReadDefaultSetting(string configFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(configFile);
			XmlNode nod = doc.SelectSingleNode("/configuration/connectionStrings/add");
			// A missing add element leaves the default empty, while an add element with no
			// connectionString attribute throws.
			m_strVarsayilan = (nod == null) ? "" : nod.Attributes["connectionString"].Value;
			return m_strVarsayilan;
		}

		// Acik baglanti oldugu gibi kullanilir, kapali olan sorgu icin acilip kapatilir, null ise varsayilan baglanti
		public static DataTable Sorgu(SqlConnection scn, SqlTransaction trn, string sorgu)
		{
			SqlConnection con = scn ?? new SqlConnection(m_strVarsayilan);
			// Only a connection that was not already open is opened and then closed, so a caller's
			// open connection stays open for its transaction.
			bool blnAc = con.State != ConnectionState.Open;
			if(blnAc) con.Open();
			try
			{
				DataTable dat = new DataTable("Sorgu");
				using(SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(sorgu, con, trn)))
				{
					da.Fill(dat);
				}
				return dat;
			}
			finally
			{
				if(blnAc) con.Close();
			}
		}

		public static DataRow Kayit(SqlConnection scn, SqlTransaction trn, string sorgu)
		{
			return Sorgu(scn, trn, sorgu).Select().FirstOrDefault();
		}

		public static string Metin(string deger)
		{
			// For example, it's becomes 'it''s', and null becomes ''.
			return "'" + (deger ?? "").Replace("'", "''") + "'";
		}
	}

	public static class StringTool
	{
		public static string JoinClear(string separator, string[] parts)
		{
			return String.Join(separator, parts.Where(p => !String.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
		}
	}

	public static class SystemTime
	{
		public static Func<DateTime> Simdi = () => DateTime.Now;

		public static DateTime Now()
		{
			return Simdi();
		}
	}
}
