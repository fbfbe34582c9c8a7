/*
 * Throws an ApplicationException naming the limit once now reaches or passes limitDate; earlier
 * times return quietly.
 */
using System;

namespace MagSiteLib {
  public class DateLimitChecker {
    public static void Check ( DateTime now , DateTime limitDate )
    {
      // nowで指定した日付がlimitDateの日付以上のとき 
      if ( System.DateTime.Compare( now , limitDate ) >= 0 ) {
        // 利用することはできません、というエラーを返す。
        throw new ApplicationException( "利用期限を過ぎているため、利用することはできません。利用期限: " + limitDate.ToString() );
      }
    }
  }
}
