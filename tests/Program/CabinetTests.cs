/*
 * Drives the sd program's cabinet commands end to end and checks console output, status JSON
 * files, case folders and the log. A cabinet is opened on a folder, and cases are created from a
 * declaration for one or more receivers under active\N. Commands without -b act on the single open
 * cabinet. Case ids print with a backslash but accept either slash. Errors give a nonzero exit
 * code, and argument errors also print the usage text. Declaring gives each test a folder holding
 * the two-employee declaration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quanotra.Tests.Program
{
	public class CabinetTests
	{
		[Fact]
		public void CreateKeepsDeclarationAndStateInACaseFolderThatCloseLeavesAndOpenLoadsAgain()
		{
			using (var sd = Declaring ())
			{
				// -p on open sets the configuration for cases that give none. Case 1 therefore
				// reads back ShowCase with PauseOnTimeout and Standard.
				sd.Run ("open", "cab", "-p", "showcase");
				Assert.Equal (0, sd.ExitCode);
				Assert.Contains ($"open -- cab ({sd["cab"]}) open, 0 case(s).", sd.Output);

				sd.Run ("create", "decl.xml", "-r", "avs", "-r", "fak");
				Assert.Contains ("create -- active\\1 created.", sd.Output);
				// On create, -f sets the configuration, -p the polling strategy and -k the rate.
				// -t marks a test case and --csub names the case to substitute. The JSON checks
				// below read these back.
				sd.Run ("create", "decl.xml", "-r", "avs", "-f", "debugnext", "-p", "error", "-k", "fast", "-t", "--csub=active\\1");
				Assert.Contains ("create -- active\\2 created.", sd.Output);
				Assert.Equal (BarcodeTests.Declaration, File.ReadAllText (sd["cab/active/2/declaration.xml"]));

				sd.Run ("close");
				Assert.Contains ($"close -- cab ({sd["cab"]}) closed.", sd.Output);
				sd.Run ("status");
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("No cabinet is open", sd.Output);

				sd.Run ("open", "cab");
				Assert.Contains ("open, 2 case(s).", sd.Output);
				sd.Run ("status");
				// Status lists one line per case and receiver, in case order and then in the
				// receiver order given on create.
				Assert.Contains ("  active\\1:avs Created\n  active\\1:fak Created\n  active\\2:avs Created\n", sd.Output);
				var cases = JObject.Parse (File.ReadAllText (sd["status1.json"]))["Cases"];
				Assert.Equal ("{\"Configuration\":\"ShowCase\",\"PollingStrategyKind\":\"PauseOnTimeout\",\"PollingRateKind\":\"Standard\"}", cases[0]["Settings"].ToString (Newtonsoft.Json.Formatting.None));
				Assert.Equal ("{\"Configuration\":\"DebugNext\",\"PollingStrategyKind\":\"ErrorOnTimeout\",\"PollingRateKind\":\"Fast\"}", cases[1]["Settings"].ToString (Newtonsoft.Json.Formatting.None));
				Assert.Equal ((false, true), ((bool) cases[0]["TestCase"], (bool) cases[1]["TestCase"]));
				Assert.Equal ("active\\1", (string) cases[1]["CaseToSubstitute"]);

				sd.Run ("log");
				// Each part must be found at or after the previous match, so the log entries
				// follow the order of the commands above.
				AssertInOrder (sd.Output, "Cabinet cab opened, 0 case(s)", "active\\1 created for avs, fak", "active\\2 created for avs", "Cabinet cab closed", "Cabinet cab opened, 2 case(s)");
			}
		}

		/// <summary>
		/// The first argument is the expected error text; the rest are the create arguments after
		/// the verb.
		/// </summary>
		[Theory]
		[InlineData ("is not a readable XML declaration", "bad.xml", "-r", "avs")]
		[InlineData ("No receiver: give one or more -r RCV", "decl.xml")]
		public void CreateOfNoXmlOrWithoutReceiverIsAnErrorAndMakesNoCase(string error, params string[] args)
		{
			using (var sd = Declaring ())
			{
				File.WriteAllText (sd["bad.xml"], "not XML");
				sd.Run ("open", "cab");

				sd.Run (new[] { "create" }.Concat (args).ToArray ());

				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains (error, sd.Output);
				Assert.Contains ("Usage:", sd.Output);
				// No active folder exists afterwards, so a failed create leaves no partial case.
				Assert.False (Directory.Exists (sd["cab/active"]));
			}
		}

		[Fact]
		public void CaseAndReceiverSpecsTakeEitherSlashAndUnknownOnesAreErrors()
		{
			using (var sd = Declaring ())
			{
				sd.Run ("open", "cab");
				sd.Run ("create", "decl.xml", "-r", "avs");

				foreach (var spec in new[] { "active\\1:avs", "active/1:AVS" })
				{
					// Release of a Created case is refused, naming its state. This shows that both
					// spellings, including the upper-case receiver, resolved to the same case and
					// receiver.
					sd.Run ("release", "-r", spec);
					Assert.Contains ("active\\1:avs is Created, not CompletionReleasePending", sd.Output);
				}

				foreach (var (spec, error) in new[]
				{
					("active\\9:avs", "No case 'active\\9' in cabinet cab"),
					("active\\1:fak", "Case active\\1 has no receiver 'fak'"),
					("active\\1", "'active\\1' is not a case receiver spec")
				})
				{
					sd.Run ("notify", "--rsm=" + spec);
					Assert.NotEqual (0, sd.ExitCode);
					Assert.Contains (error, sd.Output);
					Assert.Contains ("Usage:", sd.Output);
				}
			}
		}

		[Fact]
		public void BarcodeOfCabinetCasesWritesImagesBesideTheirDeclarations()
		{
			using (var sd = Declaring ())
			{
				sd.Run ("open", "cab", "-b", "B");
				sd.Run ("create", "decl.xml", "-r", "avs");
				sd.Run ("create", "decl.xml", "-r", "fak");

				// Case barcodes go into each case folder as declaration-<number>.bmp despite -o,
				// and the out folder is never made.
				sd.Run ("barcode", "-b", "B", "-c", "active/1", "-c", "active/2", "-o", "out/emp");
				Assert.Equal (0, sd.ExitCode);
				foreach (var caseNumber in new[] { "1", "2" })
				{
					AssertDecode (sd, caseNumber, "1001");
					AssertDecode (sd, caseNumber, "1002");
				}
				Assert.False (Directory.Exists (sd["out"]));

				sd.Run ("barcode", "-b", "B", "-c", "active\\9");
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("No case 'active\\9' in cabinet B", sd.Output);
			}
		}

		[Fact]
		public void StatusFilesDefaultToVerbNumberedInTheClientsFolderAndCountFollowsChanges()
		{
			using (var sd = Declaring ())
			{
				Directory.CreateDirectory (sd["sub"]);
				Action<ProcessStartInfo> inSub = s => s.WorkingDirectory = sd["sub"];

				sd.Run ("open", "cab");
				// Run from sub, create -s writes create1.json and status writes status1.json, both
				// in the client's working folder.
				sd.RunWith (inSub, "create", "../decl.xml", "-r", "avs", "-s");
				Assert.Single (CasesIn (sd["sub/create1.json"]));
				sd.RunWith (inSub, "status");
				Assert.Single (CasesIn (sd["sub/status1.json"]));

				// -n 3 bounds the series at st1..st3. st1 holds the one existing case, and the
				// creates of cases 2 and 3 bring st2 and st3. Case 4's create writes no st4,
				// although its folder exists.
				sd.RunWith (inSub, "status", "-n", "3", "st.json");
				for (var n = 2; n <= 4; n++)
				{
					sd.RunWith (inSub, "create", "../decl.xml", "-r", "avs");
				}

				Assert.Equal (new[] { 1, 2, 3 }, Enumerable.Range (1, 3).Select (n => CasesIn (sd[$"sub/st{n}.json"]).Count ()));
				Assert.False (File.Exists (sd["sub/st4.json"]));
				Assert.True (Directory.Exists (sd["cab/active/4"]));
				// No JSON landed in the sd folder itself, only in sub.
				Assert.Empty (Directory.GetFiles (sd.Folder, "*.json"));
			}
		}

		[Fact]
		public void CommandWithoutIdNeedsTheOnlyOpenCabinetAndAWrongIdSaysWhichAreOpen()
		{
			using (var sd = Declaring ())
			{
				sd.Run ("status");
				Assert.Contains ("No cabinet is open", sd.Output);

				sd.Run ("open", "one");
				// A cabinet is known by its -b name, else by its folder name, so the folder second
				// is known as two.
				sd.Run ("open", "second", "-b", "two");
				sd.Run ("status");
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("Several cabinets are open, name one with -b (open: one, two)", sd.Output);
				sd.Run ("status", "-b", "three");
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("Cabinet 'three' is not open (open: one, two)", sd.Output);

				// -b matches TWO to two regardless of case.
				sd.Run ("create", "decl.xml", "-r", "avs", "-b", "TWO");
				Assert.True (File.Exists (sd["second/active/1/declaration.xml"]));
				sd.Run ("close", "-b", "one");
				sd.Run ("status");
				Assert.Equal (0, sd.ExitCode);
				// With one cabinet left open, status works without -b again.
				Assert.Contains ($"status -- two ({sd["second"]})\n  active\\1:avs Created", sd.Output);
			}
		}

		[Fact]
		public void MergeAddsTheCasesOfAnotherFolderAsNewCasesRunsOnlyThemAndDeletesTheFolder()
		{
			using (var standIn = new StandIn ("--polls 1"))
			using (var sd = Declaring ())
			{
				sd.RunWith (standIn.Setup, "open", "src");
				sd.Run ("create", "decl.xml", "-r", "avs");
				sd.Run ("create", "decl.xml", "-r", "fak", "-r", "avs");
				sd.Run ("close");
				sd.Run ("open", "cab");
				sd.Run ("create", "decl.xml", "-r", "avs", "-k", "fast");

				// -d deletes the source folder after merging, and --run runs only the merged
				// cases.
				sd.Run ("merge", "src", "-d", "--run", "-w");

				Assert.Equal (0, sd.ExitCode);
				// The source cases are renumbered after the target's case 1, so source active\2
				// becomes active\3, keeping its receivers fak and avs.
				Assert.Contains ("merge -- 2 case(s) merged.\n  active\\2\n  active\\3\n", sd.Output);
				// active\1 stays Created, because only the merged cases ran.
				Assert.Contains ("  active\\1:avs Created\n  active\\2:avs ResultIntegrated\n  active\\3:fak ResultIntegrated\n  active\\3:avs ResultIntegrated\n", sd.Output);
				Assert.False (Directory.Exists (sd["src"]));
				Assert.Equal (BarcodeTests.Declaration, File.ReadAllText (sd["cab/active/3/declaration.xml"]));
				sd.Run ("log");
				Assert.Contains ($"active\\3 merged from {sd["src/active/2"]}", sd.Output);
			}
		}

		/// <summary>
		/// An sd whose folder holds the declaration decl.xml (two employees).
		/// </summary>
		internal static Sd Declaring()
		{
			var sd = new Sd ();
			File.WriteAllText (sd["decl.xml"], BarcodeTests.Declaration);
			return sd;
		}

		/// <summary>
		/// Each search starts at the index of the previous match, not after its end, so two equal
		/// parts can both match one occurrence.
		/// </summary>
		internal static void AssertInOrder(string text, params string[] parts)
		{
			var at = 0;
			foreach (var part in parts)
			{
				at = text.IndexOf (part, at, StringComparison.Ordinal);
				Assert.True (at >= 0, $"'{part}' missing or out of order in:\n{text}");
			}
		}

		private static JToken CasesIn(string statusPath)
		{
			return JObject.Parse (File.ReadAllText (statusPath))["Cases"];
		}

		private static void AssertDecode(Sd sd, string caseNumber, string employeeNumber)
		{
			// The image is expected in the case folder, named after that folder's declaration
			// file, and its path must appear in the output.
			var image = sd[$"cab/active/{caseNumber}/declaration-{employeeNumber}.bmp"];

			Assert.Contains (image, sd.Output);
			BarcodeTests.AssertDecodesTo (image, sd["decl.xml"], employeeNumber);
		}
	}
}
