using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quanotra.Tests.Program
{
	public class LifecycleTests
	{
		[Fact]
		public void RunDeclaresEachCaseOnceAndAutomaticReleaseAndIntegrationCompleteIt()
		{
			using (var standIn = new StandIn ("--polls 1 --release fak"))
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab", "--cr=auto", "--ri=auto");
				sd.Run ("create", "decl.xml", "-r", "avs", "-r", "fak", "-k", "fast");
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast");

				// -s writes run1.json, which is read below.
				sd.Run ("run", "-w", "-s", "-u");

				Assert.Equal (0, sd.ExitCode);
				Assert.Contains ($"run -- cab ({sd["cab"]}): 2 case(s) to complete.", sd.Output);
				Assert.Contains ("  active\\1:avs ResultIntegrated\n  active\\1:fak ResultIntegrated\n  active\\2:avs ResultIntegrated\n", sd.Output);
				var status = JObject.Parse (File.ReadAllText (sd["run1.json"]));
				Assert.True ((bool) status["Completed"]);
				// Receivers keep their create order, so index 1 of the first case is fak, and its
				// result holds both employee numbers.
				var fak = XDocument.Parse ((string) status["Cases"][0]["Receivers"][1]["Result"]);
				Assert.Equal (new[] { "1001", "1002" }, fak.Descendants ().Where (e => e.Name.LocalName == "EmployeeNumber").Select (e => e.Value));

				sd.Run ("run");
				Assert.Contains ("0 case(s) to complete.", sd.Output);
				// One DeclareSalary per case gives 2, ReleaseCompletion goes to fak only, and one
				// Acknowledge per case receiver (avs, fak, avs) gives 3. So the second run sent
				// nothing new.
				Assert.Equal (new[] { 2, 1, 3 }, new[] { " DeclareSalary ", " ReleaseCompletion fak", " Acknowledge " }.Select (op => standIn.Requests.Count (r => r.Contains (op))));
			}
		}

		[Fact]
		public void ManualReleaseAndIntegrationWaitForReleaseAndNotifyThenStowMovesTheCases()
		{
			using (var standIn = new StandIn ("--polls 1 --release fak"))
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab", "--cr=manual", "--ri=manual");
				sd.Run ("create", "decl.xml", "-r", "avs", "-r", "fak", "-k", "fast");
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast");
				sd.Run ("status", "-n0", "-u", "change.json");
				sd.Run ("run");

				sd.RunUntil (new[] { "active\\1:avs ResultAvailable", "active\\1:fak CompletionReleasePending", "active\\2:avs ResultAvailable" }, "status");
				// In manual mode nothing is released or acknowledged before the commands below.
				Assert.DoesNotContain (standIn.Requests, r => r.Contains (" ReleaseCompletion ") || r.Contains (" Acknowledge "));

				sd.Run ("release", "-r", "active\\1:fak");
				Assert.Contains ("release -- active\\1:fak CompletionReleased.", sd.Output);
				sd.RunUntil (new[] { "active\\1:fak ResultAvailable" }, "status");
				// --ri takes either slash, as active/2:avs shows.
				sd.Run ("notify", "--ri=active\\1:avs", "--ri=active\\1:fak", "--ri=active/2:avs");
				Assert.Contains ("notify -- active\\1:avs ResultIntegrated.\nnotify -- active\\1:fak ResultIntegrated.\nnotify -- active\\2:avs ResultIntegrated.\n", sd.Output);

				// -n0: a status file per change until every case is completed, the last one full.
				var changes = Enumerable.Range (1, 99).Select (n => sd[$"change{n}.json"]).TakeWhile (File.Exists).Select (p => JObject.Parse (File.ReadAllText (p))).ToArray ();
				// Exactly one file reports Completed, and the checks below make it the last.
				Assert.Equal (changes.Length, changes.Count (c => !(bool) c["Completed"]) + 1);
				var last = changes.Last ();
				Assert.True ((bool) last["Completed"]);
				Assert.Contains ("<EmployeeNumber>1002</EmployeeNumber>", (string) last["Cases"][0]["Receivers"][1]["Result"]);
				Assert.Contains (last["Cases"][0]["Log"], line => ((string) line).EndsWith ("active\\1:fak CompletionReleased"));

				sd.Run ("stow");
				Assert.Contains ("stow -- 2 case(s) stowed.\n  active\\1\n  active\\2\n", sd.Output);
				Assert.True (File.Exists (sd["cab/stowed/1/result-fak.xml"]));
				// Three Acknowledge requests have arrived by now, one per case receiver, none of
				// them before the manual steps.
				Assert.Equal (3, standIn.Requests.Count (r => r.Contains (" Acknowledge ")));
				Assert.False (Directory.Exists (sd["cab/active/1"]));
				// Once everything is complete, no further change file appears, not even across
				// stow and a new create.
				Assert.False (File.Exists (sd[$"change{changes.Length + 1}.json"]));
				sd.Run ("create", "decl.xml", "-r", "avs");
				// Case numbers are not reused after stow, so the next case is active\3.
				Assert.Contains ("create -- active\\3 created.", sd.Output);
				sd.Run ("log");
				CabinetTests.AssertInOrder (sd.Output, "active\\1:fak CompletionReleasePending", "active\\1:fak CompletionReleased", "active\\1:fak ResultIntegrated", "active\\1 stowed", "active\\2 stowed", "active\\3 created");
			}
		}

		[Fact]
		public void PollingTimeoutPausesOrFailsByTheCaseStrategyAndResumeGoesOn()
		{
			using (var standIn = new StandIn ("--polls 12"))
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab");
				// The expected states show polling timing out under --polls 12. The strategy then
				// decides: pause leads to Paused, error to Failed.
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast", "-p", "pause", "--run");
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast", "-p", "error", "--run");

				sd.RunUntil (new[] { "active\\1:avs Paused: Polling timed out", "active\\2:avs Failed: Polling timed out" }, "status");

				// Resume with --rsm works only from Paused, so the Failed receiver is refused with
				// its state.
				sd.Run ("notify", "--rsm=active\\2:avs");
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("active\\2:avs is Failed, not Paused", sd.Output);
				sd.Run ("notify", "--rsm=active\\1:avs");
				Assert.Contains ("notify -- active\\1:avs Processing.", sd.Output);
				sd.RunUntil (new[] { "active\\1:avs ResultIntegrated\n" }, "status");
			}
		}

		[Fact]
		public void CompletionStartedPausesPollingAndCompletedResumesIt()
		{
			using (var standIn = new StandIn ("--polls 3"))
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab");
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast", "--run");

				// --crs pauses polling. Over 2.5 seconds the status stays Paused and at most one
				// more GetResult arrives, which allows for a poll already under way.
				sd.Run ("notify", "--crs=active\\1:avs");
				Assert.Contains ("notify -- active\\1:avs Paused.", sd.Output);
				var polls = standIn.Requests.Count (r => r.Contains (" GetResult "));
				var paused = DateTime.UtcNow;
				while (DateTime.UtcNow - paused < TimeSpan.FromSeconds (2.5))
				{
					Assert.Contains ("active\\1:avs Paused\n", sd.Run ("status").Output);
				}
				Assert.InRange (standIn.Requests.Count (r => r.Contains (" GetResult ")), polls, polls + 1);

				// --crc releases completion, and the case goes on to integration.
				sd.Run ("notify", "--crc=active\\1:avs");
				Assert.Contains ("notify -- active\\1:avs CompletionReleased.", sd.Output);
				sd.RunUntil (new[] { "active\\1:avs ResultIntegrated\n" }, "status");
			}
		}

		[Fact]
		public void DistributorFaultFailsTheReceiversWithTheFaultTextAfterReopen()
		{
			using (var standIn = new StandIn ("--polls 100"))
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab");
				sd.Run ("create", "decl.xml", "-r", "avs", "-r", "fak", "-k", "fast", "--run");
				sd.RunUntil (new[] { "active\\1:avs Processing", "active\\1:fak Processing" }, "status");
				// The job key is read from status1.json as written by status.
				var jobKey = (string) JObject.Parse (File.ReadAllText (sd["status1.json"]))["Cases"][0]["JobKey"];
				sd.Run ("close");

				// After the restart, the distributor answers the old job key with a fault, which
				// fails both receivers with its text once the cabinet is reopened with --run.
				standIn.Restart ();
				sd.Run ("open", "cab", "--run");

				Assert.Contains ("open, 1 case(s).", sd.Output);
				sd.RunUntil (new[] { $"active\\1:avs Failed: Unknown job key {jobKey}\n", $"active\\1:fak Failed: Unknown job key {jobKey}\n" }, "status");
				Assert.Equal (2, standIn.Requests.Count (r => r.Contains ($"fault: Unknown job key {jobKey}")));
			}
		}

		[Fact]
		public void EivCaseWritesItsDeclarationRequestAsExportFileAndSendsNothing()
		{
			using (var standIn = new StandIn ())
			using (var sd = CabinetTests.Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "cab");

				// With -f eiv, the declaration request is written to export.xml in the case
				// folder. It names both receivers, both persons, and TestCase true from -t.
				sd.Run ("create", "decl.xml", "-r", "avs", "-r", "fak", "-f", "eiv", "-t", "--run", "-w", "-s");

				Assert.Equal (0, sd.ExitCode);
				Assert.Contains ("  active\\1:avs Declared\n  active\\1:fak Declared\n", sd.Output);
				var request = XDocument.Load (sd["cab/active/1/export.xml"]).Descendants ().Single (e => e.Name.LocalName == "DeclareSalary" && e.Name.NamespaceName.Contains ("swissdec"));
				Assert.Equal (new[] { "avs", "fak" }, request.Elements ().Where (e => e.Name.LocalName == "Receiver").Select (e => e.Value));
				Assert.Equal ("true", request.Elements ().Single (e => e.Name.LocalName == "TestCase").Value);
				Assert.Equal (2, request.Descendants ().Count (e => e.Name.LocalName == "Person"));
				var status = JObject.Parse (File.ReadAllText (sd["create1.json"]));
				Assert.True ((bool) status["Completed"]);
				// No job key and no requests: nothing was sent to the distributor.
				Assert.Null (status["Cases"][0]["JobKey"]);
				Assert.Empty (standIn.Requests);
			}
		}
	}
}
