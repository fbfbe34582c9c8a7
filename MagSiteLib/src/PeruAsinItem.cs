/*
 * Fetches product documents from the shop's web service and caches them. QueryPeruAsin builds
 * signed request addresses for ItemLookup and ItemSearch and loads responses over HTTP.
 * PeruAsinItemCache calls the GetPeruAsinDocument delegate it was given when an entry is missing
 * or stale, and keeps successful results per code and associate ID for one hour. PeruAsinItem
 * wraps one response together with its receive time and reads the Errors and Message elements from
 * it.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace MagSiteLib
{
	//****************************************
	//	PeruAsinItem
	//****************************************
	//	Holds the product document received for an ASIN code and the time it was received.
	//	When the document contains Errors, IsError==true and ErrorMessage gives the message.
	public class PeruAsinItem
	{
	    public readonly XmlDocument PeruDocument;
        public readonly DateTime RecievedDateTime;

		//	-	-	-	-	-	-

		public PeruAsinItem( XmlDocument peruDocument ,
			DateTime recievedDateTime )
		{
			this.PeruDocument = peruDocument;
			this.RecievedDateTime = recievedDateTime;
		}
		public bool IsError
		{
			get
			{
				// The namespace carries the same 2011-08-01 version that the request builders
				// send; a response in another namespace would show no Errors and IsError would be
				// false.
				return PeruDocument.GetElementsByTagName("Errors","http://webservices.amazon.com/AWSECommerceService/2011-08-01").Count > 0;
			}
		}
		public string ErrorMessage
		{
			get
			{
				XmlNodeList nodes = PeruDocument.GetElementsByTagName( "Message" , "http://webservices.amazon.com/AWSECommerceService/2011-08-01" );
				if( nodes.Count == 0 )
				{
					return "";
				}
				// Only the first Message is returned, even when the response holds several.
				return nodes[0].InnerText;
			}
		}
	}

	//****************************************
	//	PeruAsinItemCache
	//****************************************
	//	Peru ASIN items are cached for 1 hour.
	public class PeruAsinItemCache
	{
		//	-	-	-	-	-	-

		private Hashtable cache = new Hashtable();

        public bool IsItemInCache(string peruAsinCode,string associateID)
        {
		    // The key is the code joined directly to the associate ID, for example "4001" + "tag"
		    // gives "4001tag"; an expired entry still counts as present here.
		    return ( null != cache[peruAsinCode+associateID] );
        }
		public PeruAsinItem GetAsinItem( string peruAsinCode , DateTime now , string associateID )
		{
			PeruAsinItem item = (PeruAsinItem)cache[peruAsinCode+associateID];
			if( item != null )
			{
				// For an item received at 10:00, a check at 10:59 returns the cached item, because
				// 11:00 > 10:59; at 11:00 the test fails and the document is fetched again.
				if( item.RecievedDateTime.AddHours(1) > now )
				{
					return item;
				}
			}
			item = new PeruAsinItem( getPeruAsinDocument( peruAsinCode,associateID ), now );
			// Error responses are returned to the caller but never cached, so the next call asks
			// the service again.
			if( ! item.IsError )
			{
				cache[peruAsinCode+associateID] = item;
			}
			return item;
		}
	    private readonly
		    GetPeruAsinDocument getPeruAsinDocument;
		//	-	-	-	-	-	-

		public PeruAsinItemCache( GetPeruAsinDocument getPeruAsinDocument )
		{
			this.getPeruAsinDocument = getPeruAsinDocument;
		}
	}

	//****************************************
	//	QueryPeruAsin
	//****************************************
	public class QueryPeruAsin
	{
		/// <summary>
		/// Static initialiser that runs GetGirdle once, when the type is first used; an exception
		/// thrown there reaches callers as a TypeInitializationException.
		/// </summary>
		private static AmazonProductAdvtApi.SignedRequestHelper helper =
			new AmazonProductAdvtApi.SignedRequestHelper("YOUR_ACCESS_KEY_ID",GetGirdle(),"ecs.amazonaws.jp");

		public static string GetGirdle()
		{
			// Runs the PeruWebService.Girdle bytes through a TripleDES decryptor built from
			// PeruWebService.Key and IV, and reads the result as ASCII text.
			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
			MemoryStream outStream = new MemoryStream();
			CryptoStream	cryptoStream = new CryptoStream(
				outStream,
				des.CreateDecryptor(PeruWebService.Key,PeruWebService.IV),
				CryptoStreamMode.Write);
			cryptoStream.Write(
				PeruWebService.Girdle,
				0,
				PeruWebService.Girdle.Length);
			// Closing the CryptoStream flushes the final block and strips the padding; reading
			// outStream before this call would miss those bytes.
			cryptoStream.Close();
			byte[] ret = outStream.ToArray();
			outStream.Close();
			return Encoding.ASCII.GetString(ret);
		}

		public static XmlDocument GetByHttp( string uri )
		{
			HttpWebRequest	hwr = (HttpWebRequest)WebRequest.Create(uri);
			// KeepAlive is turned off, so the connection is closed after each request.
			hwr.KeepAlive = false;
			// GetResponse throws a WebException for error status codes, so only successful
			// response bodies reach the XML loader.
			using(HttpWebResponse hwre = (HttpWebResponse)hwr.GetResponse() )
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(hwre.GetResponseStream());
				return xmlDocument;
			}
		}

		public static string CreateUriOfQueryingPeruAsin( string peruAsinCode ,string associateID)
		{
			Dictionary<string,string> parms = new Dictionary<string,string>();
			parms["Service"] = "AWSECommerceService";
			parms["Version"] = "2011-08-01";
			parms["Operation"] = "ItemLookup";
			parms["ItemId"] = peruAsinCode;
			parms["ResponseGroup"] = "ItemAttributes,Images,OfferSummary";
			// An empty ID or "*" means that no AssociateTag parameter is sent.
			if( associateID.Length > 0 && associateID != "*" )
			{
				parms["AssociateTag"] = associateID;
			}
			return helper.Sign(parms);
		}

		public static string CreateUriOfItemSearch( string searchIndex , string keywords , string title , int itemPage , string associateID )
		{
			var parms = new Dictionary<string,string>();
			parms["Service"] = "AWSECommerceService";
			parms["Version"] = "2011-08-01";
			parms["Operation"] = "ItemSearch";
			parms["SearchIndex"] = searchIndex;
			parms["ItemPage"] = itemPage.ToString();
			// A null keywords or title value leaves that parameter out; for example itemPage 2 is
			// sent as "2".
			if( keywords != null )
			{
				parms["Keywords"] = keywords;
			}
			if( title != null )
			{
				parms["Title"] = title;
			}
			parms["ResponseGroup"] = "ItemAttributes,Images";
			if( associateID.Length > 0 && associateID != "*" )
			{
				parms["AssociateTag"] = associateID;
			}
			return helper.Sign(parms);
		}
	}
}
