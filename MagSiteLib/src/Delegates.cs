/*
 * Delegate types through which callers supply the product-document fetch, parsing from a string,
 * item file naming and per-year search masks.
 */
using System;

namespace MagSiteLib
{

	//****************************************
	//	Delegate
	//****************************************

	public delegate System.Xml.XmlDocument GetPeruAsinDocument( string peruAsinCode , string associateID );

	public delegate object FromString( string s );
	public delegate string GetItemFileName( ItemID contentItemID , FullKeyword keyword );
	public delegate string GetItemSearchMask( int year );
}
