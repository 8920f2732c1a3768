/*
 * Tests for the kitchen-slip command, which seed order line rows into the pumaKIOSK database and
 * then send a semicolon-separated MUTFAK command to the running service over TCP. Each reply is
 * checked for the leading success or failure marker and for the per-stock blocks of the printed
 * slip.
 */
using System.Text.RegularExpressions;
using Xunit;

public class MutfakTests
{
	/// <summary>
	/// Expected reply prefixes: success before slip text, failure for a malformed command.
	/// </summary>
	const string Tamam = "@$!#:>:::<;", Hata = "@$!#:>;;;<;";

	static void Kalem(long islem, string kod, string birim, double miktar)
	{
		// Quantity uses invariant culture so the SQL literal keeps a dot decimal separator, e.g.
		// 1.5, whatever the machine's culture.
		Ortam.Sql("pumaKIOSK", "INSERT INTO IslemKalem (Firma, IslemID, Grup, Kod, CariID, MasrafDepo, Tutar, StkBirim, Miktar, Aciklama) VALUES ('M', " + islem + ", 1, '" + kod + "', 0, 0, 10, '" + birim + "', " + miktar.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 'Acili')");
	}

	[Fact]
	public void Islemin_kalemleri_masa_fisi_olarak_doner()
	{
		Kalem(100, "Köfte", "AD", 2);
		Kalem(100, "Çorba", "AD", 3);
		string fis = Ortam.Gonder("MUTFAK;M;100;12;0");
		Assert.StartsWith(Tamam + "Masa No : 12", fis);
		// Turkish letters in stock codes appear transliterated on the slip, as in Köfte to Kofte.
		// Newlines are normalized before matching.
		Assert.Contains("Stok    : Kofte\r\n           Miktar  : 2\r\n", fis.Replace(System.Environment.NewLine, "\r\n"));
		Assert.Contains("Stok    : Corba\r\n           Miktar  : 3\r\n", fis.Replace(System.Environment.NewLine, "\r\n"));
	}

	[Fact]
	public void Ayni_stok_tek_kalem_ondalik_parametresi_ve_eksik_komut()
	{
		Kalem(101, "Köfte", "AD", 1);
		Kalem(101, "Köfte", "AD", 4);
		string fis = Ortam.Gonder("MUTFAK;M;101;5;1");
		// Two rows with the same stock give one block, and the expected quantity is 4, not the sum
		// 5.
		Assert.Single(Regex.Matches(fis, "Stok    : Kofte"));
		Assert.Contains("Miktar  : 4", fis);
		Assert.Contains("Evet", fis);

		Ortam.Sql("pumaKIOSK", "INSERT INTO Parametre VALUES ('M', 'Stok', 'MiktarOndalik', 'KG', '1')");
		Kalem(102, "Peynir", "KG", 1.5);
		Assert.Contains("Miktar  : " + 1.5.ToString("N2"), Ortam.Gonder("MUTFAK;M;102;5;0"));

		Assert.Equal(Hata, Ortam.Gonder("MUTFAK;M;102"));
	}
}
