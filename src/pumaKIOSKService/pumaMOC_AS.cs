/*
 * Handles API commands received over TCP. The command is split on semicolons, and field 1 selects
 * the document kind while field 8 carries the payload. The payload is converted by Entegrasyon
 * unless the kind is JSON, then passed to StPOSBelgeleriHQ together with the IB/KB values read for
 * FT documents. For the listed kinds with an empty field 7, the request is also appended to the
 * shared datMOC table and archived. The reply is always the encrypted success marker followed by
 * the returned documents.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Web;

using pumaKIOSK_DB ;
using pumaSistem ;
using pumaEntegrasyon ;
using pumaMerkez ;

namespace pumaKIOSKService
{
	public static class pumaMOC_AS
	{
		private static string m_strHata = "@$!#:>;;;<;";
		private static string m_strTamam = "@$!#:>:::<;";

		public static void Uygula(NetworkStream st, string komut)
		{
			string[] ar = komut.Split(new char[]{ ';' });
			// Commands with fewer than nine fields get no reply at all.
			if(ar.Length < 9) return;
			string strResponse = null;

			string data = ar[8].Replace("\r\n", "");

            // Only FT documents look up a series. For other kinds the empty string splits into one
            // element, so IBF and KBF stay 0.
            string strSeri = (ar[1] == "FT") ? pumaKIOSK.FirmaDB.FTSerisiGetirFaturalar(ar[2], ar[3], ar[6]) : ""; 
            string[] strSeriAr = strSeri.Split(';');

            long IBF = 0, KBF = 0;
			// IB and KB are fields 4 and 5 of the series text. An unparsable value leaves 0.
			if(strSeriAr.Length > 5)
			{
				long.TryParse(strSeriAr[4], out IBF);
				long.TryParse(strSeriAr[5], out KBF);
			}
			// Exceptions here, including a FALSE status from Entegrasyon, reach Response, which
			// logs them and disconnects without a reply.
			string strJsonBelgeleri = pumaKIOSK.FirmaDB.StPOSBelgeleriHQ((ar[1] == "JSON") ? data : Entegrasyon(data), IBF, KBF);

			
			if((ar[1] == "JSON" || ar[1] == "FT" || ar[1] == "IRS" || ar[1] == "SIP" || ar[1] == "storno" || ar[1] == "funnycat") && ar[7].Trim().Length == 0)
			{
				// Each connection runs on its own thread, so all writes to the shared table are
				// made under this lock.
				lock(Program.datMOC)
				{
					DataRow dr = Program.datMOC.NewRow();
					dr["IB"] = IBF;
					dr["KB"] = KBF;
					dr["SF"] = ar[2];
					dr["FT"] = ar[3];
					dr["FT2"] = ar[4];
					dr["SR"] = ar[6];
					dr["DATA"] = data;
					dr["MOC"] = strJsonBelgeleri;
					dr["PAYMENT_TYPE"] = "POS";
					dr["POST_DATE"] = DateTime.Now;
					dr["YLDZ"] = false;

					try
					{
						StringWriter sw = new StringWriter();
						dr.Table.WriteXml(sw, false);
						IBF = KBF = 0;
						// The whole table is archived as XML under MUTFAKPRINTER, keyed by field
						// 4. A failed save is only logged, and the row is still added.
						Arsiv ars = new Arsiv(new SqlConnection(Program.strConStr), null, "MUTFAKPRINTER", dr["FT2"].ToString(), 0, sw.ToString(), 0);
						ars.Kaydet(new SqlConnection(Program.strConStr), null);
					}
					catch(Exception ex)
					{
						Program.Log("#NOT ONLINE STORE TABLE SAVE ERROR", ex);
					} 

					Program.datMOC.Rows.Add(dr);
					strResponse = CryptoString.EncryptString(m_strTamam + strJsonBelgeleri);
				}
			}
			else
			{
				strResponse = CryptoString.EncryptString(m_strTamam + strJsonBelgeleri);
			}
			if(strResponse == null) strResponse = CryptoString.EncryptString(m_strHata);
			NetTools.SendString(st, strResponse);
		}

        private static string Entegrasyon(string data)
        {
            // The payload arrives URL-encoded and is decoded into an OrderData before any checks.
            data = HttpUtility.UrlDecode(data);
            OrderData od = JSON.JsonDecode<OrderData>(data);

            if (od.status.Equals("FALSE")) {
                throw new Exception("Gelen Data Hatalý!" + Environment.NewLine + "Hata :" + JSON.JsonEncode(od));
            }

            if (od.event_type.Trim().Equals("orderCreate"))
            {
                // Difference between grand_total and the sum of the net row amounts, added as a
                // balancing row. For example, a grand_total of 110 against rows summing to 100
                // gives +10 and an "indirim" row of 10, while a negative difference gives a
                // "surcharge" row. The currency is taken from the first row.
                double dblIskonto = od.grand_total - od.order_rows.Select(o => o.tax_excluded_amount).Sum();
                if (dblIskonto != 0)
                {
                    od.order_rows.Add(new OrderDataRow()
                    {
                        product_sku = dblIskonto > 0 ? "indirim" : "surcharge",
                        product_name = dblIskonto > 0 ? "indirim" : "surcharge",
                        category = "",
                        quantity = 1,
                        currency = od.order_rows[0].currency,
                        tax_excluded_amount = dblIskonto,
                        total_amount_with_tax = dblIskonto,
                        unit_paid = od.grand_total,
                        tax_rate = 0,
                        tax_amount = 0,
                        vatsizmal = false,
                        product_id = 0,
                        is_vat_included = true
                    });
                }
                return JSON.JsonEncode(od);
            }

            // sadece onaya ait belgeler hq'ya gönderilir.

            pumaKIOSK_DB.EntegrasyonSablonList entlst = new EntegrasyonSablonList(new SqlConnection(Program.strConStr), null, "");
            // Non-create events are built from the stored template for the event type,
            // round-tripped through JSON and stripped of literal \r\n sequences before the fields
            // are filled in.
            string EntSablonJSON = entlst.Orders(od.event_type.Trim());
            EntSablonJSON = JSON.JsonEncode(JSON.JsonDecode(EntSablonJSON));
            EntSablonJSON = EntSablonJSON.Replace(@"\r\n", "");
            string masa = JSON.JsonTreeUpdate(EntSablonJSON, "buyer_tax_address", od, false);
            string masano = JSON.JsonTreeUpdate(masa, "special_instructions", od, false);


            string[] addr = od.delivery.address.Split(' ');
            string ilce = "";
            // The district is the word following a word that starts with "/". For example, "Street
            // 5 / Center City" yields "Center". When several words qualify, the last match wins.
            for (int i = 0; i <= addr.Length-1; i++)
            {
                if(addr[i].Trim().StartsWith("/") && i + 1 < addr.Length)
                {
                    ilce = addr[i+1];
                }
            }
            od.city = ilce;


            // city must be set before this update, which is the only one that runs after it.
            string finaljson = JSON.JsonTreeUpdate(masano, "vendor_tax_address", od, false);

            //Check Hedef Firma
            pumaKIOSK_DB.CariKart CK = new CariKart(new SqlConnection(Program.strConStr), null, od.vendor_tax_id, false, "");
            JsonObject objHedef = JSON.JsonDecode<JsonObject>(JSON.JsonEncode(CK));
            // The FIRMAKODU placeholder is replaced only when the vendor account lookup reports
            // Durum 1. The DEPOKODU placeholder below depends on the same kind of check for the
            // account's store.
            if (objHedef.Durum == 1)
            {
                finaljson = finaljson.Replace("FIRMAKODU", objHedef.Data[0]["CariKod"].ToString());
                
            }
            
            //Check Hedef Depo
            pumaKIOSK_DB.Magaza MAG = new pumaKIOSK_DB.Magaza(new SqlConnection(Program.strConStr), null, CK.Depo, false, "");
            JsonObject objMag_Hedef = JSON.JsonDecode<JsonObject>(JSON.JsonEncode(MAG));
            if (objMag_Hedef.Durum == 1)
             {
                finaljson = finaljson.Replace("DEPOKODU", objMag_Hedef.Data[0]["MagazaKod"].ToString());
                 
             }
             finaljson = JSON.JsonTreeUpdate(finaljson, "delivery.coordinates.latitude", new decimal(od.delivery.coordinates.latitude), false);
            finaljson = JSON.JsonTreeUpdate(finaljson, "delivery.coordinates.longitude", new decimal(od.delivery.coordinates.longitude), false);

            return finaljson;
        }

        private static string DblToTxt(double Number)
		{
			// Formats with up to six decimals in en-US form, so 2.5 becomes "2.5" and 1.23456789
			// becomes "1.234568".
			return Number.ToString("0.######", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
		}

		private static double TxtToDbl(string Number)
		{
			// Parses with a dot as the decimal separator and throws on non-numeric text.
			return Convert.ToDouble(Number, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
		}
	}
}
