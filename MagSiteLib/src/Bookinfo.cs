/*
 * Saves one book reference, an ASIN with a comment, as a small XML file for each keyword and
 * timestamp. It also draws text into PNG and GIF images that are reached by a URL built from the
 * text. BookInfo finds its files through FileLayout, and GetInfos recovers each timestamp from a
 * file name. BitmapText caches each text's URL per format, so an image is drawn only on the first
 * request for that text.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Linq;

#endregion

namespace MagSiteLib
{
	/// <summary>
	/// 本の情報を吟味するクラス
	/// </summary>
	public class BookInfo
	{
		#region コンストラクタ

		/// <summary>
		/// 本の情報を吟味するクラス
		/// </summary>		
		public BookInfo(string asin, string comment)
		{
			this.Asin = asin;
			this.Comment = comment;
		}

		public void Save(FullKeyword kw, DateTime dt)
		{
			// Writes a root element holding asin and comment, replacing any file already saved for
			// the same keyword and second.
			var xdoc = new XDocument(
				new XElement("root",
					new XElement("asin", this.Asin),
					new XElement("comment", this.Comment) ) );

			xdoc.Save( FileLayout.GetAsinContentFileName(kw, dt));
		}

		public static BookInfo Load(FullKeyword kw, DateTime dt)
		{
			var xdoc = XDocument.Load(FileLayout.GetAsinContentFileName(kw, dt));
			// Takes the first asin and comment elements anywhere in the file; First throws
			// InvalidOperationException if either one is missing.
			var asin = xdoc.Descendants("asin").First().Value;
			var comment = xdoc.Descendants("comment").First().Value;
			return new BookInfo(asin, comment);
		}

		public static IEnumerable<DateTime> GetInfos(FullKeyword kw, int year)
		{
			// As an iterator method, the directory is read only when enumeration starts, not when
			// GetInfos is called.
			var filenames = Directory.GetFiles(
				Path.GetDirectoryName(FileLayout.GetAsinContentSeachMask(kw, year)),
				Path.GetFileName(FileLayout.GetAsinContentSeachMask(kw, year)));

			foreach ( var filename in filenames)
			{
				// Names carry only MMddHHmmss, and the year comes from the argument; both are parsed
				// together, so 0229 is read in the argument's year. For example, 0102030405 with
				// year y gives month 1, day 2, 03:04:05 of y. A name in any other form throws
				// FormatException during enumeration.
				yield return DateTime.ParseExact(year.ToString("D4") +
						System.IO.Path.GetFileNameWithoutExtension(filename), "yyyyMMddHHmmss", null);
			}
		}
				
		public static void Remove(FullKeyword kw, DateTime dt)
		{
			File.Delete(FileLayout.GetAsinContentFileName(kw, dt));
		}

		#endregion

		#region データフィールド

		public readonly string Asin;
		public readonly string Comment;

		#endregion
	}

	/// <summary>
	/// 文字を画像に変換するクラス
	/// </summary>
	public class BitmapText
	{
		/// <summary>base64かけちゃうと／とか&lt;とか使って記事を壊すやつがいるので、これを回避</summary>
		public static string SpecialCharacterFixer(string text)
		{
			// Maps the base64 characters +, / and = to !, $ and -, and keeps all other characters.
			// For example, "ab?" encodes to YWI/, which becomes YWI$.
			System.Text.StringBuilder sb = new StringBuilder();
			
			foreach ( char c in text )
			{
				switch ( c )
				{
					case '+': sb.Append('!'); break;
					case '/': sb.Append('$'); break;
					case '=': sb.Append('-'); break;
					default: sb.Append(c); break;
				}
			}

			return sb.ToString();
		}

		public static string EncodeText(string text)
		{
			// Text becomes UTF-8 bytes, then base64, then goes through the fixer; "a" gives YQ==
			// and then YQ--.
			return SpecialCharacterFixer(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));			
		}
		private static void createBitmapTextFile(string text)
		{
			using (Font font = new Font(FontFamily.GenericSansSerif.Name, 12))
			{
				using (Bitmap tmpBitmap = new Bitmap(1, 1))
				{
					using (Graphics tmpBitmapGraphics = Graphics.FromImage(tmpBitmap))
					{
						// The 1x1 bitmap only supplies a Graphics to measure with; the measured
						// width and height are truncated to whole pixels.
						SizeF size = tmpBitmapGraphics.MeasureString(text, font);
						using(Bitmap descriptionBitmap = new Bitmap((int)size.Width, (int)size.Height))
						{ 
							using (Graphics graphics = Graphics.FromImage(descriptionBitmap))
							{
								// Draws white 12-point sans-serif text on a black background.
								graphics.Clear(Color.Black);
								using (System.Drawing.Brush brush = new SolidBrush(Color.White))
								{
									graphics.DrawString(text, font, brush, 0, 0);
								}
							}

							// Both formats are written on every draw, whichever one was requested.
							descriptionBitmap.Save(FileLayout.GetBitmapTextFilenamePng(text)
								, System.Drawing.Imaging.ImageFormat.Png);

							descriptionBitmap.Save(FileLayout.GetBitmapTextFilenameGif(text)
								, System.Drawing.Imaging.ImageFormat.Gif);

						}
					}
				}
			}
		}

		private static string getPictureUrl(string text, string extention, Hashtable table)
		{
			// Returns the cached URL when there is one; otherwise it draws the files and caches
			// the URL for this format only. The type lock keeps two requests from drawing the same
			// files or adding the same text at once.
			lock (typeof(BitmapText))
			{
				if (table[text] != null)
				{
					return (string)table[text];
				}

				createBitmapTextFile(text);

				// The URL is the external root header, then text/, then the encoded text, then the
				// extension.
				string url = FileLayout.ExternalDocumentRootURLHeader + "text/" + EncodeText(text) + extention;
				table.Add(text, url);

				return url;
			}
		}

		/// <summary>
		/// PNG形式の画像へのURLを返す
		/// </summary>
		public static string GetPictureUrlPng(string text)
		{
			return getPictureUrl(text, ".png", tablePng);
		}

		/// <summary>
		/// GIF形式の画像へのURLを返す
		/// </summary>
		public static string GetPictureUrlGif(string text)
		{
			return getPictureUrl(text, ".gif", tableGif);
		}

		public static void Reset()
		{
			// Clears only the URL caches; the files on disk stay, and the next request draws them
			// again.
			lock (typeof(BitmapText))
			{
				tablePng.Clear();
				tableGif.Clear();
			}
		}

		#region データフィールド

		private static Hashtable tablePng = new Hashtable();
		private static Hashtable tableGif = new Hashtable();

		#endregion
	}
}
