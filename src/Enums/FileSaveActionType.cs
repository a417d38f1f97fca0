using PixelDL.Attributes;

namespace PixelDL.Enums
{
	/// <summary>
	/// ファイルが存在している場合の処理
	/// </summary>
	public enum FileSaveActionType
	{
		/// <summary>
		/// スキップ
		/// </summary>
		[EnumDisplay("スキップ")] Skip,

		/// <summary>
		/// 上書き保存
		/// </summary>
		[EnumDisplay("上書き保存")] Update,

		/// <summary>
		/// 違う名前で保存
		/// </summary>
		[EnumDisplay("違う名前で保存")] Rename
	}
}
