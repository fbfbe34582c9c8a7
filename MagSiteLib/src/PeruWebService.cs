/*
 * Holds fixed-length static byte arrays and an access key string for PeruWebService.
 */
namespace MagSiteLib {
	public class PeruWebService {
		public static readonly byte[] Key = new byte[24];

		public const string AccessKey = "YOUR_ACCESS_KEY";

		public static readonly byte[] IV = new byte[8];

		public static readonly byte[] Girdle = new byte[48];

	}
}
