/*
 * Turns rows of the KIOSK database into plain objects. Single-record types have a DataRow
 * constructor and a query constructor that hands the first matching row, or null, on to it. A null
 * row makes the constructor return early, so a missing record yields an object with default
 * fields, not null. The List classes run a SELECT, filtered by Firma except in KIOSKList, and add
 * one object per row. CariKart and Magaza also keep the whole result table in Data, with Durum 1
 * when a row was found and 0 when not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
//
using pumaGenel;
using pumaMerkez;

namespace pumaKIOSK_DB
{
	/// <summary>
	/// One kiosk row; the tests store a host in EntegrasyonAdres, a database name in EntegrasyonKod
	/// and a CryptoString-encrypted connection fragment in EntegrasyonKey.
	/// </summary>
	public class KIOSK
	{
		public string Firma, Kod, Adi, Soyadi, EntegrasyonAdres, EntegrasyonKod, EntegrasyonKey;
		public int EntegrasyonGrup, EntegrasyonBirim, EntegrasyonPeriyod;
	}

	public class KIOSKList : List<KIOSK>
	{
		/// <summary>
		/// Reads every kiosk of every firm. A NULL in any of the three integer columns makes
		/// Convert.ToInt32 throw InvalidCastException, and the whole list fails.
		/// </summary>
		public KIOSKList(SqlConnection scn, SqlTransaction trn)
		{
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM KIOSK").Rows)
			{
				Add(new KIOSK()
					{
						Firma = dr["Firma"].ToString()
						, Kod = dr["Kod"].ToString()
						, Adi = dr["Adi"].ToString()
						, Soyadi = dr["Soyadi"].ToString()
						, EntegrasyonAdres = dr["EntegrasyonAdres"].ToString()
						, EntegrasyonKod = dr["EntegrasyonKod"].ToString()
						, EntegrasyonKey = dr["EntegrasyonKey"].ToString()
						, EntegrasyonGrup = Convert.ToInt32(dr["EntegrasyonGrup"])
						, EntegrasyonBirim = Convert.ToInt32(dr["EntegrasyonBirim"])
						, EntegrasyonPeriyod = Convert.ToInt32(dr["EntegrasyonPeriyod"])
					});
			}
		}
	}

	public class Tanim
	{
		public string Firma, Degerler;
		public int KIOSK, POS;
		public long Depo;
	}

	/// <summary>
	/// Package uses only Firma from this class, to pick the queue rows of the user's firm.
	/// </summary>
	public class Kullanici
	{
		public string Firma, Kod, Adi, Soyadi, Sifre;
		public int KIOSK, POS, Yetki;
	}

	public class StokDepo : IMasterKod
	{
		public string Firma { get; set; }
		public long ID;

		/// <summary>
		/// The body runs after the DataRow constructor, so a missing row still gets Firma from the
		/// argument while ID stays 0. StokKarti, Masraf and POSTanim follow the same pattern.
		/// </summary>
		public StokDepo(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, bool detay, string dil)
			: this(MsSqlConn.Kayit(scn, trn, "SELECT * FROM StokDepo WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id))
		{
			Firma = firma;
		}

		public StokDepo(DataRow dr)
		{
			if(dr == null) return;
			Firma = dr["Firma"].ToString();
			ID = Convert.ToInt64(dr["ID"]);
		}
	}

	public class StokDepoList : List<StokDepo>
	{
		public StokDepoList(SqlConnection scn, SqlTransaction trn, string firma)
		{
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM StokDepo WHERE Firma = " + MsSqlConn.Metin(firma)).Rows) Add(new StokDepo(dr));
		}
	}

	public class StokKarti : IMasterKod
	{
		public string Firma { get; set; }
		public long ID;

		public StokKarti(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, string dil)
			: this(MsSqlConn.Kayit(scn, trn, "SELECT * FROM StokKarti WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id))
		{
			Firma = firma;
		}

		public StokKarti(DataRow dr)
		{
			if(dr == null) return;
			Firma = dr["Firma"].ToString();
			ID = Convert.ToInt64(dr["ID"]);
		}
	}

	public class StokKartiList : List<StokKarti>
	{
		public StokKartiList(SqlConnection scn, SqlTransaction trn, string firma, string grup, string kod, string dil)
		{
			// An empty grup or kod drops that condition: grup "" and kod "K1" filter on Firma and
			// Kod only.
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM StokKarti WHERE Firma = " + MsSqlConn.Metin(firma) + ((grup == "") ? "" : " AND Grup = " + MsSqlConn.Metin(grup)) + ((kod == "") ? "" : " AND Kod = " + MsSqlConn.Metin(kod))).Rows) Add(new StokKarti(dr));
		}
	}

	// JSON'a cevrildiginde Durum (1 bulundu, 0 yok) ve Data (satirlari) tasir
	public class CariKart : IMasterKod
	{
		public string Firma { get; set; }
		public long ID, Depo;
		public string CariKod, CariAdi;
		public int CariTipi, OdemeGunu, Durum;
		public DataTable Data;

		/// <summary>
		/// For an unknown id, the row constructor gets null and returns with Durum 0, the DataTable
		/// constructor stores the empty table in Data, and then Firma is set from the argument.
		/// </summary>
		public CariKart(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, string dil)
			: this(MsSqlConn.Sorgu(scn, trn, "SELECT * FROM CariKart WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id))
		{
			Firma = firma;
		}

		/// <summary>
		/// Searches by tax number across all firms, so Firma comes from the found row and stays
		/// null when none matches; with several matches the first one is used, but all of them are
		/// kept in Data.
		/// </summary>
		public CariKart(SqlConnection scn, SqlTransaction trn, string vergiNo, bool merkez, string dil)
			: this(MsSqlConn.Sorgu(scn, trn, "SELECT * FROM CariKart WHERE VergiNo = " + MsSqlConn.Metin(vergiNo)))
		{
		}

		/// <summary>
		/// FirstOrDefault gives null for an empty table, and the row constructor runs before Data
		/// is assigned.
		/// </summary>
		private CariKart(DataTable dat)
			: this(dat.Select().FirstOrDefault())
		{
			Data = dat;
		}

		public CariKart(DataRow dr)
		{
			if(dr == null) return;
			Durum = 1;
			Firma = dr["Firma"].ToString();
			ID = Convert.ToInt64(dr["ID"]);
			CariKod = dr["CariKod"].ToString();
			CariAdi = dr["CariAdi"].ToString();
			CariTipi = Convert.ToInt32(dr["CariTipi"]);
			OdemeGunu = Convert.ToInt32(dr["OdemeGunu"]);
			// In the API tests, a CariKart with Depo 3 goes with the Magaza row whose ID is 3.
			Depo = Convert.ToInt64(dr["Depo"]);
		}
	}

	public class CariKartList : List<CariKart>
	{
		public CariKartList(SqlConnection scn, SqlTransaction trn, string firma)
		{
			// These objects are built straight from rows, so they have Durum 1 but Data null.
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM CariKart WHERE Firma = " + MsSqlConn.Metin(firma)).Rows) Add(new CariKart(dr));
		}
	}

	public class Masraf : IMasterKod
	{
		public string Firma { get; set; }
		public long ID;
		public string Aciklama;

		public Masraf(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, string dil)
			: this(MsSqlConn.Kayit(scn, trn, "SELECT * FROM Masraf WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id))
		{
			Firma = firma;
		}

		public Masraf(DataRow dr)
		{
			if(dr == null) return;
			Firma = dr["Firma"].ToString();
			ID = Convert.ToInt64(dr["ID"]);
			Aciklama = dr["Aciklama"].ToString();
		}
	}

	public class MasrafList : List<Masraf>
	{
		public MasrafList(SqlConnection scn, SqlTransaction trn, string firma)
		{
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM Masraf WHERE Firma = " + MsSqlConn.Metin(firma)).Rows) Add(new Masraf(dr));
		}
	}

	public class MasrafDepo
	{
		public long ID, Masraf;
		public string MasrafDepoKod;

		public MasrafDepo(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, string dil)
		{
			// Unlike the other lookups, this one keeps no Firma, and ID is set only when the row
			// exists, so a missing row reads as ID 0.
			DataRow dr = MsSqlConn.Kayit(scn, trn, "SELECT * FROM MasrafDepo WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id);
			if(dr == null) return;
			ID = id;
			Masraf = Convert.ToInt64(dr["Masraf"]);
			MasrafDepoKod = dr["MasrafDepoKod"].ToString();
		}
	}

	public class POSTanim : IMasterKod
	{
		public string Firma { get; set; }
		public long ID;

		public POSTanim(SqlConnection scn, SqlTransaction trn, string firma, long id, bool merkez, string dil)
			: this(MsSqlConn.Kayit(scn, trn, "SELECT * FROM POSTanim WHERE Firma = " + MsSqlConn.Metin(firma) + " AND ID = " + id))
		{
			Firma = firma;
		}

		public POSTanim(DataRow dr)
		{
			if(dr == null) return;
			Firma = dr["Firma"].ToString();
			ID = Convert.ToInt64(dr["ID"]);
		}
	}

	public class POSTanimList : List<POSTanim>
	{
		public POSTanimList(SqlConnection scn, SqlTransaction trn, string firma, bool merkez)
		{
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM POSTanim WHERE Firma = " + MsSqlConn.Metin(firma)).Rows) Add(new POSTanim(dr));
		}
	}

	// JSON'a cevrildiginde Durum (1 bulundu, 0 yok) ve Data (satirlari) tasir
	public class Magaza
	{
		public string MagazaKod;
		public int Durum;
		public DataTable Data;

		public Magaza(SqlConnection scn, SqlTransaction trn, long id, bool merkez, string dil)
		{
			// Looked up by ID alone, without a Firma condition; MagazaKod comes from the first row
			// and stays null when nothing is found.
			Data = MsSqlConn.Sorgu(scn, trn, "SELECT * FROM Magaza WHERE ID = " + id);
			Durum = (Data.Rows.Count > 0) ? 1 : 0;
			if(Durum == 1) MagazaKod = Data.Rows[0]["MagazaKod"].ToString();
		}
	}

	public class IslemKalem
	{
		public string Firma, Kod, StkBirim, Aciklama;
		public int Grup;
		public long CariID, MasrafDepo;
		public double Tutar, Miktar;
	}

	public class IslemKalemList : List<IslemKalem>
	{
	}

	// POS islemi (IslemID) ve kalemleri
	public class IslemKalemTablo
	{
		public string Firma, Referans, EvrakNo, Saat, Aciklama;
		public long IslemID, POSID;
		public int Tipi, GrupID, RefPBCins;
		public short Multiplier;
		public bool Kopuz, Merkez;
		public DateTime Tarih;
		public double RefPBKur;
		public IslemKalemList Kalemler = new IslemKalemList();

		/// <summary>
		/// Firma and IslemID must be set first. Header fields are overwritten only when the header
		/// row exists and otherwise keep earlier values. Kalemler is always cleared and refilled,
		/// so repeated calls do not duplicate lines.
		/// </summary>
		public void LoadData(SqlConnection scn, SqlTransaction trn)
		{
			string strSart = " WHERE Firma = " + MsSqlConn.Metin(Firma) + " AND IslemID = " + IslemID;
			DataRow dr = MsSqlConn.Kayit(scn, trn, "SELECT * FROM IslemKalemTablo" + strSart);
			if(dr != null)
			{
				Tipi = Convert.ToInt32(dr["Tipi"]);
				// Convert.ToInt16 throws OverflowException for a stored value outside
				// -32768..32767.
				Multiplier = Convert.ToInt16(dr["Multiplier"]);
				Tarih = Convert.ToDateTime(dr["Tarih"]);
				Kopuz = Convert.ToBoolean(dr["Kopuz"]);
				Merkez = Convert.ToBoolean(dr["Merkez"]);
				Referans = dr["Referans"].ToString();
				EvrakNo = dr["EvrakNo"].ToString();
				Saat = dr["Saat"].ToString();
				GrupID = Convert.ToInt32(dr["GrupID"]);
				POSID = Convert.ToInt64(dr["POSID"]);
				Aciklama = dr["Aciklama"].ToString();
				RefPBCins = Convert.ToInt32(dr["RefPBCins"]);
				RefPBKur = Convert.ToDouble(dr["RefPBKur"]);
			}
			Kalemler.Clear();
			foreach(DataRow drk in MsSqlConn.Sorgu(scn, trn, "SELECT * FROM IslemKalem" + strSart).Rows)
			{
				// Each line takes Firma from this object, not from its own row.
				Kalemler.Add(new IslemKalem()
					{
						Firma = Firma
						, Grup = Convert.ToInt32(drk["Grup"])
						, Kod = drk["Kod"].ToString()
						, CariID = Convert.ToInt64(drk["CariID"])
						, MasrafDepo = Convert.ToInt64(drk["MasrafDepo"])
						, Tutar = Convert.ToDouble(drk["Tutar"])
						, StkBirim = drk["StkBirim"].ToString()
						, Miktar = Convert.ToDouble(drk["Miktar"])
						, Aciklama = drk["Aciklama"].ToString()
					});
			}
		}
	}

	public class Parametre
	{
		public string Deger;

		public Parametre(SqlConnection scn, SqlTransaction trn, string firma, string grup, string kod, string altKod, string varsayilan, string dil)
		{
			DataRow dr = MsSqlConn.Kayit(scn, trn, "SELECT Deger FROM Parametre WHERE Firma = " + MsSqlConn.Metin(firma) + " AND Grup = " + MsSqlConn.Metin(grup) + " AND Kod = " + MsSqlConn.Metin(kod) + " AND AltKod = " + MsSqlConn.Metin(altKod));
			// A missing row gives varsayilan, while a row whose Deger is NULL gives an empty
			// string, since DBNull converts to "".
			Deger = (dr == null) ? varsayilan : dr["Deger"].ToString();
		}
	}

	// Siparis olaylarinin JSON sablonlari (FIRMAKODU ve DEPOKODU yer tutuculari ile)
	public class EntegrasyonSablonList
	{
		private DataTable m_datSablon;

		public EntegrasyonSablonList(SqlConnection scn, SqlTransaction trn, string firma)
		{
			// All templates of the firm are read once here, and Orders then searches this table in
			// memory.
			m_datSablon = MsSqlConn.Sorgu(scn, trn, "SELECT Olay, Sablon FROM EntegrasyonSablon WHERE Firma = " + MsSqlConn.Metin(firma));
		}

		public string Orders(string eventType)
		{
			// Returns the first template whose Olay equals eventType exactly and case-sensitively:
			// 'orderApproved' matches, but 'OrderApproved' gives an empty string, as does an event
			// without a template.
			return m_datSablon.Select().Where(dr => dr["Olay"].ToString() == eventType).Select(dr => dr["Sablon"].ToString()).FirstOrDefault() ?? "";
		}
	}
}
