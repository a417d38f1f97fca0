using System;
using PixelDL.Enums;

namespace PixelDL.Models
{
	/// <summary>
	/// ダウンロード対象のアイテム
	/// </summary>
	internal interface IDownLoadItem
	{
		/// <summary>
		/// ステータスが変更されたとき
		/// </summary>
		event Action<Status> StatusChanged;

		/// <summary>
		/// ステータス
		/// </summary>
		Status Status { get; }

		/// <summary>
		/// ダウンロードするURL
		/// </summary>
		string DownLoadUrl { get; }

		/// <summary>
		/// 保存するファイル
		/// </summary>
		string SaveFileName { get; set; }

		/// <summary>
		/// 素材の作成日時
		/// </summary>
		DateTime? ImageDateTime { get; }

		/// <summary>
		/// 画像を保存する
		/// </summary>
		void Save();
	}
}
