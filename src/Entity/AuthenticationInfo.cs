/*
 * Plain pair of ID and password strings, either of which may be null.
 */
namespace PixelDL.Entity
{
    /// <summary>
    /// 認証情報
    /// </summary>
    public class AuthenticationInfo
    {
        public string Id { get; set; }

        public string Password { get; set; }
    }
}
