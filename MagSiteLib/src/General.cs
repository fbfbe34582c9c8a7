/*
 * Static entry points that change or query site content. They add items from an exported XML
 * column or from text, publish drafts as new content or copy them over existing content, change an
 * item's keyword, delete items, and walk the keyword hierarchy and neighbouring items. Hierarchy
 * questions go to SectionDefManager and content lookups go to ContentFileAccessLayer. Each change
 * to an item's categories is mirrored into the shared Category objects from
 * CategoryManager.OnlyOneCache and followed by Update, so the category files match the items. Both
 * draft-publishing paths run DateLimitCheck before anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace MagSiteLib
{
	public static class General
	{
		public static bool IsKeyword( FullKeyword keyword )
		{
			// The empty keyword counts as valid even though it has no section definition.
			if( keyword.IsNoKeyword() )
			{
				return true;
			}
			return SectionDefManager.IsSectionDef(keyword);
		}

		//	Enumerates the keywords exactly one level below keyword.
		//	- - - - - -
		public static IEnumerable<FullKeyword> EnumerateOneLevelSubKeywordList( FullKeyword keyword )
		{
			// For keyword {"a"} this accepts {"a","b"} but rejects {"a","b","c"} and {"b","x"},
			// because the length must be exactly one more and the leading parts must match.
			foreach( var c in SectionDefManager.EnumerateKeywordsInSectionDefs().Where(c=>c.Keywords.Length == keyword.Keywords.Length+1 && keyword.Keywords.SequenceEqual(c.Keywords.Take(keyword.Keywords.Length))))
			{
				yield return c;
			}
		}
		public static IEnumerable<FullKeyword> EnumrateSubKeywordList( FullKeyword keyword )
		{
			// Every deeper descendant qualifies, for example {"a","b"} and {"a","b","c"} for
			// {"a"}; the keyword itself is excluded because the length must be greater.
			foreach( var c in SectionDefManager.EnumerateKeywordsInSectionDefs().Where(c=>c.Keywords.Length > keyword.Keywords.Length && keyword.Keywords.SequenceEqual(c.Keywords.Take(keyword.Keywords.Length))) )
			{
				yield return c;
			}
		}

		public static ItemID GetLatestItemID( FullKeyword keyword )
		{
			// The first entry the enumeration yields is taken as the latest one; with no entries
			// the method returns NoItem.
			ContentEntry entry = ContentFileAccessLayer.EnumerateContentEntries(keyword).FirstOrDefault();
			if( entry == null )
			{
				return ItemID.NoItem;
			}
		   return entry.ID;
		}

		public static bool IsTerminalKeyword( FullKeyword keyword )
		{
			return (! EnumrateSubKeywordList( keyword ).Any() );
		}

		//****************************************
		//	日付制限（reserved CONTENTを公開してしまったりする事故防止）
		//****************************************
		private static void DateLimitCheck()
		{
			DateLimitChecker.Check( DateTime.Now , Customize.DateTimeToUse );
		}

		//	success:null,otherwise:error message
		public static string AddItemFromWebService( FullKeyword keyword , ItemID itemID , string rootShortKeyword , string xmlcol , int accessCount )
		{
			if( ! ShortKeywordFinder.IsShortKeyword( rootShortKeyword ) )
			{
				return rootShortKeyword + "は短いキーワードではありません。";
			}
			XmlDocument document = new XmlDocument();
			// LoadXml throws on malformed input, and that exception propagates instead of coming
			// back as a message string.
			document.LoadXml(xmlcol);
			List<string> keywordList = ShortKeywordFinder.GetFullKeyword( rootShortKeyword ).Keywords.ToList();
			// For example, if the root short keyword maps to {"news","tech"} and the keyword is
			// {"old","sub"}, Skip(1) drops "old" and the result is {"news","tech","sub"}.
			keywordList.AddRange( keyword.Keywords.Skip(1) );

			FullKeyword itemKeyword = new FullKeyword( keywordList.ToArray() );

			if( ! SectionDefManager.IsSectionDef( itemKeyword ) )
			{
				// Prefixes are checked from the shortest upwards, so a parent definition exists
				// before its child; each missing one gets a fresh short keyword and is saved at
				// once.
				for ( int c = 1 ; c <= keywordList.Count() ; c ++ )
				{
					//	存在しない階層のsectiondefを作っておく
					FullKeyword subKeyword = new FullKeyword( keywordList.Take(c).ToArray() );
					if( ! SectionDefManager.IsSectionDef( subKeyword ) )
					{
						SectionDef newSectionDef = SectionDefManager.AddKeyword( subKeyword );
						newSectionDef.GetRawSectionDef().ShortKeyword = ShortKeywordFinder.GetNewShortKeyword();
						newSectionDef.Update();
					}
				}
			}

			//	重複するIDは日付を1秒ずつずらす
			while( ContentFileAccessLayer.IsExist( itemID ) )
			{
				// For example, if 12:00:00 and 12:00:01 are both taken, the ID ends at 12:00:02;
				// the shifted ID is then used for the file and for the categories.
				itemID = new ItemID( itemID.GetDateTime().AddSeconds( 1 ) );
			}

			Item item = new Item( itemKeyword , itemID , document , FileLayout.GetContentFileName );
			item.Update();
			foreach( string category in item.GetCategoryNames() )
			{
				Category cateobj = CategoryManager.OnlyOneCache.GetCategory( category );
				cateobj.Add( itemID.ID );
				cateobj.Update();
			}
			// The given access count is recorded with a date two years before now.
			ContentAccessRanking.AppendAccessedDate( itemID , DateTime.Now.AddYears(-2) , accessCount );

			return null;
		}

		//	記事を追加する
		public static void AddItem( ItemID itemID , string subject , EBodyType bodyType , string body , FullKeyword keyword , Item.AttachedFile[] attachedFiles=null )
		{
			if( null == attachedFiles )
			{
				// A null argument is replaced by an empty array, so the loop below simply runs
				// zero times.
				attachedFiles = new Item.AttachedFile[0];
			}

			Item item = new Item( itemID , keyword );
			item.Subject = subject;
			item.BodyType = bodyType;
			item.Body = body;

			// Clearing first makes the item hold exactly the files passed in.
			item.ClearAttachedFiles();
			foreach( Item.AttachedFile file in attachedFiles )
			{
				item.AddAttahedFile( file.Number , file.FileName , file.Name , file.PixelSize , file.DisabledInMenu );
			}
			item.Update();
		}

		public static void AddItemFromUnderConstructionDraftItem( ItemID underConstructionItemID , ItemID normalItemID )
		{
			DateLimitCheck();

			// Both checks run before anything moves, so a rejected call leaves the draft and its
			// files untouched.
			if( ContentFileAccessLayer.IsExist( normalItemID ) )
			{
				throw new IdAlreadyExistException( "指定された日付時刻は既に使用されています。別の日付時刻をお使い下さい。" );
			}
			if( normalItemID.IsDraftItemID() )
			{
				throw new ApplicationException("ID " + normalItemID.ID + "はドラフト用なので、正規コンテンツとしては追加できません。");
			}
			Item draft = DraftManager.GetItem( underConstructionItemID );

			// Steps run in this order: move the files, update the categories, write the content,
			// and remove the draft last; if a later step throws, the draft is still there.
			ItemFileManager.MoveAttachedFiles( underConstructionItemID , normalItemID );

			foreach( string category in draft.GetCategoryNames() )
			{
				Category cateobj = CategoryManager.OnlyOneCache.GetCategory( category );
				cateobj.Add( normalItemID.ID );
				cateobj.Update();
			}

			//	contentを作成
			Item item = new Item( normalItemID , draft , FileLayout.GetContentFileName );
			item.Update();
			//	draftを削除
			DraftManager.Remove( underConstructionItemID );
		}

		public static void ReplaceItemWithDuplicatedDraftItem( ItemID duplicatedDraftItemID , ItemID normalItemID )
		{
			DateLimitCheck();

			Item draft = DraftManager.GetItem( duplicatedDraftItemID );
			ItemFileManager.MoveAttachedFiles( duplicatedDraftItemID , normalItemID );

			Item contentItem = ContentFileAccessLayer.GetItem( normalItemID );
			// The lock covers both the category comparison and the copy, so other code that locks
			// the same item does not see a half-updated state.
			lock( contentItem )
			{
				foreach( string category in draft.GetCategoryNames() )
				{
					// A category difference is applied in both directions: with draft {A,B} and
					// content {B,C}, the ID is added to A, removed from C, and B is left alone.
					if( contentItem.GetCategoryNames().Contains(category) == false )
					{
						Category cateobj = CategoryManager.OnlyOneCache.GetCategory( category );
						cateobj.Add( normalItemID.ID );
						cateobj.Update();
					}
				}
				foreach( string category in contentItem.GetCategoryNames() )
				{
					if( draft.GetCategoryNames().Contains( category ) == false )
					{
						Category cateobj = CategoryManager.OnlyOneCache.GetCategory( category );
						cateobj.Remove( normalItemID.ID );
						cateobj.Update();
					}
				}
				contentItem.CopyFrom( draft );
				contentItem.Update();
			}

			DraftManager.Remove( duplicatedDraftItemID );
		}

		public static void ReplaceKeywordItem( Item item , FullKeyword newkw )
		{
			// Only the keyword changes and is saved; the category lists are not touched.
			item.Keyword = newkw;
			item.Update();
		}

		public static void Remove( ItemID itemID )
		{
			// The file name depends on the keyword looked up for this ID, so the lookup has to
			// happen before deletion; ClearCache comes last so that cached listings drop the item.
			// The ID leaves every category the item is filed under before its file goes.
			foreach( string category in ContentFileAccessLayer.GetItem( itemID ).GetCategoryNames() )
			{
				Category cateobj = CategoryManager.OnlyOneCache.GetCategory( category );
				cateobj.Remove( itemID.ID );
				cateobj.Update();
			}
			File.Delete( FileLayout.GetContentFileName( itemID , ContentFileAccessLayer.GetFullKeywordFromItemId(itemID) ) );
			ItemFileManager.RemoveAttachedFiles( itemID );
			ContentAccessRanking.RemoveItem( itemID );
			TrackBackRecordManager.RemoveContent( itemID );
			ContentFileAccessLayer.ClearCache( );
		}

		public static ItemID GetNextItemIDByKeyword( ItemID itemID , FullKeyword targetKeyword )
		{
			ItemID nextItemID = ItemID.NoItem;

			// Returns the entry enumerated just before itemID: for the order [C,B,A], B gives C;
			// the first entry gives the initial NoItem, and an ID that is absent also gives
			// NoItem.
			foreach( ContentEntry entry in ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(targetKeyword) )
			{
				if( entry.ID == itemID )
				{
					return nextItemID;
				}
				nextItemID = entry.ID;
			}
			return ItemID.NoItem;
		}

		public static ItemID GetPrevItemIDByKeyword( ItemID itemID , FullKeyword targetKeyword )
		{
			// Skips entries until itemID and returns the one right after it: for [C,B,A], B gives
			// A; the last entry and an absent ID give NoItem, and each Any call enumerates the
			// sequence again.
			IEnumerable<ContentEntry> entriesFromItem = ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(targetKeyword).SkipWhile(c=>c.ID != itemID);
			if( ! entriesFromItem.Any() )
			{
				return ItemID.NoItem;
			}
			IEnumerable<ContentEntry> entries = entriesFromItem.Skip(1);
			if( !entries.Any() )
			{
				return ItemID.NoItem;
			}
			ContentEntry entryPrev = entries.FirstOrDefault();
			if( entryPrev == null )
			{
				return ItemID.NoItem;
			}
			return entryPrev.ID;
		}
	}
}
