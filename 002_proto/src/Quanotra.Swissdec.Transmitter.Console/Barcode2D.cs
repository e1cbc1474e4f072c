/*
 * Reads a declaration, keeps each Person element that carries an employee number, checks the
 * requested IDs against them, and renders each chosen Person's XML as a PDF417 image saved beside
 * the declaration or the output path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZXing;
using ZXing.PDF417;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Writes one PDF417 image per employee of a declaration, holding the employee's Person element
	/// (its XML, unindented).
	/// </summary>
	public static class Barcode2D
	{
		/// <summary>
		/// Writes the images of the employees of the options (all when none) and yields the path of each.
		/// </summary>
		public static IEnumerable<string> Write(IBarcode2DOptions options, string declarationPath)
		{
			// Person and EmployeeNumber match by local name at any depth, ignoring namespaces; the
			// number comes from a direct child first, else from the Particulars child, trimmed,
			// and persons without one are dropped.
			var employees = XDocument.Load (declarationPath).Descendants ()
				.Where (e => e.Name.LocalName == "Person")
				.Select (e => new { Person = e, Number = e.Elements ().Concat (e.Elements ().Where (c => c.Name.LocalName == "Particulars").Elements ()).FirstOrDefault (c => c.Name.LocalName == "EmployeeNumber")?.Value.Trim () })
				.Where (e => e.Number != null)
				.ToArray ();

			// Because the method is an iterator, this check and its exception run on the first
			// enumeration, not at the call, and before any image is written.
			var unknown = options.EmployeeIds.Except (employees.Select (e => e.Number)).ToArray ();

			if (unknown.Any ())
			{
				throw new CommandLineException (options, $"Unknown employee ID '{string.Join ("', '", unknown)}' in {declarationPath}");
			}

			var writer = new BarcodeWriter
			{
				Format  = BarcodeFormat.PDF_417,
				Options = new PDF417EncodingOptions { CharacterSet = "UTF-8" }
			};

			foreach (var employee in employees.Where (e => !options.EmployeeIds.Any () || options.EmployeeIds.Contains (e.Number)))
			{
				var path = GetImagePath (options, declarationPath, employee.Number);

				Directory.CreateDirectory (Path.GetDirectoryName (path));

				using (var image = writer.Write (employee.Person.ToString (SaveOptions.DisableFormatting)))
				{
					image.Save (path, options.ImageFormat);
				}

				yield return path;
			}
		}


		private static string GetImagePath(IBarcode2DOptions options, string declarationPath, string employeeNumber)
		{
			// A cabinet reference or a missing output path puts images next to the declaration;
			// otherwise the output path, relative to the client's folder, sets the folder and the
			// name stem.
			var path = options.OutputPath == null || options.CabinetReferenceId != null
				? declarationPath
				: Path.Combine (options.CurrentWorkingDirectory, options.OutputPath);

			// Example: C:\work\out.png, employee 42 and a DefaultExtension of .png give
			// C:\work\out-42.png.
			return Path.GetFullPath (Path.Combine (Path.GetDirectoryName (path), Path.GetFileNameWithoutExtension (path) + "-" + employeeNumber + options.DefaultExtension));
		}
	}
}
