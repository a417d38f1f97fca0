/*
 * Sends credentials to the license server and reads back whether they were accepted and the
 * download limit that comes with them. ApplicationAuthResult is an immutable holder for those two
 * values.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Json;
using System.Net;
using System.Text;
using PixelDL.Entity;

namespace PixelDL.Infrastructure
{
    /// <summary>
    /// アプリケーション認証の結果
    /// </summary>
    internal class ApplicationAuthResult
    {
        public ApplicationAuthResult(bool isAuthenticated, int limit)
        {
            this.IsAuthenticated = isAuthenticated;
            this.Limit = limit;
        }

        /// <summary>
        /// 認証されたか
        /// </summary>
        public bool IsAuthenticated { get; }

        /// <summary>
        /// ダウンロード数の上限
        /// </summary>
        public int Limit { get; }
    }

    /// <summary>
    /// ライセンスサーバーにアプリケーション認証を問い合わせる。
    /// サーバーのアドレスは App.config の ApplicationAuthUrl。
    /// </summary>
    internal static class ApplicationAuth
    {
        /// <summary>
        /// 認証を行う。サーバーに接続できない場合などは例外となる。
        /// </summary>
        /// <param name="authInfo">認証情報</param>
        public static ApplicationAuthResult Authenticate(AuthenticationInfo authInfo)
        {
            var url = ConfigurationManager.AppSettings["ApplicationAuthUrl"];
            using (var client = new WebClient())
            {
                // A null authInfo or null fields are sent as empty strings, so the form always
                // carries both fields.
                var values = new NameValueCollection
                {
                    { "id", authInfo?.Id ?? string.Empty },
                    { "password", authInfo?.Password ?? string.Empty },
                };
                // UploadValues sends a form-encoded POST and returns the raw reply bytes, which
                // are decoded as UTF-8 before JSON parsing.
                var response = JsonValue.Parse(Encoding.UTF8.GetString(client.UploadValues(url, values)));
                // The authenticated and limit members rely on JsonValue's implicit conversions to
                // bool and int.
                return new ApplicationAuthResult(response["authenticated"], response["limit"]);
            }
        }
    }
}
