/*
 * Tells picture files from other attached files by their extension, and the format to save a
 * picture in.
 */
using System.Drawing.Imaging;
using System.IO;

namespace MagSiteLib
{
	public class FileExtentionManager
	{
		public static bool IsBitmap(string fileName)
		{
			return FileNameToImageFormat(fileName) != null;
		}

		public static ImageFormat FileNameToImageFormat(string fileName)
		{
			switch (Path.GetExtension(fileName).ToLowerInvariant()) {
				case ".jpg":
				case ".jpeg":
					return ImageFormat.Jpeg;
				case ".gif":
					return ImageFormat.Gif;
				case ".png":
					return ImageFormat.Png;
				case ".bmp":
					return ImageFormat.Bmp;
				default:
					return null;
			}
		}
	}
}
