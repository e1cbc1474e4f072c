/*
 * Runs the sd program's barcode command and decodes the images with ZXing. Each employee of a
 * declaration gets one PDF417 image, whose text is the unformatted Person element holding that
 * employee number.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZXing;

namespace Quanotra.Tests.Program
{
	public class BarcodeTests
	{
		/// <summary>
		/// The second person's number sits under Particulars, so lookups must search descendants,
		/// not direct children. The non-ASCII names carry the encoding through the barcode.
		/// </summary>
		public const string Declaration =
			"<DeclareSalary xmlns='urn:test'><Staff>" +
			"<Person><EmployeeNumber>1001</EmployeeNumber><Lastname>Müller</Lastname></Person>" +
			"<Person><Particulars><EmployeeNumber>1002</EmployeeNumber><Lastname>Jovanović</Lastname></Particulars></Person>" +
			"</Staff></DeclareSalary>";

		[Theory]
		[InlineData ("bmp")]
		[InlineData ("gif")]
		[InlineData ("png")]
		public void ClientWritesOneImagePerEmployeeThatDecodesToItsData(string format)
		{
			using (var sd = new Sd ())
			{
				File.WriteAllText (sd["decl.xml"], Declaration);

				sd.Run ("barcode", "decl.xml", "-f", format, "-o", "out/emp");

				Assert.Equal (0, sd.ExitCode);
				// The barcode command runs without starting a server.
				Assert.DoesNotContain ("Starting server", sd.Output);
				AssertDecodesTo (sd["out/emp-1001." + format], sd["decl.xml"], "1001");
				AssertDecodesTo (sd["out/emp-1002." + format], sd["decl.xml"], "1002");
			}
		}

		[Fact]
		public void UnknownEmployeeIsAnErrorAndWritesNothing()
		{
			using (var sd = new Sd ())
			{
				File.WriteAllText (sd["decl.xml"], Declaration);

				sd.Run ("barcode", "decl.xml", "-i", "1001", "-i", "42");

				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains ("Unknown employee ID '42'", sd.Output);
				// The request also names 1001, which is valid, yet no decl-* file appears: one
				// unknown ID stops the whole command.
				Assert.Empty (Directory.GetFiles (sd.Folder, "decl-*"));
			}
		}

		internal static void AssertDecodesTo(string imagePath, string declarationPath, string employeeNumber)
		{
			var person = XDocument.Load (declarationPath).Descendants ()
				.Single (e => e.Name.LocalName == "Person" && e.Descendants ().Any (c => c.Name.LocalName == "EmployeeNumber" && c.Value == employeeNumber));

			using (var bitmap = (Bitmap) Image.FromFile (imagePath))
			{
				var reader = new BarcodeReader { Options = { PossibleFormats = new[] { BarcodeFormat.PDF_417 } } };

				// Decode gives null when it finds no barcode, which fails the comparison instead
				// of throwing.
				Assert.Equal (person.ToString (SaveOptions.DisableFormatting), reader.Decode (bitmap)?.Text);
			}
		}
	}
}
