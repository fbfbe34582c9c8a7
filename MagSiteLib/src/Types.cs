/*
 * Enumerations for the format of an item's body and for the token and node kinds used when MagML
 * markup is parsed.
 */
namespace MagSiteLib
{
	//****************************************
	//	EBodyType
	//****************************************

	public enum EBodyType
	{
		/// <summary>
		/// The explicit numbers fix each member's value, so reordering these lines would not change
		/// any of them.
		/// </summary>
		XhtmlFragment	= 0,
		PlaneText		= 1,
		XhtmlByText		= 2,
		MagML			= 3,
	}

	//****************************************
	//	EMagTokenType
	//****************************************
	public enum EMagTokenType
	{
		/// <summary>
		/// These members carry no explicit numbers, so their values follow declaration order from
		/// zero and change if the lines are reordered.
		/// </summary>
		MarkupStart,
		MarkupEnd,
		Text,
		NoCookText,
		Newline,
		EOF,
		XhtmlFragment,
	}

	//****************************************
	//	EMagNodeType
	//****************************************
	public enum EMagNodeType
	{
		Root,
		LogicalLine,
		InlineMarkup,
		BlockMarkup,
		Text,
		NoCookText,
		ErrorText,
		XhtmlFragment,
	}

}
