/*
 * Lists the image file formats that can be chosen for output.
 */
namespace Quanotra.Swissdec.Transmitter
{
	public enum ImageFormatKind
	{
		Bmp,
		Gif,
		Png
	}
}
