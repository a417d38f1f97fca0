namespace PixelDL.Enums
{
	/// <summary>
	/// ダウンロードする拡張子
	/// </summary>
	public enum Extension
	{
		/// <summary>
		/// Both Jpg and Jpeg, and both Tif and Tiff, are separate members, so each spelling is
		/// listed on its own.
		/// </summary>
		Png,
		Jpg,
		Jpeg,
		Gif,
		Tif,
		Tiff,
		Bmp,
		Svg
	}
}
