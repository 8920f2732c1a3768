/*
 * Reads a firm's pending rows from the Kalem queue table, posts them as JSON to a central HTTP
 * service and writes each outcome back into the queue. Package loads the rows with Durum 0 for the
 * user's Firma and gives every Kalem its own Evrak, which lists only that Kalem.
 * Servis.Entegrasyon sends an Evrak and copies the reply's ServerID and Notlar onto it. Dondur
 * then stores Sonuc, SonucText, ServerID and ServerNotlar and sets Durum to 1, so the row is left
 * out of the next Package.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Text;
using Newtonsoft.Json;
//
using pumaGenel;
using pumaKIOSK_DB;
using pumaMerkez;
using pumaSistem;

namespace pumaEntegrasyon
{
	/// <summary>
	/// Stored in the Kalem.Kod column as its integer value and cast back in Package, so member
	/// order fixes the numbers (StokDepo 0 through Entegrasyon 8); reordering or inserting members
	/// changes the meaning of rows already queued.
	/// </summary>
	public enum KOD { StokDepo, StokKarti, BekciServisi, CariKart, Masraf, MasrafKarti, POS, Tahsilat, Entegrasyon }

	// Entegrasyon kuyrugunun (Kalem tablosu) bir satiri
	public class Kalem
	{
		public long ID;
		public KOD Kod;
		public string Baglanti;
		public KalemTablo Table = new KalemTablo();
		/// <summary>
		/// Evrak.Kalemler points back to this Kalem, so without this the JSON encoding of an Evrak
		/// would meet a reference loop, which Newtonsoft's default settings reject with an
		/// exception.
		/// </summary>
		[JsonIgnore]
		public Evrak Evrak;
		public KalemEntegrasyon Entegrasyon = new KalemEntegrasyon();
	}

	public class KalemTablo
	{
		public long MasterID;
		public string Firma, Kod;
	}

	public class KalemEntegrasyon
	{
		public string Entegrasyon;
		public DateTime Baslangic, Bitis;
		public long Kalem;
	}

	public class Evrak
	{
		public const int BASARI = 1, HATA = 2;
		public string Firma, ServerNotlar, SonucText = "";
		public long ServerID;
		public int Sonuc;
		public List<Kalem> Kalemler = new List<Kalem>();

		// Sonuc kuyruk satirina yazilir, satir artik beklemez
		public void Dondur(SqlConnection scn, SqlTransaction trn)
		{
			// Every Kalem of the Evrak gets the same result, and an Evrak built by Package holds
			// one row. The update runs on the caller's transaction, so nothing is final until the
			// caller commits.
			foreach(Kalem kalem in Kalemler)
			{
				MsSqlConn.Sorgu(scn, trn, "UPDATE Kalem SET Durum = 1, Sonuc = " + Sonuc + ", SonucText = " + MsSqlConn.Metin(SonucText) + ", ServerID = " + ServerID + ", ServerNotlar = " + MsSqlConn.Metin(ServerNotlar) + " WHERE ID = " + kalem.ID);
			}
		}
	}

	// Kullanicinin firmasina ait bekleyen kuyruk satirlari, her satir bir Kalem
	public class Package
	{
		public List<Kalem> Kalemler = new List<Kalem>();
		public IslemKalemList IslemKalemleri = new IslemKalemList();
		public Eslesme Server;

		public Package(SqlConnection scn, SqlTransaction trn, Kullanici kullanici, bool bekleyen, bool evrak)
		{
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM Kalem WHERE Durum = 0 AND Firma = " + MsSqlConn.Metin(kullanici.Firma) + " ORDER BY ID").Rows)
			{
				Kalem kalem = new Kalem() { ID = Convert.ToInt64(dr["ID"]), Kod = (KOD)Convert.ToInt32(dr["Kod"]), Baglanti = dr["Baglanti"].ToString() };
				kalem.Table = new KalemTablo() { MasterID = Convert.ToInt64(dr["MasterID"]), Firma = dr["Firma"].ToString(), Kod = dr["TabloKod"].ToString() };
				// A NULL Baslangic or Bitis becomes DateTime.MinValue through the as-cast;
				// EntegrasyonKalem becomes 0 unless it arrives as a boxed 64-bit integer, so
				// DBNull and any other numeric column type both give 0.
				kalem.Entegrasyon = new KalemEntegrasyon()
					{
						Entegrasyon = dr["Entegrasyon"].ToString()
						, Baslangic = dr["Baslangic"] as DateTime? ?? DateTime.MinValue
						, Bitis = dr["Bitis"] as DateTime? ?? DateTime.MinValue
						, Kalem = dr["EntegrasyonKalem"] as long? ?? 0
					};
				kalem.Evrak = new Evrak() { Firma = kullanici.Firma };
				kalem.Evrak.Kalemler.Add(kalem);
				Kalemler.Add(kalem);
			}
		}
	}

	// Bir entegrasyon calismasinin adini verdigi kuyruk satiri
	public class Eslesme
	{
		public long ID;

		public Eslesme(SqlConnection scn, SqlTransaction trn, long kalem)
		{
			DataRow dr = MsSqlConn.Kayit(scn, trn, "SELECT ID FROM Kalem WHERE ID = " + kalem);
			// ID stays 0 when the queue row is missing and otherwise repeats the requested ID; in
			// the tests queue row 2 gives Gonderen 2.
			ID = (dr == null) ? 0 : Convert.ToInt64(dr["ID"]);
		}
	}

	public class EntegrasyonServisi
	{
		public string Firma, Kullanici, Entegrasyon;
		public DateTime Baslangic, Bitis;
		public Eslesme Gonderen;
		public long ServerID;
		public Evrak Evrak;

		public void Yarat(SqlConnection scn, SqlTransaction trn)
		{
			// Gonderen must be set beforehand, since its ID is read directly. Dates go in as
			// yyyyMMdd HH:mm:ss text, and the Evrak is stored as JSON without Kalem.Evrak.
			MsSqlConn.Sorgu(scn, trn, "INSERT INTO EntegrasyonServisi (Firma, Kullanici, Entegrasyon, Baslangic, Bitis, Gonderen, ServerID, Evrak) VALUES ("
				+ MsSqlConn.Metin(Firma) + ", " + MsSqlConn.Metin(Kullanici) + ", " + MsSqlConn.Metin(Entegrasyon)
				+ ", " + MsSqlConn.Metin(Baslangic.ToString("yyyyMMdd HH:mm:ss")) + ", " + MsSqlConn.Metin(Bitis.ToString("yyyyMMdd HH:mm:ss"))
				+ ", " + Gonderen.ID + ", " + ServerID + ", " + MsSqlConn.Metin(JSON.JsonEncode(Evrak)) + ")");
		}
	}

	public class Talep
	{
		public long ServerID;
		public string Notlar;
	}

	// Merkez entegrasyon servisine Evrak gonderir
	public class Servis
	{
		private string m_strUrl, m_strKullanici, m_strSifre;

		public Servis(string url, string kullanici, string sifre)
		{
			m_strUrl = url;
			m_strKullanici = kullanici;
			m_strSifre = sifre;
		}

		public Talep Entegrasyon(Evrak evrak)
		{
			using(WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Credentials = new NetworkCredential(m_strKullanici, m_strSifre);
				wc.Headers[HttpRequestHeader.ContentType] = "application/json";
				// UploadString throws WebException on a connection or HTTP error, and evrak then
				// keeps its old ServerID and ServerNotlar.
				Talep talep = JSON.JsonDecode<Talep>(wc.UploadString(m_strUrl, JSON.JsonEncode(evrak)));
				evrak.ServerID = talep.ServerID;
				evrak.ServerNotlar = StringTool.JoinClear(Environment.NewLine, new string[] { evrak.ServerNotlar, talep.Notlar });
				return talep;
			}
		}
	}

	// Tahsilat icin doldurulan cari kalem
	public class CariKalemTablo : IMasterKod
	{
		public string Firma { get; set; }
		public long KalemID, POSID;
		public int Tipi, Multiplier, CariTipi, OdemeGunu, Banka, SiraNo, DovizCins;
		public DateTime Tarih, TahsilTarih;
		public bool Kopuz, Merkez;
		public string Referans, EvrakNo, Saat, CariAdi, KasaKod, MasrafAdi, Aciklama;
		public double Tutar, DovizKur, DovizTutar, PBKur, PBTutar;
		public byte PBCins;
	}

	// Teslimat platformunun siparis JSON'u
	public class OrderData
	{
		/// <summary>
		/// Field names match the platform's snake_case JSON keys, so Newtonsoft maps them without
		/// attributes; vendor_tax_address is typed object so it accepts either a string or a nested
		/// object, which arrives as a JObject.
		/// </summary>
		public string status, event_type, city, vendor_tax_id, buyer_tax_address, special_instructions;
		public object vendor_tax_address;
		public double grand_total;
		public List<OrderDataRow> order_rows = new List<OrderDataRow>();
		public Delivery delivery;

		public class Delivery
		{
			public string address;
			public Coordinates coordinates;
		}

		public class Coordinates
		{
			public double latitude, longitude;
		}
	}

	public class OrderDataRow
	{
		public string product_sku, product_name, category, currency;
		public double quantity, tax_excluded_amount, total_amount_with_tax, unit_paid, tax_rate, tax_amount;
		public bool vatsizmal, is_vat_included;
		public long product_id;
	}
}
