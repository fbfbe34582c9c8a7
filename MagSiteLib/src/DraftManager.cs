/*
 * Manages drafts stored as content files whose names hold a 14-character item ID, one separator
 * character, then the keyword. Every public method locks on the DraftManager type and rescans the
 * draft folder through its search mask, so the folder listing is the only record of which drafts
 * exist. Reserving an ID writes an empty body file at once, and that file keeps the ID taken.
 */
using System;
using System.IO;

namespace MagSiteLib
{
/// <summary>
/// Draftの管理を行います。
/// </summary>
	public class DraftManager
	{
		private static void notifyUpdate(ItemID itemID,FullKeyword oldKeyword,FullKeyword newKeyword)
		{
		}

		/// <summary>
		/// ドラフトアイテムを得ます。
		/// </summary>
		public static Item GetItem(ItemID draftItemID)
		{
			// The first file whose leading 14 characters equal the ID wins, and its keyword is
			// read from the 16th character onward. With no match, the shared dummy item is
			// returned.
			lock(typeof(DraftManager)) {
				string searchPath = FileLayout.GetDraftContentSearchMask();
				string[] list = Directory.GetFiles(Path.GetDirectoryName(searchPath),Path.GetFileName(searchPath));
				foreach(string fileName in list) {
					string bodyName = Path.GetFileNameWithoutExtension(fileName);
					if (bodyName.Length >= 14) {
						if (bodyName.Substring(0,14) == draftItemID.ID) {
							return new Item(new GetItemFileName(FileLayout.GetContentFileName),draftItemID,new FullKeyword(bodyName.Substring(15)));
						}
					}
				}
				return Item.DummyItem;
			}
		}

		/// <summary>
		/// 他のアイテムを新規ドラフトにダンプ（複写）します。
		/// </summary>
		/// <param name="templateItem">複写するアイテムです。</param>
		public static void AddDumplicatedDraftItem(Item templateItem,ItemID newItemID)
		{
			// Attachments are copied before Update writes the body file, so the new draft's body
			// appears only after its attachments are in place.
			lock(typeof(DraftManager)) {
				//ドラフトを作る。

				Item newItem = new Item(newItemID,templateItem,new GetItemFileName(FileLayout.GetContentFileName));

				//まずは、添付ファイルをコピー。
				ItemFileManager.CopyAttachedFiles(templateItem.ItemID,newItemID);

				//そしたら本文ファイルを生成。
				newItem.Update();

			}
		}

		/// <summary>
		/// ドラフトIDを予約します。
		/// </summary>
		public static ItemID ReserveDraftID(FullKeyword keyword)
		{
			lock(typeof(DraftManager)) {
				//現在時刻のアイテムが重複していないかどうかを調べる
				string searchPath = FileLayout.GetDraftContentSearchMask();
				string[] list = Directory.GetFiles(Path.GetDirectoryName(searchPath),Path.GetFileName(searchPath));
				// Tries postfix 0, 1, 2 and so on against the listing read once above. If drafts
				// already exist for 0 and 1, the loop stops at 2.
				int draftIdPostfix = 0;

				while (true) {
					bool isDuplicated = false;

	
					foreach(string fileName in list) {
						string bodyName = Path.GetFileNameWithoutExtension(fileName);

						if (bodyName.Length >= 14) {
							if (bodyName.StartsWith(ItemID.CreateDraftItemID(draftIdPostfix).ID)) {
								isDuplicated = true;
								break;
							}
						}
					}
					if (!isDuplicated) {
						break;
					}
					draftIdPostfix++;
				}
				ItemID itemID = ItemID.CreateDraftItemID(draftIdPostfix);

				//アイテムキーを取って空のコンテンツを作る。
				Item item = new Item(new GetItemFileName(FileLayout.GetContentFileName),itemID,keyword);
				lock (item) {
					item.Subject = "";
					item.BodyType =  MagSiteLib.EBodyType.MagML;
					item.Body = "";
					item.Update();
				}
				return itemID;
			}
		}

		/// <summary>
		/// ドラフトIDを削除します。
		/// </summary>
		/// <param name="itemID">削除するドラフトID。</param>
		public static void Remove(ItemID itemID)
		{
			// Only the first body file whose name starts with the ID is deleted. Attachments are
			// removed even when no body file was found.
			lock(typeof(DraftManager)) {
				string searchPath = FileLayout.GetDraftContentSearchMask();
				string[] list = Directory.GetFiles(Path.GetDirectoryName(searchPath),Path.GetFileName(searchPath));
				foreach(string fileName in list) {
					string bodyName = Path.GetFileNameWithoutExtension(fileName);
					if (bodyName.Length >= 14) {
						if (bodyName.StartsWith(itemID.ID)) {
							File.Delete(fileName);
							break;
						}
					}
				}
				ItemFileManager.RemoveAttachedFiles(itemID);
			}
		}

		/// <summary>
		/// Takes the first 14 characters of each matching file name and keeps those in valid ID
		/// format. Several files that share an ID give repeated entries.
		/// </summary>
		private static ItemID[] getList(string searchPath)
		{
			lock(typeof(DraftManager)) {
				string[] list = Directory.GetFiles(Path.GetDirectoryName(searchPath),Path.GetFileName(searchPath));
				System.Collections.ArrayList ids = new System.Collections.ArrayList();
				foreach(string fileName in list) {
					string name = Path.GetFileName(fileName);
					if (name.Length>=14) {
						string idText = Path.GetFileName(fileName).Substring(0,14);
						if (ItemID.IsValidIDFormat(idText)) {
							ids.Add(new ItemID(idText));
						}
					}
				}
				return (ItemID[])ids.ToArray(typeof(ItemID));
			}
		}

		/// <summary>
		/// 指定キーワードのドラフトリストを得ます。
		/// </summary>
		public static ItemID[] GetList(FullKeyword keyword)
		{
			return getList(FileLayout.GetDraftContentSearchMask(keyword));
		}

		/// <summary>
		/// ドラフトリストを得ます。
		/// </summary>
		public static ItemID[] GetList()
		{
			return getList(FileLayout.GetDraftContentSearchMask());
		}

		/// <summary>
		/// 指定Idの本文ファイルのタイムスタンプを得ます。
		/// </summary>
		public static DateTime GetItemTimeStamp(ItemID itemID)
		{
			// Throws for a non-draft ID or for an ID with no draft file; otherwise it returns the
			// body file's last write time. GetItem runs inside the same lock, which works because
			// C# locks are reentrant.
			lock(typeof(DraftManager)) {
				if (!itemID.IsDraftItemID())   //ドラフトIDではない指定
					throw new InvalidOperationException("DraftManager.GetItemTimeStampはドラフトにのみ使用できます。");

				Item item = GetItem(itemID);
				if (item.IsDummyItem())
					throw new InvalidOperationException("DraftManager.GetItemTimeStampに存在しないドラフトIDが指定されました。");

				return File.GetLastWriteTime(FileLayout.GetContentFileName(itemID,item.Keyword));
			}
		}

		/// <summary>
		/// Swaps the draft mask's extension for .bak, then deletes each backup whose same-named
		/// file with the original extension is gone. For example, X.bak is deleted when X has no
		/// body file.
		/// </summary>
		private static void removeAloneBackupFiles()
		{
			string mask = FileLayout.GetDraftContentSearchMask();	//bakファイルはないので。
			string orgExtension = Path.GetExtension(mask);
			string bakMask = Path.ChangeExtension(mask,".bak");
			string[] bakFiles = Directory.GetFiles(Path.GetDirectoryName(bakMask),Path.GetFileName(bakMask));
			foreach(string bak in bakFiles) {
				string mayOrigin = Path.ChangeExtension(bak,orgExtension);
				if (!File.Exists(mayOrigin)) {
					File.Delete(bak);
				}
			}
		}

		/// <summary>
		/// ドラフトの掃除。対応する本文ファイルのないバックアップファイルを削除します。
		/// </summary>
		public static void HouseKeep()
		{
			lock(typeof(DraftManager)) {
				removeAloneBackupFiles();
			}
		}

		/// <summary>
		/// 指定IDのドラフトがすでに存在するかを得る。
		/// </summary>
		public static bool IsExist(ItemID draftItemID)
		{
			// Uses the same exact 14-character match as GetItem.
			lock(typeof(DraftManager)) {
				string searchPath = FileLayout.GetDraftContentSearchMask();
				string[] list = Directory.GetFiles(Path.GetDirectoryName(searchPath),Path.GetFileName(searchPath));
				foreach(string fileName in list) {
					string bodyName = Path.GetFileNameWithoutExtension(fileName);
					if (bodyName.Length >= 14) {
						if (bodyName.Substring(0,14) == draftItemID.ID) {
							return true;
						}
					}
				}
				return false;
			}
		}
	}
}
