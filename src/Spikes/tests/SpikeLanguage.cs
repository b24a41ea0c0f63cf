/*
 * Prints small checks of language and library behavior: the text of an empty dictionary's Values,
 * an epoch millisecond count as double and long, LINQ Count over an ExampleBean array, and integer
 * division truncation.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	class SpikeLanguage
	{
		private SpikeLanguage()
		{
		}

		public static void Main(string[] args)
		{
			IDictionary<string,string> someMap = new Dictionary<string, string>();
			// Formatting the collection object prints its type name, not its contents, and the
			// foreach below runs zero times.
			Console.WriteLine("map.Values:{0}", someMap.Values);

			foreach (string val in someMap.Values)
			{
				Console.WriteLine("value: " + val);
			}

			// UTC
			DateTime utcBase = new DateTime(1970,1,1);

			// Long magnitude
			double msDouble = (DateTime.UtcNow - utcBase).TotalMilliseconds;
			// The cast truncates toward zero, dropping the fractional milliseconds.
			long msLong = (long) msDouble;

			Console.WriteLine("DateTime.Now: " + DateTime.Now);
			Console.WriteLine("DateTime.UtcNow: " + DateTime.UtcNow);
			Console.WriteLine("msDouble: " + msDouble);
			Console.WriteLine("msLong: " + msLong);

			ExampleBean[] exampleBeans = new ExampleBean[5];

			Console.Write("ExampleBeans: ");
			for (int i = 0; i < exampleBeans.Length; i++)
			{
				// For i from 0 to 4 the constructor receives -2 to 2.
				exampleBeans[i] = new ExampleBean(i - 2);
				Console.Write(" " + exampleBeans[i].value);
			}
			Console.WriteLine();
			Console.WriteLine("Positive ExampleBeans: " + exampleBeans.Count(eb => eb.IsPositive()));
			Console.WriteLine("Negative ExampleBeans: " + exampleBeans.Count(eb => !eb.IsPositive()));

			// INTEGER DIVISION
			long intDiv = 60000;
			// Prints 30000 and 20000. For 3333 below, integer division gives 1666 and 1111,
			// discarding the remainders.
			Console.WriteLine("ms {0}, ms/2 {1}, ms/3 {2}", intDiv, intDiv / 2, intDiv / 3);
			intDiv = 3333;
			Console.WriteLine("ms {0}, ms/2 {1}, ms/3 {2}", intDiv, intDiv / 2, intDiv / 3);
		}
	}
}
