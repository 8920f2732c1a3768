/*
 * Checks that the started service accepts connections and exposes the expected column layout for
 * its offline order table. Also exercises the dotted-path JSON update helper on plain values,
 * object nodes and missing paths.
 */
using System.Linq;
using Xunit;
using pumaKIOSKService;
using pumaSistem;

public class ServisTests
{
	[Fact]
	public void Servis_4234_portunu_dinler_ve_cevrimdisi_siparis_tablosunu_arsivden_yukler()
	{
		Ortam.Baslat();
		Assert.True(Ortam.Acik());
		// Column order matters as well as the names.
		Assert.Equal(new[] { "IB", "KB", "SF", "FT", "FT2", "SR", "DATA", "MOC", "PAYMENT_TYPE", "POST_DATE", "YLDZ" }, Program.datMOC.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
	}

	[Fact]
	public void JsonTreeUpdate_duz_deger_nesne_dugum_ve_eksik_yol()
	{
		string json = "{\"a\":{\"b\":1,\"city\":\"x\",\"z\":2},\"ad\":\"eski\"}";
		Assert.Equal("{\"a\":{\"b\":5,\"city\":\"x\",\"z\":2},\"ad\":\"eski\"}", JSON.JsonTreeUpdate(json, "a.b", 5, false));
		var kaynak = new { city = "Kadikoy", ad = "yeni", b = 7 };
		// For an object node, only source properties whose names already exist under "a" (b, city)
		// overwrite. The source's "ad" is ignored there.
		Assert.Equal("{\"a\":{\"b\":7,\"city\":\"Kadikoy\",\"z\":2},\"ad\":\"eski\"}", JSON.JsonTreeUpdate(json, "a", kaynak, false));
		// For a plain value, the source property with the same name as the target is used.
		Assert.Equal("{\"a\":{\"b\":1,\"city\":\"x\",\"z\":2},\"ad\":\"yeni\"}", JSON.JsonTreeUpdate(json, "ad", kaynak, false));
		// With the last argument false, a missing path leaves the JSON unchanged. With true, the
		// path is created.
		Assert.Equal(json, JSON.JsonTreeUpdate(json, "c.d", 3, false));
		Assert.Equal("{\"a\":{\"b\":1,\"city\":\"x\",\"z\":2},\"ad\":\"eski\",\"c\":{\"d\":3}}", JSON.JsonTreeUpdate(json, "c.d", 3, true));
	}
}
