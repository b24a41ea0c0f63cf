/*
 * Prints the local machine's IP addresses obtained two ways, Dns.GetHostEntry(...).AddressList and
 * Dns.GetHostAddresses, so the two lists can be compared. Each address is formatted by Ip2String.
 */
namespace MilaLia.Neutro.Agent.tests
{
	using System;
	using System.Net;
	using System.Text;

	class FindIP
	{
		/// <summary>
		/// Formats one address as its text form, followed by tab-indented lines giving its address
		/// family and its IPv6 link-local, multicast, site-local and Teredo flags.
		/// </summary>
		static string Ip2String(IPAddress addr)
		{
			StringBuilder buffer = new StringBuilder ();

			buffer.AppendLine ("addr.ToString():" + addr.ToString ())
			.AppendLine ("\taddr.AddressFamily:" + addr.AddressFamily)
			.AppendLine ("\taddr.IsIPv6LinkLocal:" + addr.IsIPv6LinkLocal)
			.AppendLine ("\taddr.IsIPv6Multicast:" + addr.IsIPv6Multicast)
			.AppendLine ("\taddr.IsIPv6SiteLocal:" + addr.IsIPv6SiteLocal)
			.AppendLine ("\taddr.IsIPv6Teredo:" + addr.IsIPv6Teredo);

			return buffer.ToString ();
		}

		public static void Main(string[] args)
		{
			string myHostName = Dns.GetHostName();

			// Get the ip addresses using 2 ways
			IPHostEntry ipEntry = Dns.GetHostEntry(myHostName);
			IPAddress[] ipAddrTwo = ipEntry.AddressList;

			Console.WriteLine ("======");
			Console.WriteLine ("hostname --> Dns.GetHostEntry(hostname) --> ipEntry.AddressList");
			Console.WriteLine ("======");

			foreach (IPAddress ip in ipAddrTwo)
			{
				Console.WriteLine ("---");
				Console.WriteLine (Ip2String(ip));
			}
			Console.WriteLine ("======");
			Console.WriteLine ("hostname --> Dns.GetHostAddresses(hostname)");
			Console.WriteLine ("======");
			// The second lookup uses the same host name, so any difference from the first list
			// comes from the API rather than the input.
			IPAddress[] ipAddrThree = Dns.GetHostAddresses(myHostName);

			foreach (IPAddress ip in ipAddrThree)
			{
				Console.WriteLine ("---");
				Console.WriteLine (Ip2String(ip));
			}
		}
	}
}
