/*
 * Runs KIOSKEntegrasyon.Kontrol on per-test databases and checks the queue rows afterwards.
 * Pending CariKart and Tahsilat rows should succeed with a positive ServerID. A Tahsilat with a
 * single line should fail with a message, and an Entegrasyon row should be logged in
 * EntegrasyonServisi. An unreachable URL should give HATA, and a failed run should not block the
 * next one. A period of 30 should keep a row pending until the clock is 31 minutes ahead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using pumaEntegrasyon;
using pumaGenel;
using pumaKIOSKService;
using pumaSistem;

public class EntegrasyonTests
{
	// db: KIOSK veritabani, db + "M": KIOSK tablosunu tutan merkez
	static KIOSKEntegrasyon Kur(string db, int periyod)
	{
		Ortam.Baslat();
		// Kiosk K gets group 1, unit 2 and the given period; EntegrasyonKey carries the target
		// database's login, encrypted with CryptoString.
		Ortam.Sql(db + "M", "INSERT INTO KIOSK VALUES ('K', 'U1', 'Ali', 'Veli', '127.0.0.1', '" + db + "', '" + CryptoString.EncryptString("User ID=sa;Password=puma") + "', 1, 2, " + periyod + ")");
		return new KIOSKEntegrasyon(new SqlConnection(Ortam.Baglanti(db + "M")), null);
	}

	static void Kuyruk(string db, long id, KOD kod, long master)
	{
		// Baglanti gets the enum name, and EntegrasyonKalem repeats the row ID.
		Ortam.Sql(db, "INSERT INTO Kalem (ID, Firma, Kod, Baglanti, MasterID, TabloKod, Entegrasyon, EntegrasyonKalem) VALUES (" + id + ", 'K', " + (int)kod + ", '" + kod + "', " + master + ", 'T', 'Bekci', " + id + ")");
	}

	static void Tahsilat(string db, long islem, string kod)
	{
		// Firma here is the database name, not 'K'.
		Ortam.Sql(db, "INSERT INTO IslemKalem (Firma, IslemID, Grup, Kod, CariID, MasrafDepo, Tutar, StkBirim, Miktar, Aciklama) VALUES ('" + db + "', " + islem + ", 2, '" + kod + "', 1, 1, 50, '', 1, '')");
	}

	static DataRow Satir(string db, long id)
	{
		return Ortam.Sql(db, "SELECT * FROM Kalem WHERE ID = " + id).Rows[0];
	}

	[Fact]
	public void Bekleyen_cari_ve_tahsilat_sunucuya_gider_ve_basari_ile_doner()
	{
		KIOSKEntegrasyon ent = Kur("ent1", 0);
		Kuyruk("ent1", 1, KOD.CariKart, 1);
		Kuyruk("ent1", 2, KOD.Tahsilat, 10);
		// Two lines for transaction 10, the minimum that the one-line case in the next test falls
		// short of.
		Tahsilat("ent1", 10, "");
		Tahsilat("ent1", 10, "NAKIT");
		ent.Kontrol();
		foreach(long id in new long[] { 1, 2 })
		{
			Assert.Equal(Evrak.BASARI, Convert.ToInt32(Satir("ent1", id)["Sonuc"]));
			Assert.True(Convert.ToInt64(Satir("ent1", id)["ServerID"]) > 0);
		}
	}

	[Fact]
	public void Tek_kalemli_tahsilat_kapali_sunucu_entegrasyon_kaydi_ve_periyot()
	{
		KIOSKEntegrasyon ent = Kur("ent2", 0);
		Kuyruk("ent2", 1, KOD.Tahsilat, 20);
		Tahsilat("ent2", 20, "");
		Kuyruk("ent2", 2, KOD.Entegrasyon, 0);
		ent.Kontrol();
		Assert.Equal(Evrak.HATA, Convert.ToInt32(Satir("ent2", 1)["Sonuc"]));
		Assert.Contains("Tahsilat en az iki kalemden", Satir("ent2", 1)["SonucText"].ToString());
		// Gonderen should be the ID of queue row 2, the Entegrasyon row.
		Assert.Equal(2L, Ortam.Sql("ent2", "SELECT Gonderen FROM EntegrasyonServisi WHERE Entegrasyon = 'Bekci'").Rows[0][0]);

		// Points sending at port 1 on the local host, which the test expects to fail and so leave
		// the next row as HATA.
		Ortam.Sql("ent2", "INSERT INTO Ayar VALUES ('K', 'KIOSK', 'URL', 'http://127.0.0.1:1/')");
		Kuyruk("ent2", 3, KOD.CariKart, 1);
		ent.Kontrol();
		Assert.Equal(Evrak.HATA, Convert.ToInt32(Satir("ent2", 3)["Sonuc"]));

		// okunamayan liste KIOSK'u mesgul birakmaz
		ent = Kur("ent4", 0);
		Kuyruk("ent4", 1, KOD.CariKart, 1);
		Ortam.Sql("ent4", "ALTER TABLE StokDepo RENAME TO StokDepoEski");
		ent.Kontrol();
		Ortam.Sql("ent4", "ALTER TABLE StokDepoEski RENAME TO StokDepo");
		ent.Kontrol();
		Assert.Equal(Evrak.BASARI, Convert.ToInt32(Satir("ent4", 1)["Sonuc"]));

		ent = Kur("ent3", 30);
		Kuyruk("ent3", 1, KOD.CariKart, 1);
		ent.Kontrol();
		Assert.Equal(0, Convert.ToInt32(Satir("ent3", 1)["Durum"]));
		// Moves the service clock 31 minutes ahead, past the period of 30; the finally block
		// restores it for other tests.
		SystemTime.Simdi = () => DateTime.Now.AddMinutes(31);
		try
		{
			ent.Kontrol();
		}
		finally
		{
			SystemTime.Simdi = () => DateTime.Now;
		}
		Assert.Equal(Evrak.BASARI, Convert.ToInt32(Satir("ent3", 1)["Sonuc"]));
	}
}
