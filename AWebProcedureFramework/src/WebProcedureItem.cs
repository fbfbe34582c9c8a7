using System.IO;

namespace AWebProcedureFramework
{
    /// <summary>
    /// 通知書ページを返すイベント
    /// </summary>
    /// <param name="writer">ページHTMLの書き込みを行うTextWriter</param>
    /// <param name="optionalParameter">任意のオブジェクト</param>
    public delegate void WriteNotifyPage(TextWriter writer, object optionalParameter);

    /// <summary>
    /// 結果通知書ページを返すイベント
    /// </summary>
    /// <param name="writer">ページHTMLの書き込みを行うTextWriter</param>
    /// <param name="optionalParameter">任意のオブジェクト</param>
    public delegate void WriteResultPage(TextWriter writer, object optionalParameter);

    /// <summary>
    /// 各WebProcedure単位が持つべき情報
    /// </summary>
    public class WebProcedureItem
    {
        /// <summary>
        /// トランザクション名
        /// </summary>
        public readonly string ItemIDName;

        /// <summary>
        /// Web Procedureのページを指定するURL
        /// </summary>
        public readonly string PageURL;

        /// <summary>
        /// 通知ページ書き込み用イベント
        /// </summary>
        public readonly WriteNotifyPage WriteNotifyPageEvent;

        /// <summary>
        /// 結果通知ページ書き込み用イベント
        /// </summary>
        public readonly WriteResultPage WriteResultPageEvent;

        public WebProcedureItem(string itemIDName, string pageURL, WriteNotifyPage writeNotifyPageEvent, WriteResultPage writeResultPageEvent)
        {
            this.ItemIDName = itemIDName;
            this.PageURL = pageURL;
            this.WriteNotifyPageEvent = writeNotifyPageEvent;
            this.WriteResultPageEvent = writeResultPageEvent;
        }
    }
}
