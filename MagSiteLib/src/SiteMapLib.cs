/*
 * Makes sure robots.txt lists the given sitemap address. It reads the current file, or starts from
 * empty text when the file is missing. It filters the lines, and it rewrites the file with the
 * address appended only when no existing Sitemap line already contains that address.
 */
using System;
using System.IO;
using System.Text;

namespace MagSiteLib
{
	//****************************************
	//	SiteMapLib
	//****************************************
	public class SiteMapLib
	{
		public static void ConfirmRobotsTxtFile(string siteMapUri)
		{
			string robotsTxt = string.Empty;
			if( File.Exists(FileLayout.GetRobotsTxtFileName()) )
			{
				using(StreamReader tr=File.OpenText(FileLayout.GetRobotsTxtFileName()))
				{
					robotsTxt = tr.ReadToEnd();
				}
			}
			using(StringReader sr=new StringReader(robotsTxt))
			{
				StringBuilder sb = new StringBuilder();
				bool hasSitemapUri = false;
				while(true)
				{
					string line = sr.ReadLine();
					if( line == null )
					{
						break;
					}
					string lineToLower = line.ToLower();
					if( lineToLower.StartsWith("sitemap:") )
					{
						if( lineToLower.IndexOf(siteMapUri.ToLower()) >= 0 )
						{
							//	when robots.txt has sitemap:<siteMapUri>
							sb.Append(line);
							sb.Append("\r\n");
							hasSitemapUri = true;
						}
						//	other sitemap: lines are removed
					}
					else
					{
						sb.Append(line);
						sb.Append("\r\n");
					}
				}
				// When a matching line exists nothing is written, so any other Sitemap lines stay
				// in the file; a rewrite ends every kept line with CRLF.
				if( ! hasSitemapUri )
				{
					//	write robots.txt
					using(StreamWriter sw=File.CreateText(FileLayout.GetRobotsTxtFileName()))
					{
						sw.Write(sb.ToString());
						sw.WriteLine("Sitemap: {0}",siteMapUri);
					}
				}
			}
		}
	}
}
