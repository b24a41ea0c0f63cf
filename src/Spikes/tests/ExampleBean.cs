namespace MilaLia.Neutro.Agent.tests
{
	/// <summary>
	/// A bean holding one number, for the LINQ counts of SpikeLanguage.
	/// </summary>
	class ExampleBean
	{
		internal int value;

		internal ExampleBean (int value)
		{
			this.value = value;
		}

		internal bool IsPositive ()
		{
			return value > 0;
		}
	}
}
