/*
 * Resolves article IDs and keyword contents against two stores: drafts held by DraftManager and
 * published content read through ContentFileAccessLayer. GetItem routes by the kind of ID, and
 * IsNoItemKeyword treats a keyword as empty only when both stores have nothing under it.
 */
using System;
using System.Linq;
using System.Web.UI;

using NestedHtmlWriter;

namespace MagSiteLib {
  public class GeneralContentsHandler {

    // IDから記事（Item型）を検索し返す
    // IDからドラフトまたは記事（XMLファイル経由）から記事（Item型）を検索し返す
    public static Item GetItem ( ItemID itemID )
    {
      // A no-item ID returns the dummy before either store is queried.
      if ( itemID.IsNoItem() ) // 記事が指定されていない場合は、
        return Item.DummyItem; // ダミーのアイテムを返す
      // 記事がドラフトの場合は、ドラフト記事（ItemDraft型のクラス）のドラフト（Draft型のクラス）を探し、返す
      return
        itemID.IsDraftItemID() ?
          DraftManager.GetItem( itemID )
        : // それ以外の場合は、ファイルから探して返す
          ContentFileAccessLayer.GetItem( itemID );
    }

    // その「キーワード」（IndexItem型のクラス）の配下に記事が無いかどうかを調べる
    public static bool IsNoItemKeyword ( FullKeyword keyword )
    {
      // もしkeywordで指定したキーワード（ファイルシステム）の子要素が収められている名前空間の子要素の件数が0件かつドラフト（Draft型のクラス）の件数が0件であればtrue、そうでなければfalse
      return
        ContentFileAccessLayer.EnumerateContentEntries( keyword ).Select( c => c.ID ).Count() == 0 
          && DraftManager.GetList( keyword ).Length == 0;
    }
  }
}
