// Stand-in for the Swissdec distributor (PIV server), which can't be had here: an HTTP server on
// 127.0.0.1 answering the SOAP requests of sd (Ping, CheckInteroperability, DeclareSalary, GetResult,
// ReleaseCompletion, Acknowledge). Usage: Distributor PORT [--polls N] [--release RCV[,RCV...]]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Quanotra;

namespace Quanotra.Swissdec.DistributorStandIn
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			var polls    = 2;
			var releases = new HashSet<string> (StringComparer.OrdinalIgnoreCase);

			if (args.Length == 0 || !int.TryParse (args[0], out var port))
			{
				return Usage ();
			}

			for (var i = 1; i < args.Length; i++)
			{
				if (args[i] == "--polls" && i + 1 < args.Length && int.TryParse (args[++i], out polls))
				{
					continue;
				}

				if (args[i] == "--release" && i + 1 < args.Length)
				{
					releases.UnionWith (args[++i].Split (','));
					continue;
				}

				return Usage ();
			}

			var distributor = new Distributor (polls, releases);
			var listener    = new HttpListener ();

			listener.Prefixes.Add ($"http://127.0.0.1:{port}/");
			listener.Start ();

			Console.WriteLine ("Distributor stand-in on http://127.0.0.1:{0}/ (results after {1} polls, completion release for: {2})", port, polls, releases.Count == 0 ? "none" : string.Join (", ", releases));

			while (true)
			{
				distributor.Answer (listener.GetContext ());
			}
		}

		private static int Usage()
		{
			Console.Error.WriteLine ("Usage: Distributor PORT [--polls N] [--release RCV[,RCV...]]...");
			return 2;
		}
	}

	internal sealed class Distributor
	{
		public Distributor(int polls, ISet<string> releases)
		{
			this.polls    = polls;
			this.releases = releases;
		}

		public void Answer(HttpListenerContext context)
		{
			string response;

			try
			{
				using (var reader = new StreamReader (context.Request.InputStream, Encoding.UTF8))
				{
					var request = FromSoap (reader.ReadToEnd ());
					var answer  = this.Execute (request);

					context.Response.StatusCode = 200;
					response = ToSoap (answer);

					Console.WriteLine ("{0:HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, context.Request.Url.AbsolutePath, request.Name.LocalName,
						string.Join (",", request.Elements (Namespace + "Receiver").Select (r => r.Value)), string.Join (" ", answer.Elements ().Select (e => e.HasElements ? e.Name.LocalName : e.Value)));
				}
			}
			catch (Exception e)
			{
				context.Response.StatusCode = 500;
				response = ToSoap (new XElement (SoapNamespace + "Fault",
					new XAttribute (XNamespace.Xmlns + "soap", SoapNamespace),
					new XElement ("faultcode", "soap:Client"),
					new XElement ("faultstring", e.Message)));

				Console.WriteLine ("{0:HH:mm:ss.fff} {1} fault: {2}", DateTime.Now, context.Request.Url.AbsolutePath, e.Message);
			}

			var bytes = Encoding.UTF8.GetBytes (response);
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write (bytes, 0, bytes.Length);
			context.Response.Close ();
		}

		private XElement Execute(XElement request)
		{
			switch (request.Name.Namespace == Namespace ? request.Name.LocalName : null)
			{
				case "Ping":
					return new XElement (Namespace + "PingResponse",
						new XElement (Namespace + "Time", DateTimeOffset.Now));

				case "CheckInteroperability":
					var product = (decimal) Required (request, "Operand1") * (decimal) Required (request, "Operand2");
					return new XElement (Namespace + "CheckInteroperabilityResponse",
						new XElement (Namespace + "Result", Math.Round (product, 2, MidpointRounding.AwayFromZero)));

				case "DeclareSalary":
					return new XElement (Namespace + "DeclareSalaryResponse",
						new XElement (Namespace + "JobKey", this.Declare (request)));

				case "GetResult":
					return this.GetResult ((string) Required (request, "JobKey"), (string) Required (request, "Receiver"));

				case "ReleaseCompletion":
					var released = this.GetReceiver (request);
					if (!this.releases.Contains (released.Name))
					{
						throw new InvalidOperationException ($"Receiver {released.Name} needs no completion release");
					}

					released.Released = true;
					return new XElement (Namespace + "ReleaseCompletionResponse");

				case "Acknowledge":
					var acknowledged = this.GetReceiver (request);
					if (this.StateOf (acknowledged) != "Available" || acknowledged.Acknowledged)
					{
						throw new InvalidOperationException ($"Receiver {acknowledged.Name} has no result to acknowledge" + (acknowledged.Acknowledged ? " (acknowledged already)" : ""));
					}

					acknowledged.Acknowledged = true;
					return new XElement (Namespace + "AcknowledgeResponse");

				default:
					throw new InvalidOperationException ($"Unknown operation {request.Name}");
			}
		}

		private string Declare(XElement request)
		{
			var declaration = Required (request, "SalaryDeclaration").Elements ().SingleOrDefault ()
				?? throw new InvalidOperationException ("DeclareSalary holds no salary declaration");
			var receivers = request.Elements (Namespace + "Receiver").Select (r => r.Value).ToArray ();

			if (receivers.Length == 0 || receivers.Any (string.IsNullOrWhiteSpace))
			{
				throw new InvalidOperationException ("DeclareSalary names no receiver");
			}

			var jobKey = Guid.NewGuid ().ToString ();
			this.jobs[jobKey] = receivers.Distinct (StringComparer.OrdinalIgnoreCase)
				.ToDictionary (r => r, r => new Receiver { Name = r, Declaration = declaration }, StringComparer.OrdinalIgnoreCase);

			return jobKey;
		}

		private XElement GetResult(string jobKey, string name)
		{
			var receiver = this.GetReceiver (jobKey, name);
			receiver.Polls++;

			var state = this.StateOf (receiver);
			return new XElement (Namespace + "GetResultResponse",
				new XElement (Namespace + "State", state),
				state == "Available" ? new XElement (Namespace + "SalaryDeclarationResult",
					new XElement (Namespace + "JobKey", jobKey),
					new XElement (Namespace + "Receiver", receiver.Name),
					receiver.Declaration.DescendantsAndSelf ().Where (e => e.Name.LocalName == "Person").Select (person =>
						new XElement (Namespace + "Employee",
							new XElement (Namespace + "EmployeeNumber", (string) person.Elements ().Concat (person.Elements ().Where (e => e.Name.LocalName == "Particulars").Elements ()).FirstOrDefault (e => e.Name.LocalName == "EmployeeNumber"))))) : null);
		}

		private string StateOf(Receiver receiver)
		{
			if (receiver.Polls <= this.polls)
			{
				return "Processing";
			}

			return this.releases.Contains (receiver.Name) && !receiver.Released ? "CompletionReleaseRequired" : "Available";
		}

		private Receiver GetReceiver(XElement request)
		{
			return this.GetReceiver ((string) Required (request, "JobKey"), (string) Required (request, "Receiver"));
		}

		private Receiver GetReceiver(string jobKey, string name)
		{
			if (!this.jobs.TryGetValue (jobKey, out var receivers))
			{
				throw new InvalidOperationException ($"Unknown job key {jobKey}");
			}

			return receivers.TryGetValue (name, out var receiver) ? receiver : throw new InvalidOperationException ($"Receiver {name} is not declared in job {jobKey}");
		}

		private static XElement Required(XElement request, string name)
		{
			return request.Element (Namespace + name) ?? throw new InvalidOperationException ($"{request.Name.LocalName} lacks {name}");
		}

		private static XElement FromSoap(string soap)
		{
			var document = new XmlDocument ();
			document.LoadXml (soap);

			if (document.DocumentElement.NamespaceURI != SoapNamespace.NamespaceName || !(document.DocumentElement["Body", SoapNamespace.NamespaceName]?.FirstChild is XmlElement))
			{
				throw new InvalidOperationException ("Not a SOAP request");
			}

			return XElement.Parse (document.FromSoap ().DocumentElement.OuterXml);
		}

		private static string ToSoap(XElement body)
		{
			var document = new XmlDocument ();
			document.LoadXml (body.ToString (SaveOptions.DisableFormatting));

			return document.ToSoap ().OuterXml;
		}

		private static readonly XNamespace Namespace     = "http://www.swissdec.ch/schema/sd/20200220/SalaryDeclarationService";
		private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private readonly int polls;
		private readonly ISet<string> releases;
		private readonly Dictionary<string, Dictionary<string, Receiver>> jobs = new Dictionary<string, Dictionary<string, Receiver>> ();

		private sealed class Receiver
		{
			public string Name;
			public XElement Declaration;
			public int Polls;
			public bool Released;
			public bool Acknowledged;
		}
	}
}
