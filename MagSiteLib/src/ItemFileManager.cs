/*
 * Copies or moves an item's attached-file directory and its resize-cache directory to another
 * item, keeping the destination's previous contents under a backup name, and passes an item's
 * directories to removeDirectoryIfExist on removal. Every public method holds the same type lock,
 * so these operations never interleave. A copy builds complete .tmp copies of both trees before
 * touching either destination. Both copy and move then commit by renaming the existing destination
 * to its backup name and putting the new tree in its place.
 */
using System.IO;

namespace MagSiteLib {
	public class ItemFileManager {
		private static void removeDirectoryIfExist(string directoryPath) {
			if (!Directory.Exists(directoryPath)) {
				return;
			}
			Directory.Delete(directoryPath, true);
		}
		/// <summary>
		/// Creates the destination when it is absent, then copies files and recurses into
		/// subdirectories of the same name; File.Copy is called without overwrite, so a file
		/// already present in the destination throws IOException.
		/// </summary>
		private static void recursiveCopy(string srcDirectory, string dstDirectory) {
			if (!Directory.Exists(dstDirectory)) {
				Directory.CreateDirectory(dstDirectory);
			}
			foreach (string filename in Directory.GetFiles(srcDirectory)) {
				File.Copy(filename, Path.Combine(dstDirectory, Path.GetFileName(filename)));
			}
			foreach (string directoryName in Directory.GetDirectories(srcDirectory)) {
				recursiveCopy(directoryName, Path.Combine(dstDirectory, Path.GetFileName(directoryName)));
			}
		}
		/// <summary>
		/// Returns false without copying when the source is missing, and the commit step then
		/// leaves that destination as it is.
		/// </summary>
		private static bool copySub(string srcDirectory, string dstDirectory, string tempDirectory, string bakDirectory) {
			if (Directory.Exists(srcDirectory)) {
				removeDirectoryIfExist(tempDirectory);
				recursiveCopy(srcDirectory, tempDirectory);
				removeDirectoryIfExist(bakDirectory);
				return true;
			} else {
				return false;
			}
		}
		public static void CopyAttachedFiles(ItemID srcItemID, ItemID dstItemID) {
			lock (typeof(ItemFileManager)) {
				// move or remove attached files.
				string srcAttachedDirectory = FileLayout.GetAttachedDirectoryNameWithoutMkDir(srcItemID);
				string dstAttachedDirectory = FileLayout.GetAttachedDirectoryNameWithoutMkDir(dstItemID);
				// Built beside the destination: a destination named X is staged as X.tmp.
				string tempAttachedDirectory = dstAttachedDirectory + ".tmp";
				string bakAttachedDirectory = FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(dstItemID);

				bool isAttachedMoved = copySub(
					srcAttachedDirectory, dstAttachedDirectory, tempAttachedDirectory, bakAttachedDirectory);

				// move or remove resize cache files.
				string srcResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(srcItemID);
				string dstResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(dstItemID);
				string tempResizeCacheDirectory = dstResizeCacheDirectory + ".tmp";
				string bakResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(dstItemID);

				bool isResizeCacheMoved = copySub(
					srcResizeCacheDirectory, dstResizeCacheDirectory, tempResizeCacheDirectory, bakResizeCacheDirectory);

				// commit.
				if (isAttachedMoved) {
					if (Directory.Exists(dstAttachedDirectory)) {
						AlternativeDirectory.Move(dstAttachedDirectory, bakAttachedDirectory);
					}
					AlternativeDirectory.Move(tempAttachedDirectory, dstAttachedDirectory);
				}
				if (isResizeCacheMoved) {
					if (Directory.Exists(dstResizeCacheDirectory)) {
						AlternativeDirectory.Move(dstResizeCacheDirectory, bakResizeCacheDirectory);
					}
					AlternativeDirectory.Move(tempResizeCacheDirectory, dstResizeCacheDirectory);
				}
			}
		}
		/// <summary>
		/// Nothing is staged here: the source directory itself is passed to
		/// AlternativeDirectory.Move as the new destination.
		/// </summary>
		public static void MoveAttachedFiles(ItemID srcItemID, ItemID dstItemID) {
			lock (typeof(ItemFileManager)) {
				bool isAttachedMoved = false;
				bool isResizeCacheMoved = false;

				// move or remove attached files.
				string srcAttachedDirectory = FileLayout.GetAttachedDirectoryNameWithoutMkDir(srcItemID);
				string dstAttachedDirectory = FileLayout.GetAttachedDirectoryNameWithoutMkDir(dstItemID);
				string bakAttachedDirectory = FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(dstItemID);

				// move or remove resize cache files.
				string srcResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(srcItemID);
				string dstResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(dstItemID);
				string bakResizeCacheDirectory = FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(dstItemID);

				// attached files
				if (Directory.Exists(srcAttachedDirectory)) {
					isAttachedMoved = true;
					removeDirectoryIfExist(bakAttachedDirectory);
				}

				// resize cache files
				if (Directory.Exists(srcResizeCacheDirectory)) {
					isResizeCacheMoved = true;
					removeDirectoryIfExist(bakResizeCacheDirectory);
				}

				// commit.
				if (isAttachedMoved) {
					if (Directory.Exists(dstAttachedDirectory)) {
						AlternativeDirectory.Move(dstAttachedDirectory, bakAttachedDirectory);
					}
					AlternativeDirectory.Move(srcAttachedDirectory, dstAttachedDirectory);
				}
				if (isResizeCacheMoved) {
					if (Directory.Exists(dstResizeCacheDirectory)) {
						AlternativeDirectory.Move(dstResizeCacheDirectory, bakResizeCacheDirectory);
					}
					AlternativeDirectory.Move(srcResizeCacheDirectory, dstResizeCacheDirectory);
				}
			}
		}
		/// <summary>
		/// Passes both the current and the backup names of the item's attached and resize-cache
		/// directories, under the same lock used for copying and moving.
		/// </summary>
		public static void RemoveAttachedFiles(ItemID itemID) {
			lock (typeof(ItemFileManager)) {
				// clear backup.
				removeDirectoryIfExist(FileLayout.GetAttachedDirectoryNameWithoutMkDir(itemID));
				removeDirectoryIfExist(FileLayout.GetAttachedDirectoryNameForBackupWithoutMkDir(itemID));
				removeDirectoryIfExist(FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(itemID));
				removeDirectoryIfExist(FileLayout.GetResizeCacheDirectoryNameForBackupWithoutMkDir(itemID));
			}
		}
	}
}
