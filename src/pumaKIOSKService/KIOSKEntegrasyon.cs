/*
 * Pushes pending records from each configured KIOSK database to a remote integration service.
 * Yenile builds one KIOSKEntegrasyonData per KIOSK row that has an integration address, keyed by
 * EntegrasyonKod. Kontrol walks that map and calls Entegre until one entry actually runs. Entegre
 * opens that entry's own connection and loads the Package of pending Kalemler. For each Kalem it
 * loads the matching record by Kod, sends the Evrak through the Servis built by Servis, and writes
 * the outcome back with Dondur. The Mesgul flag on each entry and m_blnKontrol on the instance
 * keep overlapping timer ticks from running the same work twice.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
//
using pumaEntegrasyon;
using pumaGenel;
using pumaKIOSK_DB;
using pumaMerkez;
using pumaSistem;


namespace pumaKIOSKService
{
	public class KIOSKEntegrasyon
	{
		/// <summary>
		/// Set while Kontrol is running so a second caller that arrives meanwhile returns at once
		/// instead of walking the map in parallel.
		/// </summary>
		private bool m_blnKontrol;
		/// <summary>
		/// Keyed by EntegrasyonKod, which is also used as the Initial Catalog and as the Firma
		/// stamped on outgoing records.
		/// </summary>
		private Dictionary<string, KIOSKEntegrasyonData> m_dicData; // KIOSK DB veritabanlarõ

		public KIOSKEntegrasyon(SqlConnection scn, SqlTransaction trn)
		{
			// Databaseleri bulur
			this.Yenile(scn, trn);
		}

		/// <summary>
		/// Discards the previous map and rebuilds it, so each entry's Mesgul flag and
		/// SonEntegrasyonZamani restart from their constructor values.
		/// </summary>
		public void Yenile(SqlConnection scn, SqlTransaction trn)
		{
			m_dicData = new Dictionary<string, KIOSKEntegrasyonData>();
			KIOSKList lstKIOSK = new KIOSKList(scn, trn);
			foreach (KIOSK item in lstKIOSK)
			{
				// A blank integration address means this KIOSK is not integrated and gets no
				// entry.
				if (item.EntegrasyonAdres.Trim() == "") continue; // entegrasyon yapýlmayacak

				// SqlExpress HostName ekliyoruz
				string strInstance = item.EntegrasyonAdres.Trim();
				// For SQLEXPRESS addresses, the text before the first colon is kept. Then
				// EntegrasyonKod and \SQLEXPRESS: are appended, followed by the text after the
				// colon. An address without a colon is used unchanged.
				if (strInstance.IndexOf("SQLEXPRESS", StringComparison.OrdinalIgnoreCase) != -1)
				{
					int intIndex = strInstance.IndexOf(":", StringComparison.OrdinalIgnoreCase);
					if (intIndex != -1)
					{
						string strBase = strInstance.Substring(0, intIndex);
						string strPort = strInstance.Substring(intIndex + 1);
						strInstance = strBase + item.EntegrasyonKod + @"\SQLEXPRESS:" + strPort;
					}
				}

				// Dictionary.Add throws on a duplicate EntegrasyonKod, which aborts the whole
				// rebuild. The decrypted key is appended as the remaining connection-string
				// settings after Data Source and Initial Catalog.
				m_dicData.Add(item.EntegrasyonKod, new KIOSKEntegrasyonData(
					item.EntegrasyonKod
					, String.Format("Data Source={0};Initial Catalog={1};{2}", strInstance, item.EntegrasyonKod, CryptoString.DecryptString(item.EntegrasyonKey))
					, new pumaKIOSK_DB.Tanim()
						{ 
							Firma = item.Firma
							, KIOSK = item.EntegrasyonGrup
							, POS = item.EntegrasyonBirim
							, Degerler = ""
							, Depo = 0 
						}
					, new pumaKIOSK_DB.Kullanici()
						{
							Firma = item.Firma
							, KIOSK = item.EntegrasyonGrup
							, POS = item.EntegrasyonBirim
							, Kod = item.Kod
							, Adi = item.Adi
							, Soyadi = item.Soyadi
							, Yetki = 99
							, Sifre = ""
						}
					, item.EntegrasyonPeriyod
					));
			}
		}

		public void Kontrol()
		{
			// Re-entry guard. The flag is cleared in finally, so an exception never leaves it
			// stuck at true.
			if (m_blnKontrol) return;
			try
			{
				m_blnKontrol = true;
				foreach (KeyValuePair<string, KIOSKEntegrasyonData> item in m_dicData)
				{
					// Stops at the first entry that really integrated, so at most one KIOSK is
					// processed per call. Entries that are busy, not yet due, unreachable or empty
					// return false and let the loop go on.
					if (this.Entegre(item)) break;
				}
			}
			catch (Exception ex)
			{
				// Entegre rethrows setup failures. They land here, are logged, and end this pass
				// over the map.
				Program.Log("Entegrasyon.Log", ex);
			}
			finally
			{
				m_blnKontrol = false;
			}
		}

		public bool Entegre(KeyValuePair<string, KIOSKEntegrasyonData> item)
		{
			// Another caller is already integrating this entry.
			if (item.Value.Mesgul) return false;

			// Periyoda Önemlilik Sýrasý yazalým. KIOSK Web ekranýndan özel (manuel) API çaðrýldýđýnda 
			// PeriyodZamaný değeri 0 gelecektir. Bu durumda 0 Bilgi Önemlilik_Sirasý kayýtlarýný geçirecektir.
			int derinlik = (item.Value.PeriyodDakika > 0) ? 3 : 0;
			if (item.Value.PeriyodDakika % 3 != 0) derinlik = 1;
			if (item.Value.PeriyodDakika % 5 != 0) derinlik = 2;
			//
			if ((SystemTime.Now() - item.Value.SonEntegrasyonZamani).TotalMinutes < item.Value.PeriyodDakika && derinlik > 0) return false;

			// Mesgul must be cleared on every exit path below, or this entry would never run again
			// until Yenile rebuilds it.
			item.Value.Mesgul = true;
			System.Diagnostics.Debug.Print("Entegrasyon Başladý : " + item.Key);
			SqlConnection scn = new SqlConnection(item.Value.ConStr);
			try
			{
				scn.Open();
			}
			catch (Exception ex)
			{
				// An unreachable database is logged and skipped without updating
				// SonEntegrasyonZamani, so it is retried on the next call.
				Program.Log("Entegrasyon.Log", ex);
				item.Value.Mesgul = false;
				return false;
			}
			int intBasari = 0, intHata = 0, intBekleyen = 0;
			pumaEntegrasyon.Servis servis;
			pumaEntegrasyon.Package data;
			pumaKIOSK_DB.StokDepoList spdList;
			pumaKIOSK_DB.StokKartiList sstList;
			pumaKIOSK_DB.CariKartList ckdList;
			pumaKIOSK_DB.MasrafList mrfList;
			pumaKIOSK_DB.POSTanimList posList;
			try
			{
				servis = Servis(item.Value);
				data = new pumaEntegrasyon.Package(scn, null, item.Value.Kullanici, true, true);
				// With nothing pending the entry returns false and keeps its old
				// SonEntegrasyonZamani, so it is checked again on the next call.
				if (data.Kalemler.Count == 0)
				{
					scn.Close();
					scn.Dispose();
					item.Value.Mesgul = false;
					return false;
				}
				// These lists are loaded once per run for the entry's Firma and handed to the
				// per-Kod loaders below.
				spdList = new pumaKIOSK_DB.StokDepoList(scn, null, item.Value.KIOSK.Firma);
				sstList = new pumaKIOSK_DB.StokKartiList(scn, null, item.Value.KIOSK.Firma, "", "", "");
				ckdList = new pumaKIOSK_DB.CariKartList(scn, null, item.Value.KIOSK.Firma);
				mrfList = new pumaKIOSK_DB.MasrafList(scn, null, item.Value.KIOSK.Firma);
				posList = new pumaKIOSK_DB.POSTanimList(scn, null, item.Value.KIOSK.Firma, false);
			}
			catch
			{
				// Baglanti kapanir ve bu KIOSK bir sonraki kontrolde yeniden entegre edilir
				scn.Close();
				scn.Dispose();
				item.Value.Mesgul = false;
				// Rethrown after cleanup so Kontrol logs it and stops the current pass.
				throw;
			}
            foreach (pumaEntegrasyon.Kalem kalem in data.Kalemler)
			{

				System.Diagnostics.Debug.Print("Entegrasyon Baţladý : " + kalem.Baglanti);
				try
				{
                    // Bu kalemdeki ilgili tablolarýn form nesneleri
                    object obj = null;
					// BekciServisi falls through to the CariKart loader. Masraf and MasrafKarti
					// share one loader and differ only in the merkez flag. Tahsilat builds its
					// record from the operation lines instead.
					switch (kalem.Kod)
					{
						case KOD.StokDepo:
                            obj = this.Depo(scn, null, item.Key, spdList, kalem.Table.MasterID);
							break;
						case KOD.StokKarti:
							obj = this.Stok(scn, null, item.Key, sstList, kalem.Table.MasterID);
							break;
                        case KOD.BekciServisi:
						case KOD.CariKart:
							obj = this.Cari(scn, null, item.Key, ckdList, kalem.Table.MasterID);
							break;
                        case KOD.Masraf:
                            obj = this.Masraf(scn, null, item.Key, mrfList, kalem.Table.MasterID, false);
                            break;
                        case KOD.MasrafKarti:
                            obj = this.Masraf(scn, null, item.Key, mrfList,kalem.Table.MasterID, true);
                            break;
                        case KOD.POS:
                            obj = this.POS(scn, null, item.Key, posList, kalem.Table.MasterID);
                            break;
                        case KOD.Tahsilat:
							obj = this.Tahsilat(scn, null, item.Key, data.IslemKalemleri, kalem.Table.MasterID);
							break;
						default:
							System.Diagnostics.Debug.Print("Entegrasyon Dikkat Tablo Atlandý : " + kalem.Baglanti);
							break;
					}

					//Kayýt sunucuya ileti. Sunucudan da id'lerle birlikte geri dönüţ geldi ise Tabloya yaz
					kalem.Evrak.Firma = item.Key;
					if (obj != null)
					{
						IMasterKod imst = obj as IMasterKod;
						if (imst != null) imst.Firma = item.Key;
					}
					// Integration-service Kalemler are not sent anywhere. Instead an
					// EntegrasyonServisi record is created locally with ServerID 0, and it is not
					// counted in intBasari.
					if (kalem.Kod == KOD.Entegrasyon)
					{
						// Entegrasyon Servisi Çalýţmýţtýr
						pumaEntegrasyon.EntegrasyonServisi service = new pumaEntegrasyon.EntegrasyonServisi();
						service.Firma = item.Value.Kullanici.Firma;
						service.Kullanici = item.Value.Kullanici.Kod;
						service.Entegrasyon = kalem.Entegrasyon.Entegrasyon;
						service.Baslangic = kalem.Entegrasyon.Baslangic;
						service.Bitis = kalem.Entegrasyon.Bitis;
						service.Gonderen = data.Server = new pumaEntegrasyon.Eslesme(scn, null, kalem.Entegrasyon.Kalem);
						service.ServerID = kalem.Evrak.ServerID = 0; // Evrak yaratýlmadýđý için server id atanmadý
						service.Evrak = kalem.Evrak;
						service.Yarat(scn, null);
					}
					else
					{
						kalem.Evrak.ServerNotlar = StringTool.JoinClear(Environment.NewLine, new string[] { kalem.Evrak.ServerNotlar });
						// Sends the Evrak to the remote service, then saves the returned state
						// with Dondur before the success result is recorded.
						servis.Entegrasyon(kalem.Evrak);
						kalem.Evrak.Dondur(scn, null);
						//
						intBasari++;
						kalem.Evrak.Sonuc = pumaEntegrasyon.Evrak.BASARI;
						kalem.Evrak.SonucText += "Servis Baţarý :"
							+ Environment.NewLine + "KIOSK ID : " + item.Value.KIOSK.KIOSK
							+ Environment.NewLine + "POS ID  : " + item.Value.KIOSK.POS
							+ Environment.NewLine + "EVRAK ID  : " + kalem.Table.MasterID
							+ Environment.NewLine + "Firma : " + kalem.Table.Firma
							+ Environment.NewLine + "Kod  : " + kalem.Table.Kod;
					}
				}
				catch (Exception ex)
				{
					// A failure in one Kalem is logged under the entry's DB name and marked HATA,
					// and the loop continues with the next Kalem.
					Program.Log(item.Value.DB, ex);
					intHata++;
					kalem.Evrak.Sonuc = pumaEntegrasyon.Evrak.HATA;
					kalem.Evrak.SonucText += "Servis Hata :" + Environment.NewLine + ex.ToString();
				}
				kalem.Evrak.Firma = item.Value.KIOSK.Firma;
				kalem.Table.Firma = item.Value.KIOSK.Firma;
				//
				kalem.Evrak.Kalemler.Clear(); // artýrýlan kalem sonucu
				kalem.Evrak.Kalemler.Add(kalem);
				kalem.Evrak.Dondur(scn, null);
			}
			//
			scn.Close();
			scn.Dispose();
			//
			item.Value.SonEntegrasyonZamani = SystemTime.Now();
			item.Value.Mesgul = false;
			//
			return true;
		}

		/// <summary>
		/// The URL comes from the service config file unless the KIOSK database has a KIOSK/URL
		/// setting for the entry's Firma. In that case the first such setting wins. A separate
		/// short-lived connection is used, and any failure here propagates to Entegre's setup
		/// catch.
		/// </summary>
		private pumaEntegrasyon.Servis Servis(KIOSKEntegrasyonData data)
		{
			string strUrl = pumaSistem.AppConfig.ReadSetting(Program.strConfigFile, "URL");
			SqlConnection scn = new SqlConnection(data.ConStr);
			scn.Open();
			pumaSistem.Ayar ayar = new pumaSistem.Ayar(scn, null);
			ayar.LoadData(scn, null, data.KIOSK.Firma, "KIOSK", "URL");
			if (ayar.Ayarlar.Count > 0)
			{
				strUrl = ayar.Ayarlar[0].Deger;
			}
			scn.Close();
			scn.Dispose();
			return new pumaEntegrasyon.Servis(strUrl, data.Kullanici.Kod, data.Kullanici.Sifre); // Firma Yanlýţ deđildir.
		}

        /// <summary>
        /// Loads the depot record by id from the KIOSK database.
        /// </summary>
        private pumaKIOSK_DB.StokDepo Depo(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.StokDepoList liste, long id)
        {
            // Veri tabanýndaki depo bilgisi
            return new pumaKIOSK_DB.StokDepo(scn, null, firma, id, false, true, "");
		}

        private pumaKIOSK_DB.StokKarti Stok(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.StokKartiList liste, long id)
        {
            return new pumaKIOSK_DB.StokKarti(scn, null, firma, id, false, "");
		}

        private pumaKIOSK_DB.CariKart Cari(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.CariKartList liste, long id)
        {
            return new pumaKIOSK_DB.CariKart(scn, trn, firma, id, false, "");
		}

        /// <summary>
        /// merkez is true for MasrafKarti Kalemler and false for Masraf Kalemler.
        /// </summary>
        private pumaKIOSK_DB.Masraf Masraf(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.MasrafList liste, long id, bool merkez)
        {
            return new pumaKIOSK_DB.Masraf(scn, null, firma, id, merkez, "");
        }

        private pumaKIOSK_DB.POSTanim POS(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.POSTanimList liste, long id)
        {
            return new pumaKIOSK_DB.POSTanim(scn, null, firma, id, false, "");
        }

        /// <summary>
        /// Builds one collection record from the operation's lines. The operation is rejected with
        /// a descriptive exception when it has fewer than two lines. Entegre then marks that Kalem
        /// as HATA.
        /// </summary>
        private pumaEntegrasyon.CariKalemTablo Tahsilat(SqlConnection scn, SqlTransaction trn, string firma, pumaKIOSK_DB.IslemKalemList liste, long id)
        {
			pumaEntegrasyon.CariKalemTablo cch = new pumaEntegrasyon.CariKalemTablo();
			pumaKIOSK_DB.IslemKalemTablo ikd = new pumaKIOSK_DB.IslemKalemTablo();
			ikd.Firma = firma;
			ikd.IslemID = id;
			ikd.LoadData(scn, trn);
			if(ikd.Kalemler.Count < 2) throw new Exception("Tahsilat en az iki kalemden oluţuyor." + "\nFird : " + ikd.Firma + "\nTipi : " + ikd.Tipi + "\nMltp : " + ikd.Multiplier + "\nTarih : " + ikd.Tarih.ToShortDateString() + "\nKopz : " + ikd.Kopuz + "\nMerk : " + ikd.Merkez + "\nReferans : " + ikd.Referans + "\nEvrakNo : " + ikd.EvrakNo + "\nSaat : " + ikd.Saat);
			foreach(IslemKalem ik in ikd.Kalemler)
			{
				// If several lines match, the last one overwrites the earlier values. If none
				// match, the record is returned with only its defaults.
				if(ik.Grup == 2 && ik.Kod == "") // Cari Kalemden sadece bir tane olmalý onu alýyoruz
				{
					pumaKIOSK_DB.CariKart ck = new pumaKIOSK_DB.CariKart(scn, trn, firma, ik.CariID, false, "");
					pumaKIOSK_DB.MasrafDepo ma = new pumaKIOSK_DB.MasrafDepo(scn, trn, firma, ik.MasrafDepo, false, "");
					pumaKIOSK_DB.Masraf mr = new pumaKIOSK_DB.Masraf(scn, trn, firma, ma.Masraf, false, "");
					//
					cch.Firma = firma;
					cch.KalemID = ikd.GrupID;
					// Account type 1 maps to Tipi 11; any other type maps to 22.
					cch.Tipi = (ck.CariTipi == 1) ? 11 : 22;
					cch.Multiplier = ikd.Multiplier;
					cch.Tarih = ikd.Tarih;
					cch.Kopuz = ikd.Kopuz;
					cch.Merkez = ikd.Merkez;
					cch.Referans = ck.CariKod;
					cch.EvrakNo = ikd.EvrakNo;
					cch.Saat = ikd.Saat;
					//
					cch.CariAdi = ck.CariAdi;
					cch.CariTipi = ck.CariTipi;
					cch.OdemeGunu = ck.OdemeGunu;
					//
					cch.POSID = ikd.POSID;
					cch.Banka = 0;
					//
					cch.KasaKod = ma.MasrafDepoKod;
					cch.MasrafAdi = mr.Aciklama;
					//
					cch.SiraNo = 1;
					cch.Aciklama = ikd.Aciklama;
					cch.TahsilTarih = ikd.Tarih;
					cch.Tutar = ik.Tutar;
					// Fixed currency 0 with rate 1, so the foreign amount equals Tutar.
					cch.DovizCins = 0;
					cch.DovizKur = 1;
					cch.DovizTutar = ik.Tutar;
					cch.PBCins = (byte)ikd.RefPBCins;
					cch.PBKur = ikd.RefPBKur;
					cch.PBTutar = ik.Tutar;
				}
			}
			return cch;
		}
	}
}
