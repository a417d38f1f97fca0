/*
 * Lists the target sites, each tagged with the display label that EnumDisplayAttribute lookups
 * return instead of the member name.
 */
using PixelDL.Attributes;

namespace PixelDL.Enums
{
	internal enum WebSite
	{
		/// <summary>
		/// Values are implicit, starting at 0, so inserting a member renumbers every member after
		/// it.
		/// </summary>
		[EnumDisplay("Twitter")] TwitterAccountTop,
		[EnumDisplay("Instagram")] InstagramAccountTop,
		[EnumDisplay("Facebook")] Facebook,
		[EnumDisplay("Google＋")] GooglePlus,
		[EnumDisplay("Tumblr")] Tumblr,
		[EnumDisplay("755")] SevenGoGo,
		[EnumDisplay("Amebaブログ")] AmebloAccountTop,
		[EnumDisplay("LINEブログ")] LineGlog,
		[EnumDisplay("5ちゃんねる")] FiveChannel,
		[EnumDisplay("お-ぷん2ちゃんねる")] Open2Channel,
		[EnumDisplay("NAVERまとめ")] Naver,
		[EnumDisplay("pixiv")] Pixiv,
		[EnumDisplay("ニコニコ静画")] NicoNicoSeiga,
		[EnumDisplay("Instagram画像検索")] InstagramSearchKeyword,
		[EnumDisplay("その他のサイト")] OtherSite
	}
}
