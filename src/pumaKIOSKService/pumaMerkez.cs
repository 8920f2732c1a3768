namespace pumaMerkez
{
	public interface IMasterKood
	{
		string Firma { get; set; }
	}
}
