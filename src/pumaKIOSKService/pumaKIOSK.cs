/*
 * Queries the service's own database and opens a new SqlConnection from Program.strConStr for each
 * call: one method reads an invoice series row, the other takes the next free number in a series
 * range and stores an order under it as a POS document.
 */
using System;
using System.Data;
using System.Data.SqlClient;
//
using pumaGenel;
using pumaKIOSKService;
using pumaSistem;

namespace pumaKIOSK
{
	// Servisin kendi veritabani (Program.strConStr)
	public static class FirmaDB
	{
		// Fatura serisi satiri ';' ile: SF;FT;SR;Adi;IB;KB
		public static string FTSerisiGetirFaturalar(string sf, string ft, string sr)
		{
			DataRow dr = MsSqlConn.Kayit(new SqlConnection(Program.strConStr), null, "SELECT SF, FT, SR, Adi, IB, KB FROM FTSerisi WHERE SF = " + MsSqlConn.Metin(sf) + " AND FT = " + MsSqlConn.Metin(ft) + " AND SR = " + MsSqlConn.Metin(sr));
			// Columns are joined in SELECT order, e.g. S1;F1;A;Seri A;500;599; when no series
			// matches, the result is an empty string.
			return (dr == null) ? "" : String.Join(";", dr.ItemArray);
		}

		// Siparisi seri araligindaki siradaki numarayla POS belgesi olarak kaydeder, kaydedilen belgeleri JSON dondurur
		public static string StPOSBelgeleriHQ(string json, long ib, long kb)
		{
			SqlConnection scn = new SqlConnection(Program.strConStr);
			string strAralik = " WHERE EvrakNo >= " + ib + ((kb > 0) ? " AND EvrakNo <= " + kb : "");
			// A kb of 0 means there is no upper limit. With range 700-700, the first document gets
			// 700 from COALESCE; the next finds MAX 700, gives 701, which exceeds kb, and throws
			// before anything is inserted.
			long lngNo = Convert.ToInt64(MsSqlConn.Kayit(scn, null, "SELECT COALESCE(MAX(EvrakNo) + 1, " + ib + ") AS EvrakNo FROM POSBelge" + strAralik)["EvrakNo"]);
			if(kb > 0 && lngNo > kb) throw new Exception("Fatura serisi araligi doldu : " + ib + " - " + kb);
			return JSON.JsonEncode(MsSqlConn.Sorgu(scn, null, "INSERT INTO POSBelge (EvrakNo, Tarih, Data) VALUES (" + lngNo + ", " + MsSqlConn.Metin(DateTime.Now.ToString("yyyyMMdd HH:mm:ss")) + ", " + MsSqlConn.Metin(json) + "); SELECT * FROM POSBelge WHERE EvrakNo = " + lngNo));
		}
	}
}
