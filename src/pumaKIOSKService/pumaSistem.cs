/*
 * Shared helpers: appSettings lookup in an XML config file, Ayar setting values, AES string
 * encryption, length-prefixed strings over a NetworkStream, Newtonsoft JSON wrappers with a
 * dotted-path updater, and Arsiv blobs keyed by Tip and Kod. CryptoString reads its key from the
 * config file on every call, so a changed CryptoKey applies at once, and text encrypted under the
 * old key no longer decrypts to the same value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
//
using pumaGenel;

namespace pumaSistem
{
	public static class AppConfig
	{
		public static string ReadSetting(string configFile, string key)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(configFile);
			XmlElement nod = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']") as XmlElement;
			return (nod == null) ? "" : nod.GetAttribute("value");
		}
	}

	public class Ayar
	{
		public string Deger;
		public List<Ayar> Ayarlar = new List<Ayar>();

		public Ayar(SqlConnection scn, SqlTransaction trn)
		{
		}

		public void LoadData(SqlConnection scn, SqlTransaction trn, string firma, string grup, string kod)
		{
			Ayarlar.Clear();
			// Each matching row becomes a child Ayar holding only Deger. The list is cleared
			// first, so a reload adds no duplicates.
			foreach(DataRow dr in MsSqlConn.Sorgu(scn, trn, "SELECT Deger FROM Ayar WHERE Firma = " + MsSqlConn.Metin(firma) + " AND Grup = " + MsSqlConn.Metin(grup) + " AND Kod = " + MsSqlConn.Metin(kod)).Rows)
			{
				Ayarlar.Add(new Ayar(scn, trn) { Deger = dr["Deger"].ToString() });
			}
		}
	}

	public static class CryptoString
	{
		// Anahtar servisin config dosyasinin CryptoKey ayarindadir
		private static string Anahtar { get { return AppConfig.ReadSetting(pumaKIOSKService.Program.strConfigFile, "CryptoKey"); } }

		public static string EncryptString(string metin)
		{
			// Output is base64 of a fresh random 16-byte IV followed by the ciphertext, so equal
			// texts differ each time; a 5-byte text pads to one block, giving 32 bytes and 44
			// base64 characters.
			return Convert.ToBase64String(AES(Encoding.UTF8.GetBytes(metin), Anahtar, true));
		}

		public static string DecryptString(string metin)
		{
			return Encoding.UTF8.GetString(AES(Convert.FromBase64String(metin), Anahtar, false));
		}

		public static byte[] DecryptAES(byte[] data, string key)
		{
			return AES(data, key, false);
		}

		// Anahtar SHA256 ile 32 byte olur, IV sifreli verinin ilk 16 byte'idir
		private static byte[] AES(byte[] data, string key, bool sifrele)
		{
			using(Aes aes = Aes.Create())
			using(SHA256 sha = SHA256.Create())
			{
				// Any key string hashes to 32 bytes, so AES-256 is always used; mode and padding
				// stay at the defaults, CBC and PKCS7.
				aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
				if(sifrele)
				{
					aes.GenerateIV();
					byte[] sifreli = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
					return aes.IV.Concat(sifreli).ToArray();
				}
				aes.IV = data.Take(16).ToArray();
				return aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
			}
		}
	}

	public static class NetTools
	{
		public static void SendString(NetworkStream st, string metin)
		{
			// BinaryWriter prefixes the UTF-8 byte count as a 7-bit encoded length, so 'abc' goes
			// out as 4 bytes. leaveOpen keeps the socket stream usable, and the peer must read
			// with ReceiveString.
			BinaryWriter bw = new BinaryWriter(st, Encoding.UTF8, true);
			bw.Write(metin);
			bw.Flush();
		}

		public static string ReceiveString(NetworkStream st)
		{
			return new BinaryReader(st, Encoding.UTF8, true).ReadString();
		}
	}

	public static class JSON
	{
		public static string JsonEncode(object nesne)
		{
			return JsonConvert.SerializeObject(nesne);
		}

		public static object JsonDecode(string json)
		{
			return JsonConvert.DeserializeObject(json);
		}

		public static T JsonDecode<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json);
		}

		// Duz deger dugume yazilir; nesne ise dugum nesneyse alanlari, duz ise kendi adindaki alani nesneden alir
		public static string JsonTreeUpdate(string json, string path, object value, bool add)
		{
			JObject kok = JObject.Parse(json), ust = kok;
			string[] yol = path.Split('.');
			for(int i = 0; i < yol.Length - 1; i++)
			{
				JObject alt = ust[yol[i]] as JObject;
				if(alt == null)
				{
					// With add false, a missing or non-object step returns the input unchanged;
					// with add true, the step is created, or replaced, as an empty object.
					if(!add) return json;
					ust[yol[i]] = alt = new JObject();
				}
				ust = alt;
			}
			string ad = yol[yol.Length - 1];
			JToken dugum = ust[ad], deger = (value == null) ? JValue.CreateNull() : JToken.FromObject(value);
			if(dugum == null && !add) return json;
			// Three cases follow. A non-object value replaces the node. An object value merged
			// into an existing object node copies only the properties both already have, so
			// {"city":"","street":"Moda"} with city "Kadikoy" becomes
			// {"city":"Kadikoy","street":"Moda"}. Otherwise the value's own property with the
			// node's name is used, or null when it has none: for example, path
			// special_instructions with an OrderData writes its special_instructions.
			JObject nesne = deger as JObject;
			if(nesne == null) ust[ad] = deger;
			else if(dugum is JObject)
			{
				foreach(JProperty prp in ((JObject)dugum).Properties())
				{
					if(nesne[prp.Name] != null) prp.Value = nesne[prp.Name];
				}
			}
			else ust[ad] = nesne[ad] ?? JValue.CreateNull();
			return kok.ToString(Newtonsoft.Json.Formatting.None);
		}
	}

	public class JsonObject
	{
		public int Durum;
		public List<Dictionary<string, object>> Data;
	}

	public class Arsiv
	{
		public string Tip, Kod, Metin;
		public int Sira, Surum;
		public byte[] Veri;

		public Arsiv(SqlConnection scn, SqlTransaction trn, string tip, string kod, int sira, string metin, int surum)
		{
			Tip = tip;
			Kod = kod;
			Sira = sira;
			Metin = metin;
			Surum = surum;
		}

		public void LoadData(SqlConnection scn, SqlTransaction trn)
		{
			DataRow dr = MsSqlConn.Kayit(scn, trn, "SELECT Veri FROM Arsiv WHERE Tip = " + MsSqlConn.Metin(Tip) + " AND Kod = " + MsSqlConn.Metin(Kod));
			Veri = (dr == null) ? null : dr["Veri"] as byte[];
		}

		public void Kaydet(SqlConnection scn, SqlTransaction trn)
		{
			// Delete and insert run as one batch, replacing any earlier row with the same Tip and
			// Kod. Veri goes in as a hex literal, e.g. bytes 0A FF become 0x0AFF, and null goes in
			// as NULL.
			MsSqlConn.Sorgu(scn, trn, "DELETE FROM Arsiv WHERE Tip = " + MsSqlConn.Metin(Tip) + " AND Kod = " + MsSqlConn.Metin(Kod)
				+ "; INSERT INTO Arsiv (Tip, Kod, Sira, Metin, Surum, Veri) VALUES (" + MsSqlConn.Metin(Tip) + ", " + MsSqlConn.Metin(Kod) + ", " + Sira + ", " + MsSqlConn.Metin(Metin) + ", " + Surum + ", " + ((Veri == null) ? "NULL" : "0x" + BitConverter.ToString(Veri).Replace("-", "")) + ")");
		}
	}
}
