/*
 * Shows the defaults of members never assigned. The AnEnum field reads as the value 0 of that
 * enum, and the bool auto-property reads false.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;
	class SpikeUninitialized
	{
		public static void Main(string[] args)
		{
			AClass aclass = new AClass();

			Console.WriteLine ("field:" + aclass.GetField ());
			Console.WriteLine ("BoolField:" + aclass.BoolField);
		}
	}

	class AClass
	{
		AnEnum field;

		internal AClass(){}

		internal AnEnum GetField(){
			return field;
		}

		internal bool BoolField {
			get;
			private set;
		}
	}

}
