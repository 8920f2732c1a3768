/*
 * Sends semicolon-separated API requests to the running service through Ortam and checks replies
 * and pumaKIOSK tables. An order above its rows' total should become a numbered POS document with
 * a discount row, and a templated event should be filled from the customer found by tax number. An
 * offline order should be kept in memory and in Arsiv. A rejected order should raise IOException
 * on the client and store nothing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using pumaKIOSKService;

public class ApiTests
{
	/// <summary>
	/// Every successful reply starts with this literal prefix.
	/// </summary>
	const string Tamam = "@$!#:>:::<;";

	static string Api(string tip, string ft2, string online, string data)
	{
		// S1, F1 and A are the SF, FT and SR of the tests' FTSerisi row; callers URL-escape order
		// JSON themselves.
		return Ortam.Gonder("API;" + tip + ";S1;F1;" + ft2 + ";x;A;" + online + ";" + data);
	}

	[Fact]
	public void Fark_olan_siparis_seri_numarasiyla_POS_belgesi_olur_ve_indirim_kalemi_alir()
	{
		// Range 500-599 with no document in it yet, so the first number should be 500.
		Ortam.Sql("pumaKIOSK", "DELETE FROM FTSerisi; INSERT INTO FTSerisi VALUES ('S1', 'F1', 'A', 'Seri A', 500, 599)");
		// grand_total 120 against a row total of 100 (tax_excluded_amount, not multiplied by
		// quantity 2) is expected to give a discount row of 20.
		string cevap = Api("FT", "F2", "1", Uri.EscapeDataString("{\"status\":\"TRUE\",\"event_type\":\"orderCreate\",\"grand_total\":120,\"order_rows\":[{\"product_sku\":\"KFT\",\"currency\":\"TRY\",\"quantity\":2,\"tax_excluded_amount\":100}]}"));
		Assert.StartsWith(Tamam, cevap);
		Assert.Contains("\"EvrakNo\":500", cevap);
		// Escaped twice because the order JSON sits as a string in the Data column of the
		// JSON-encoded result table; 20 shows as 20.0 because it is a double.
		Assert.Contains("\\\"product_sku\\\":\\\"indirim\\\",\\\"product_name\\\":\\\"indirim\\\"", cevap);
		Assert.Contains("\\\"tax_excluded_amount\\\":20.0", cevap);
	}

	[Fact]
	public void Sablonlu_olay_vergi_numarasindaki_carinin_ve_magazasinin_kodlarini_alir()
	{
		Ortam.Sql("pumaKIOSK", "INSERT INTO CariKart (Firma, ID, CariKod, CariAdi, CariTipi, OdemeGunu, Depo, VergiNo) VALUES ('F', 1, 'C001', 'Cari', 1, 0, 3, '1234567890');"
			+ "INSERT INTO Magaza VALUES (3, 'M03'); INSERT INTO EntegrasyonSablon VALUES ('', 'orderApproved', '{\"firma\":\"FIRMAKODU\",\"depo\":\"DEPOKODU\",\"special_instructions\":\"\",\"vendor_tax_address\":{\"city\":\"\",\"street\":\"Moda\"},\"delivery\":{\"coordinates\":{\"latitude\":0}}}')");
		string cevap = Api("SIP", "F3", "1", Uri.EscapeDataString("{\"status\":\"TRUE\",\"event_type\":\"orderApproved\",\"vendor_tax_id\":\"1234567890\",\"special_instructions\":\"Masa 7\",\"delivery\":{\"address\":\"Moda Cad. 5 / Kadikoy\",\"coordinates\":{\"latitude\":40.5,\"longitude\":29.0}}}"));
		Assert.StartsWith(Tamam, cevap);
		// Expected: FIRMAKODU becomes CariKod C001, DEPOKODU becomes MagazaKod M03, and city takes
		// the text after ' / ' in the delivery address. street is kept, and only latitude survives
		// because the template lists only that field.
		Assert.Contains("{\\\"firma\\\":\\\"C001\\\",\\\"depo\\\":\\\"M03\\\",\\\"special_instructions\\\":\\\"Masa 7\\\",\\\"vendor_tax_address\\\":{\\\"city\\\":\\\"Kadikoy\\\",\\\"street\\\":\\\"Moda\\\"},\\\"delivery\\\":{\\\"coordinates\\\":{\\\"latitude\\\":40.5}}}", cevap);
	}

	[Fact]
	public void Cevrimdisi_siparis_saklanir_hatali_siparis_belge_olmaz()
	{
		// arsiv kaydi olmadan baslayan servis de cevrimdisi siparisi saklar
		Ortam.Sql("pumaKIOSK", "UPDATE Arsiv SET Kod = 'YEDEK' WHERE Tip = 'MUTFAKPRINTER' AND Kod = ''");
		Program.datMOC = null;
		Ortam.Yeniden();
		Ortam.Sql("pumaKIOSK", "UPDATE Arsiv SET Kod = '' WHERE Tip = 'MUTFAKPRINTER' AND Kod = 'YEDEK'");
		Assert.StartsWith(Tamam + "[{\"EvrakNo\":", Api("JSON", "OFF1", "", "{\"a\":1}"));
		Assert.Equal(1, Program.datMOC.Rows.Count);
		Assert.Equal("OFF1", Program.datMOC.Rows[0]["FT2"]);
		Assert.Single(Ortam.Sql("pumaKIOSK", "SELECT * FROM Arsiv WHERE Tip = 'MUTFAKPRINTER' AND Kod = 'OFF1'").Rows);

		int intBelge = Ortam.Sql("pumaKIOSK", "SELECT * FROM POSBelge").Rows.Count;
		// An order with status FALSE is refused: no POS document is added, and the day's log
		// records the error.
		Assert.ThrowsAny<IOException>(() => Api("FT", "F4", "1", Uri.EscapeDataString("{\"status\":\"FALSE\",\"event_type\":\"orderCreate\"}")));
		Assert.Equal(intBelge, Ortam.Sql("pumaKIOSK", "SELECT * FROM POSBelge").Rows.Count);
		Assert.Contains("Gelen Data Hatal", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"log\" + DateTime.Now.ToShortDateString() + ".txt"));

		// seri araligi dolunca numara verilmez
		Ortam.Sql("pumaKIOSK", "DELETE FROM FTSerisi; INSERT INTO FTSerisi VALUES ('S1', 'F1', 'A', 'Seri A', 700, 700)");
		// Range 700-700: the first order takes 700, and the second would need 701, so it is
		// refused.
		string strSiparis = Uri.EscapeDataString("{\"status\":\"TRUE\",\"event_type\":\"orderCreate\",\"grand_total\":0,\"order_rows\":[]}");
		Assert.Contains("\"EvrakNo\":700", Api("FT", "F5", "1", strSiparis));
		Assert.ThrowsAny<IOException>(() => Api("FT", "F6", "1", strSiparis));
		Assert.Empty(Ortam.Sql("pumaKIOSK", "SELECT * FROM POSBelge WHERE EvrakNo > 700 AND EvrakNo < 800").Rows);
	}
}
