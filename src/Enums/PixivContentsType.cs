using PixelDL.Attributes;

namespace PixelDL.Enums
{
	/// <summary>
	/// Pixivが対象とするコンテンツの種類
	/// </summary>
	public enum PixivContentsType
	{
		/// <summary>
		/// イラスト
		/// </summary>
		[EnumDisplay("イラスト")] Illustration,

		/// <summary>
		/// 漫画
		/// </summary>
		[EnumDisplay("漫画")] Mange,

		/// <summary>
		/// イラストと漫画
		/// </summary>
		[EnumDisplay("イラストと漫画")] IllustrationAndMange,
	}
}
