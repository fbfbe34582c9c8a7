/*
 * Stand-in for the shop's product web service (ItemLookup), which can't be reached here. It
 * answers from the small catalogue PeruCatalogue.xml beside it: the Item of a known ASIN in an
 * ItemLookupResponse, or an Errors/Error/Message response for an unknown one. Install it with
 * WriteLib.peruAsinItemCache = new PeruAsinItemCache(PeruShop.GetDocument).
 */
using System.Xml;

namespace PeruShopStandIn
{
	public static class PeruShop
	{
		private const string ns = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";

		public static XmlDocument GetDocument(string peruAsinCode, string associateID)
		{
			XmlDocument catalogue = new XmlDocument();
			using (var stream = typeof(PeruShop).Assembly.GetManifestResourceStream("PeruCatalogue.xml")) {
				catalogue.Load(stream);
			}
			XmlNamespaceManager nm = new XmlNamespaceManager(catalogue.NameTable);
			nm.AddNamespace("p", ns);
			XmlNode item = catalogue.SelectSingleNode("/p:Items/p:Item[p:ASIN='" + peruAsinCode.Replace("'", "") + "']", nm);

			XmlDocument response = new XmlDocument();
			XmlElement items = (XmlElement)response.AppendChild(response.CreateElement("ItemLookupResponse", ns))
				.AppendChild(response.CreateElement("Items", ns));
			XmlElement request = (XmlElement)items.AppendChild(response.CreateElement("Request", ns));
			request.AppendChild(response.CreateElement("IsValid", ns)).InnerText = "True";
			if (item == null) {
				XmlElement error = (XmlElement)request.AppendChild(response.CreateElement("Errors", ns))
					.AppendChild(response.CreateElement("Error", ns));
				error.AppendChild(response.CreateElement("Code", ns)).InnerText = "AWS.InvalidParameterValue";
				error.AppendChild(response.CreateElement("Message", ns)).InnerText = peruAsinCode + " is not a valid value for ItemId.";
				return response;
			}
			XmlNode found = items.AppendChild(response.ImportNode(item, true));
			if (associateID.Length > 0 && associateID != "*") {
				XmlNode url = found.SelectSingleNode("p:DetailPageURL", nm);
				url.InnerText += "?tag=" + associateID;
			}
			return response;
		}
	}
}
