/*
 * Download states, each tagged with a label for display.
 */
using PixelDL.Attributes;

namespace PixelDL.Enums
{
	internal enum Status
	{
		[EnumDisplay("処理開始待ち")] Waiting,
		[EnumDisplay("ダウンロード中")] Downloading,
		[EnumDisplay("エラー")] Error,
		[EnumDisplay("終了")] Ended,
	}
}
