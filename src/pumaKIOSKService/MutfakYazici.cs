/*
 * Collects kitchen-printer lines per table and stock code in a DataTable and renders them as plain
 * text. KalemEkle adds a new row or updates the matching one, converting text to ASCII letters
 * with StringEN and formatting the quantity by a stock parameter. Yazdir then concatenates one
 * block per row.
 */
using System;
using System.Data;
using System.Data.SqlClient;
//
using pumaKIOSK_DB ;
using pumaSistem ;

namespace pumaKIOSKService
{
	public class MutfakYazici
	{
		private DataTable m_datKalem;
        public string KullaniciAdi;
		public MutfakYazici()
		{
			this.KalemTablo();
		}

		private void KalemTablo()
		{
			m_datKalem = new DataTable("MutfakYazici");
			m_datKalem.Columns.Add("MasaNo", typeof(int));
			m_datKalem.Columns.Add("Stok", typeof(string));
			m_datKalem.Columns.Add("Ýptal", typeof(bool));
			// Stored as formatted text so the decimal count follows the stock parameter.
			m_datKalem.Columns.Add("Miktar", typeof(string)); // ondalýk checkbox varsa 3 digit
			m_datKalem.Columns.Add("Birim", typeof(string));
			m_datKalem.Columns.Add("Aciklama", typeof(string));
		}

        private int PrmStk_MiktarOndalikGetir(SqlConnection scn, SqlTransaction trn, string Firma, string Birim, int Varsayilan)
        {
            pumaKIOSK_DB.Parametre PrmStk_MiktarOndalik = new pumaKIOSK_DB.Parametre(scn, trn, Firma, "Stok", "MiktarOndalik", Birim, "0", "");
            // Returns 2 only when the parameter value is "1", otherwise the caller's default.
            // KalemEkle passes 0, so a quantity of 3 prints with two decimals or with none.
            return (PrmStk_MiktarOndalik.Deger == "1") ? 2 : Varsayilan;
        }

		// ingilizce karakterleri ayarlamak için
		private string StringEN(string metin)
		{
			metin = metin.Replace("ý", "i");
			metin = metin.Replace("Ý", "I");
            metin = metin.Replace("ţ", "s");
            metin = metin.Replace("Ţ", "S");
            metin = metin.Replace("ö", "o");
            metin = metin.Replace("Ö", "O");
            metin = metin.Replace("ü", "u");
            metin = metin.Replace("Ü", "U");
            metin = metin.Replace("ç", "c");
            metin = metin.Replace("Ç", "C");
            metin = metin.Replace("đ", "g");
            metin = metin.Replace("Đ", "G");
            return metin;
        }

		// Zaten varsa onun yerine iptal olacaktýr.
		private DataRow KalemBul(int masano, IslemKalem kalem)
		{
            // The stock code is converted and single quotes are doubled exactly as on insert, so a
            // lookup matches the stored form. Only the first match is used.
            DataRow[] rows = m_datKalem.Select("MasaNo = " + masano + " AND Stok = '" + this.StringEN(kalem.Kod).Replace("'", "''") + "'", "MasaNo ASC");
			if(rows.Length > 0) return rows[0];
            return null;
		}

		public void KalemEkle(SqlConnection scn, SqlTransaction trn, int masano, IslemKalem kalem, bool iptal)
		{
			DataRow row = this.KalemBul(masano, kalem);
			if(row == null)
			{
				// Miktar OndalikHane kontrolü
                int intMOnd = this.PrmStk_MiktarOndalikGetir(scn, trn, kalem.Firma, kalem.StkBirim, 0);
                // Ekle
				m_datKalem.Rows.Add(new object[]{
					masano
					, StringEN(kalem.Kod)
					, iptal
					, kalem.Miktar.ToString("N"+intMOnd)
					, StringEN(kalem.StkBirim)
					, StringEN(kalem.Aciklama)
				});
			}
			else
			{
				// An item already listed for the same table gets its cancel flag and quantity
				// replaced instead of a second row.
				row["Ýptal"] = iptal;
                row["Miktar"] = kalem.Miktar;
			}
		}

		public string Yazdir()
		{
			string strData = "";
			foreach(DataRow dr in m_datKalem.Rows)
			{
				// Rows removed from the table are skipped so they are not printed.
				if(dr.RowState == DataRowState.Deleted) continue;
				strData += this.SatirYaz(dr) + Environment.NewLine;
			}
			return strData;
		}

		private string SatirYaz(DataRow dr)
		{
			return 
				"Masa No : " + dr["MasaNo"] + Environment.NewLine
				+ "Ýptal   : " + ((bool)dr["Ýptal"] ? "Evet" : "Hayýr") + Environment.NewLine
				+ "Stok    : " + dr["Stok"] + Environment.NewLine + "           Miktar  : " + dr["Miktar"] + Environment.NewLine + "           Birimi  : " + dr["Birim"] + Environment.NewLine
				+ "Aiklama : " + dr["Aciklama"] + Environment.NewLine
                + "------------------------------------------" + Environment.NewLine
                + "------------------------------------------" + Environment.NewLine
				;
		}
    }
}
