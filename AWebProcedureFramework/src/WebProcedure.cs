/*
 * Registers procedure items in a shared static table whenever a URL is built for them, then serves
 * a two-step page flow for requests to those URLs. A notify request writes the item's notify page
 * and adds a Refresh header that sends the browser back to the same page with state=result after a
 * delay; that request writes the result page. A request's target resolves to an item only after
 * BuildWebProcedureURL has registered that item ID; otherwise defaultItem is used.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace AWebProcedureFramework
{
    /// <summary>
    /// HTTPレスポンスヘッダを追加する処理を提供するデリゲート
    /// </summary>
    /// <param name="name">追加したいHTTPヘッダ名</param>
    /// <param name="val">ヘッダに設定する値</param>
    public delegate void AppendHttpResponseHeader(string name, string val);

    /// <summary>
    /// WebProcedure単位でページ制御を行うコントローラ
    /// </summary>
    public class WebProcedure
    {
        /// <summary>
        /// Web Procedureの結果を戻り先へ転送する間隔(試行を中断できる時間間隔)
        /// </summary>
        static private int RefreshGuardTimeSecond = 3;

        /// <summary>
        /// すべてのWebProcedure情報を格納したディクショナリ
        /// </summary>
        static private Hashtable itemTable = new Hashtable();

        /// <summary>
        /// すべてのトランザクション情報をreset
        /// itemTableを初期化する
        /// </summary>
        static public void Reset()
        {
            lock (itemTable)
            {
                itemTable.Clear();
            }
        }

        static private WebProcedureItem defaultItem = null;

        static public string BuildWebProcedureURL(WebProcedureItem item, NameValueCollection parameters)
        {
            lock (itemTable)
            {
                // When an ID is already registered, the first item stays in the table and this one
                // is not stored, although its own PageURL still starts the returned URL.
                if (itemTable.ContainsKey(item.ItemIDName) == false)
                    itemTable.Add(item.ItemIDName, item);
            }

            StringBuilder url = new StringBuilder();
            // Each parameter is URL-encoded before target and state are added, so with parameters
            // a=1 and ID x the result is PageURL + "?a=1&target=x&state=notify".
            for (int i = 0; i < parameters.Count; i++)
            {
                url.Append(url.Length > 0 ? "&" : "?");
                url.Append(HttpUtility.UrlEncode(parameters.Keys[i]));
                url.Append("=");
                url.Append(HttpUtility.UrlEncode(parameters[i]));
            }

            url.Append(url.Length > 0 ? "&" : "?");
            url.Append("target=");
            url.Append(HttpUtility.UrlEncode(item.ItemIDName));
            url.Append("&state=notify");

            return item.PageURL + url.ToString();
        }

        static public void ProcessProcedurePage(HttpRequest request, AppendHttpResponseHeader appendHeader, TextWriter writer, object optionalParameter)
        {
            WebProcedureItem item = defaultItem;
            // If target is absent or unregistered, the item stays defaultItem.
            if(request["target"] != null && itemTable.ContainsKey(request["target"]))
            {
                item = (WebProcedureItem)(itemTable[request["target"]]);
            }

            switch (request["state"])
            {
                // A missing or empty state is handled the same way as notify.
                case null:
                case "":
                case "notify":
                    item.WriteNotifyPageEvent(writer, optionalParameter);
                    StringBuilder getRequest = new StringBuilder();
                    // Only query-string keys are copied into the refresh URL, which keeps target
                    // and the caller's parameters; the old state is dropped so it can be replaced
                    // with result.
                    foreach (string reqName in request.QueryString.Keys)
                    {
                        if (reqName != "state")
                        {
                            getRequest.Append(getRequest.Length > 0 ? "&" : "?");

                            getRequest.Append(HttpUtility.UrlEncode(reqName));
                            getRequest.Append("=");
                            getRequest.Append(HttpUtility.UrlEncode(request.QueryString[reqName]));
                        }
                    }
                    getRequest.Append(getRequest.Length > 0 ? "&" : "?");
                    getRequest.Append("state=result");
                    // With the 3-second guard, the header value looks like "3;
                    // URL=PageURL?a=1&target=x&state=result".
                    appendHeader("REFRESH", RefreshGuardTimeSecond.ToString() + "; URL=" + item.PageURL
                        + getRequest.ToString());
                    break;

                case "result":
                    item.WriteResultPageEvent(writer, optionalParameter);
                    break;

                // Any state other than notify or result, including mixed case, throws.
                default:
                    throw new ApplicationException("未知のstateが指定されました。stateはnotifyまたはresultでなければなりません。");
            }

            return;
        }
    }
}
