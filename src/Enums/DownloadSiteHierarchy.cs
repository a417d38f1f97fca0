/*
 * Flag bits select which download levels to use, and each member carries a display label for that
 * level combination.
 */
using System;
using PixelDL.Attributes;

namespace PixelDL.Enums
{
	/// <summary>
	/// どの階層までダウンロードするか
	/// </summary>
	[Flags]
	public enum DownloadSiteHierarchy
	{
		[EnumDisplay("１")] First = 1 << 0,
		[EnumDisplay("２")] Second = 1 << 1,
		[EnumDisplay("３")] Third = 1 << 2,
		[EnumDisplay("１＋２")] FirstAndSecond = First | Second,
		[EnumDisplay("２＋３")] SecondAndThird = Second | Third,
		/// <summary>
		/// First (1) ORed with SecondAndThird (6) gives 7, so all three bits are set.
		/// </summary>
		[EnumDisplay("１＋２＋３")] FirstAndSecondAndThird = First | SecondAndThird,
	}
}
