/*
 * Builds the shop service's signed REST request address: the parameters with AWSAccessKeyId and
 * a UTC Timestamp, sorted by ParamComparer and percent-encoded per RFC 3986, followed by a
 * Signature, the base64 HMAC-SHA256 keyed with the secret of "GET", the host, "/onca/xml" and
 * the canonical query, one per line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AmazonProductAdvtApi {
	class SignedRequestHelper {
		private const string requestPath = "/onca/xml";

		private readonly string accessKeyId;
		private readonly string destination;
		private readonly HMAC signer;

		public SignedRequestHelper(string accessKeyId, string secretKey, string destination) {
			this.accessKeyId = accessKeyId;
			this.destination = destination.ToLowerInvariant();
			this.signer = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
		}

		public string Sign(IDictionary<string, string> parameters) {
			SortedDictionary<string, string> sorted = new SortedDictionary<string, string>(parameters, new ParamComparer());
			sorted["AWSAccessKeyId"] = accessKeyId;
			sorted["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

			StringBuilder query = new StringBuilder();
			foreach (KeyValuePair<string, string> p in sorted) {
				if (query.Length > 0) {
					query.Append('&');
				}
				query.Append(percentEncode(p.Key)).Append('=').Append(percentEncode(p.Value));
			}
			string toSign = "GET\n" + destination + "\n" + requestPath + "\n" + query;
			string signature;
			lock (signer) {
				signature = Convert.ToBase64String(signer.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
			}
			return "http://" + destination + requestPath + "?" + query + "&Signature=" + percentEncode(signature);
		}

		private static string percentEncode(string s) {
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s)) {
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~') {
					sb.Append(c);
				} else {
					sb.Append('%').Append(b.ToString("X2"));
				}
			}
			return sb.ToString();
		}
	}
}
