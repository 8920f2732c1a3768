/*
 * Contract for records with a settable Firma code, such as StokDepo and CariKart.
 */
namespace pumaMerkez
{
	public interface IMasterKod
	{
		string Firma { get; set; }
	}
}
