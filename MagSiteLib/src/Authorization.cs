/*
 * Decides whether an authenticated ID may reach a keyword or a master-only feature. On refusal it
 * signs the user out of forms authentication and then throws NotPermittedException. The master ID
 * from AuthMasterFile passes every check, while other IDs are checked against the keyword's
 * SectionDef. Every comparison against the master ID goes through TestAccessPermission.
 */
using System;

namespace MagSiteLib {
	/// <summary>
	/// 認可機能を記したファイルです。
	/// </summary>
	public class Authorization {
		#region private static
		
		/// <summary>
		/// ログインしている情報をクリア
		/// </summary>
		private static void signOut() {
			// A NullReferenceException from SignOut is swallowed, so the caller still goes on to
			// throw NotPermittedException.
			try {
				System.Web.Security.FormsAuthentication.SignOut();
			}
			catch (System.NullReferenceException) {}
		}

		#endregion

		#region 公開メンバー
		/// <summary>
		/// 認証されたIDは、要求するIDと等しいならば真を返します。
		/// </summary>
		/// <param name="requestedID">要求するユーザーアカウントID</param>
		/// <param name="registedID">アクセスしたユーザーのID</param>
		/// <returns></returns>
		public static bool TestAccessPermission(string requestedID, string registedID) {
			if (requestedID.ToLower() == registedID.ToLower()) {
				return true;
			}

			// If the requested ID has no backslash, the IDs simply differ. Otherwise only the text
			// after the first backslash is compared, ignoring case, so a requested "DOM\User1"
			// matches a registered "user1".
			int slashIndex = requestedID.IndexOf('\\');
			
			if (slashIndex < 0) {
				return false;
			}
			
			return requestedID.Substring(slashIndex + 1).ToLower() == registedID.ToLower();
		}

		/// <summary>
		/// マスター認証が通っているかどうかをチェックします。
		/// </summary>
		/// <param name="requestedID"></param>
		/// <returns></returns>
		public static bool HasMasterAccessPermission(string requestedID) {
			return TestAccessPermission(requestedID, AuthMasterFile.ID);
		}

		/// <summary>
		/// 認証されたIDの状態（マスターからのゲスト）によって、キーワードがアクセス要求されたときにアクセス認可をあたえるかどうかを判定するかを返します。
		/// </summary>
		/// <param name="requestedID">アクセスがリクエストされたID</param>
		/// <param name="keyword">アクセスリクエストがされたキーワードです。もともとアクセス認可がマスターからのゲストという場合、マスターからと取り消すことはできません。</param>
		/// <returns></returns>
		public static bool HasAccessPermission(string requestedID, FullKeyword keyword) {
			// The master ID is accepted before any section lookup, so master access cannot be
			// withdrawn for a particular keyword.
			if (TestAccessPermission(requestedID, AuthMasterFile.ID)) {
				return true;
			}

			SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

			return sectionDef.IsGeneralAuthrizationID(requestedID);
		}

		/// <summary>
		/// アクセス制漿用のメソッドです。認証されたのIDによってキーワードがアクセス要求されたときにアクセスを許可するかの判定を行います。
		/// もし、アクセス認可されないのであれば、セッションが無効化され、例外がスローされます。
		/// </summary>
		/// <param name="requestedID">アクセスがリクエストされたID</param>
		/// <param name="keyword">リクエストされたキーワードです。もともとマスターからのアクセス認可されている場合、マスターからと取り消すことはできません。</param>
		public static void ConfirmAccessPermission(string requestedID, FullKeyword keyword) {
			if (HasAccessPermission(requestedID, keyword)) {
				return;
			}
			
			// Sign-out happens before the throw, so the refused session ends even if the caller
			// catches the exception.
			signOut();
			throw new NotPermittedException("認証されたIDでアクセスが許可されないページ、情報、機能がリクエストされました。");
		}

		/// <summary>
		/// マスター認証が通っているかどうかをチェックします。認証されたのIDによってアクセスを許可するかの判定を行います。
		/// もし、アクセス認可されないのであれば、セッションが無効化され、例外がスローされます。
		/// </summary>
		/// <param name="requestedID">アクセスがリクエストされたID</param>
		public static void ConfirmMasterAccessPermission(string requestedID) {
			if (HasMasterAccessPermission(requestedID)) {
				return;
			}
			
			signOut();
			
			throw new NotPermittedException("認証されたIDでアクセスが許可されないページ、情報、機能がリクエストされました。マスター権限が必用です。");
		}
		#endregion
	}
}
