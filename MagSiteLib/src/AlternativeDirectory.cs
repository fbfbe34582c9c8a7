/*
 * Moves a directory tree file by file: each file is copied into the destination, replacing any
 * file of the same name, then deleted; subdirectories are moved recursively, and the emptied
 * source is removed.
 */
using System.IO;

namespace MagSiteLib {
	/// <summary>
	/// ディレクトリをムーヴする機能をStaticメソッドで持っています。
	/// </summary>
	public static class AlternativeDirectory {
		/// <summary>
		/// ディレクトリをムーヴ（大挙してファイルをムーヴ）する機能をStaticメソッドで持っています。
		/// </summary>
		public static void Move(string sourceDirName, string destDirName) {
			if (!Directory.Exists(sourceDirName)) {
				throw new IOException(sourceDirName + "を" + destDirName + "に名前変更しようとしましたが、ソース側が存在しせん。");
			}

			Directory.CreateDirectory(destDirName);

			foreach (string filename in Directory.GetFiles(sourceDirName)) {
				File.Copy(filename, Path.Combine(destDirName, Path.GetFileName(filename)), true);
				File.Delete(filename);
			}

			foreach (string dirName in Directory.GetDirectories(sourceDirName)) {
				Move(dirName, Path.Combine(destDirName, Path.GetFileName(dirName)));
			}
			// This runs last, after every file and subdirectory has been moved out, because the
			// source directory must be empty before it can be deleted.
			Directory.Delete(sourceDirName);
		}
	}
}
