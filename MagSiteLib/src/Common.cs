/*
 * Names of the elements of the section definition XML and its namespace.
 */
namespace MagSiteLib
{
	/// <summary>
	/// Every value here is a const, so compilers copy it into each assembly that uses it; changing
	/// one needs a rebuild of those assemblies as well, and the element names must still match the
	/// names in existing definition files.
	/// </summary>
	public class Common
	{
		/// <summary>
		/// Taken from the nested MagSiteSectionDef.Namespace constant, so the two always hold the
		/// same string.
		/// </summary>
		public const string SectionDefXmlns = XMLSchemas.MagSiteSectionDef.Namespace;

		/// <summary>
		/// The local name of the root element; the constants after it name its child elements.
		/// </summary>
		public const string SecDefXmlRootElement = "sectionDef";
		public const string SecDefXmlTitle = "title";
		public const string SecDefXmlHeadTextType = "headTextType";
		public const string SecDefXmlHeadText = "headText";
		public const string SecDefXmlFootTextType = "footTextType";
		public const string SecDefXmlFootText = "footText";
		public const string SecDefXmlSystemMessageTitle = "systemMessageTitle";
		public const string SecDefXmlNewContentsTitle = "newContentsTitle";
		public const string SecDefXmlTopContentsTitle = "topContentsTitle";
		public const string SecDefXmlTopKeywordsTitle = "topKeywordsTitle";
		public const string SecDefXmlChildKeywordsTitle = "childKeywordsTitle";
		public const string SecDefXmlContentsListTitle = "contentsListTitle";
		public const string SecDefXmlLinkTitle = "linkTitle";
		public const string SecDefXmlAdminstratorName = "adminstratorName";
		public const string SecDefXmlAdminstratorMailAddress = "adminstratorMailAddress";
		public const string SecDefXmlAutoReportMailAddress = "autoReportMailAddress";
		public const string SecDefXmlTitlePictureURI = "titlePictureURI";
		public const string SecDefXmlStyleSheetURI = "styleSheetURI";
		public const string SecDefXmlSmtpServerHostName = "smtpServerHostName";
		public const string SecDefXmlShortKeyword = "shortKeyword";
		public const string SecDefXmlAmazonAssociateID = "amazonAssociateID";
		public const string SecDefXmlGoogleAdSenseID = "googleAdSenseID";
		public const string SecDefXmlGoogleAdSenseSlot = "googleAdSenseSlot";
		public const string SecDefXmlGamerTag = "gamerTag";
		public const string SecDefXmlHideHyosi = "hideHyosi";
		public const string SecDefXmlGoogleMapsKey = "googleMapsKey";
		public const string SecDefXmlGenAuthID = "generalAuthorizationID";

		/// <summary>
		/// Groups one nested class per schema, each holding only that schema's namespace constant,
		/// so callers reach it as Common.XMLSchemas.MagSiteSectionDef.Namespace.
		/// </summary>
		public class XMLSchemas
		{
			public class MagSiteSectionDef
			{
				public const string Namespace = "http://www.vendor.example/ns/magsite1/sectionDef";
			}
		}
	}
}
