/*
 * Holds the per-KIOSK integration state that Entegre reads and updates: connection string,
 * definition, user, period and busy flag. SonEntegrasyonZamani starts at construction time, so a
 * positive period must first elapse after each Yenile.
 */
using System;
using System.Data.SqlClient;
//
using pumaKIOSK_DB;
using pumaMerkez;

namespace pumaKIOSKService
{
	public class KIOSKEntegrasyonData
	{
		public bool Mesgul { get; set; }
		public string DB { get; set; }
		public string ConStr { get; set; }
		public pumaKIOSK_DB.Tanim KIOSK { get; set; }
		public pumaKIOSK_DB.Kullanici Kullanici { get; set; }
		public int PeriyodDakika { get; set; }
		public DateTime SonEntegrasyonZamani { get; set; } 

		public KIOSKEntegrasyonData(string db, string constr, pumaKIOSK_DB.Tanim kiosk, pumaKIOSK_DB.Kullanici kullanici, int periyoddakika)
		{
			DB = db;
			ConStr = constr;
			KIOSK = kiosk;
			Kullanici = kullanici;
			PeriyodDakika = periyoddakika;
			SonEntegrasyonZamani = DateTime.Now;
		}
	}
}
