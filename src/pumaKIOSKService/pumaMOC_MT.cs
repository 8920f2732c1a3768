/*
 * Splits a command on semicolons and loads the items of the transaction given by fields 1 and 2.
 * It passes each item to a MutfakYazici with field 3 and a flag for field 4 equal to "1", then
 * returns the encrypted success marker followed by Yazdir's text.
 */
using System;
using System.Data.SqlClient;
using System.Net.Sockets;
//
using pumaKIOSK_DB ;
using pumaSistem ;

namespace pumaKIOSKService
{
	public static class pumaMOC_MT
	{
		private static string m_strHata = "@$!#:>;;;<;";
		private static string m_strTamam = "@$!#:>:::<;";

		// MUTFAK;firma;islemID;masaNo;iptal(0|1)
		public static void Uygula(NetworkStream st, string komut)
		{
			string[] ar = komut.Split(new char[]{ ';' });
			string strResponse = CryptoString.EncryptString(m_strHata);
			// Fewer than five fields send the encrypted error marker. A non-numeric field 2 or 3
			// throws before anything is sent.
			if(ar.Length >= 5)
			{
				SqlConnection scn = new SqlConnection(Program.strConStr);
				IslemKalemTablo ikd = new IslemKalemTablo();
				ikd.Firma = ar[1];
				ikd.IslemID = long.Parse(ar[2]);
				ikd.LoadData(scn, null);
				MutfakYazici yazici = new MutfakYazici();
				foreach(IslemKalem kalem in ikd.Kalemler)
				{
					yazici.KalemEkle(scn, null, int.Parse(ar[3]), kalem, ar[4] == "1");
				}
				strResponse = CryptoString.EncryptString(m_strTamam + yazici.Yazdir());
			}
			NetTools.SendString(st, strResponse);
		}
	}
}
