/*
 * Tests attached-file handling and picture output on a fresh site: copying, moving and removing an
 * item's attached and resize-cache folders with their .bak backups, resized copies, orientation
 * fixing, text drawn into PNG and GIF files, and book notes saved and listed by date.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class FileAndPictureTests
	{
		private static readonly ItemID a = new ItemID("20240101000001"), b = new ItemID("20240101000002");

		/// <summary>
		/// Returns every file under dir as a sorted relative path, or null when the folder is
		/// absent, so a missing folder can be told from an empty one.
		/// </summary>
		private static string[] Names(string dir)
		{
			return Directory.Exists(dir)
				? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray()
				: null;
		}

		/// <summary>
		/// Saves a blank bitmap whose format may differ from the file name's extension.
		/// </summary>
		private static void Picture(string path, int w, int h, ImageFormat format)
		{
			using (Bitmap bmp = new Bitmap(w, h)) {
				bmp.Save(path, format);
			}
		}

		[Fact]
		public void CopyKeepsDestinationBackupMoveTakesOverAndRemoveDeletesAll()
		{
			TestSite.Fresh();
			File.WriteAllText(FileLayout.GetAttachedFileName(a, "x.txt"), "new");
			Directory.CreateDirectory(Path.Combine(FileLayout.GetAttachedDirectoryNameWithoutMkDir(a), "sub"));
			File.WriteAllText(Path.Combine(FileLayout.GetAttachedDirectoryNameWithoutMkDir(a), "sub", "y"), "");
			File.WriteAllText(FileLayout.GetResizeCacheFileName(a, 120, "p.png"), "");
			File.WriteAllText(FileLayout.GetAttachedFileName(b, "old.txt"), "old");
			File.WriteAllText(FileLayout.GetResizeCacheFileName(b, 300, "q.png"), "");

			// Copying is expected to move b's old attached and resize folders to .bak, leave a's
			// files in place and bring over subfolders and sizes.
			ItemFileManager.CopyAttachedFiles(a, b);
			string attB = FileLayout.GetAttachedDirectoryNameWithoutMkDir(b), resB = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(b);
			Assert.Equal(new[] { "sub/y", "x.txt" }, Names(attB));
			Assert.Equal(new[] { "old.txt" }, Names(attB + ".bak"));
			Assert.Equal(new[] { "120/p.png" }, Names(resB));
			Assert.Equal(new[] { "300/q.png" }, Names(resB + ".bak"));
			Assert.Equal(new[] { "sub/y", "x.txt" }, Names(FileLayout.GetAttachedDirectoryNameWithoutMkDir(a)));

			// An ID with no attached folder copies nothing and leaves b as it was.
			ItemFileManager.CopyAttachedFiles(new ItemID("20240101000003"), b);
			Assert.Equal(new[] { "sub/y", "x.txt" }, Names(attB));

			File.WriteAllText(FileLayout.GetAttachedFileName(a, "z.txt"), "");
			File.Delete(FileLayout.GetAttachedFileName(a, "x.txt"));
			// Moving replaces b again, so b's previous files, the earlier copy of a, become the
			// .bak, and a's folder disappears.
			ItemFileManager.MoveAttachedFiles(a, b);
			Assert.Equal(new[] { "sub/y", "z.txt" }, Names(attB));
			Assert.Equal(new[] { "sub/y", "x.txt" }, Names(attB + ".bak"));
			Assert.Null(Names(FileLayout.GetAttachedDirectoryNameWithoutMkDir(a)));

			ItemFileManager.RemoveAttachedFiles(b);
			Assert.Null(Names(attB));
			Assert.Null(Names(attB + ".bak"));
			Assert.Null(Names(resB));
			Assert.Null(Names(resB + ".bak"));
		}

		[Fact]
		public void ResizedCopiesKeepAspectInFormatOfFileNameBelowLimit()
		{
			TestSite.Fresh();
			// A PNG saved under a .JPG name; with limit 700 the sizes 120, 300 and 600 are made,
			// 640 by 480 at width 300 gives 300 by 225, and the output is JPEG because of the
			// name.
			Picture(FileLayout.GetAttachedFileName(a, "p.JPG"), 640, 480, ImageFormat.Png);
			ResizeManager.GenerateResizedPictures(a, "p.JPG", 700);
			Assert.Equal(new[] { "120/p.JPG", "300/p.JPG", "600/p.JPG" }, Names(FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(a)));
			using (Image img = Image.FromFile(FileLayout.GetResizeCacheFileName(a, 300, "p.JPG"))) {
				Assert.Equal(new Size(300, 225), img.Size);
				Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
			}
		}

		[Fact]
		public void FixOrientationLeavesPictureWithoutOrientationUntouched()
		{
			string path = Path.Combine(TestSite.Fresh(), "p.jpg");
			Picture(path, 40, 20, ImageFormat.Jpeg);
			byte[] before = File.ReadAllBytes(path);
			ResizeManager.FixOrientation(path);
			Assert.Equal(before, File.ReadAllBytes(path));
		}

		[Fact]
		public void BitmapTextDrawsBothFormatsOnceAndNamesThemByEncodedText()
		{
			string dir = TestSite.Fresh();
			Assert.Equal("YWI$", BitmapText.EncodeText("ab?"));
			string text = "a+b@例.jp";
			string url = BitmapText.GetPictureUrlPng(text);
			Assert.Equal("/abc/text/" + BitmapText.EncodeText(text) + ".png", url);
			// Both files are expected at once; after the PNG is deleted, its URL alone doesn't
			// redraw it, but asking for the GIF brings it back.
			string png = FileLayout.GetBitmapTextFilenamePng(text), gif = FileLayout.GetBitmapTextFilenameGif(text);
			using (Image img = Image.FromFile(png)) {
				Assert.True(img.Width > 20 && img.Height > 5);
			}
			Assert.True(File.Exists(gif));
			File.Delete(png);
			Assert.Equal(url, BitmapText.GetPictureUrlPng(text));
			Assert.False(File.Exists(png));
			Assert.EndsWith(".gif", BitmapText.GetPictureUrlGif(text));
			Assert.True(File.Exists(png));
		}

		[Fact]
		public void BookInfoRoundTripsAndListsTimesOfItsYear()
		{
			TestSite.Fresh();
			FullKeyword kw = TestSite.Section("root", "a");
			DateTime t = new DateTime(2023, 4, 5, 6, 7, 8);
			// The comment has non-ASCII text and an ampersand to check they survive saving, and
			// the leap-day note in another year checks that GetInfos lists by year.
			new BookInfo("4000000000", "良い本 & more").Save(kw, t);
			DateTime leapDay = new DateTime(2024, 2, 29, 1, 2, 3);
			new BookInfo("x", "y").Save(kw, leapDay);
			BookInfo back = BookInfo.Load(kw, t);
			Assert.Equal("4000000000", back.Asin);
			Assert.Equal("良い本 & more", back.Comment);
			Assert.Equal(new[] { t }, BookInfo.GetInfos(kw, 2023));
			Assert.Equal(new[] { leapDay }, BookInfo.GetInfos(kw, 2024));
			BookInfo.Remove(kw, t);
			Assert.Empty(BookInfo.GetInfos(kw, 2023));
		}
	}
}
