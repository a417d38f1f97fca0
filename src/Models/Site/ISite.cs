using System;
using System.ComponentModel;
using PixelDL.Enums;

namespace PixelDL.Models.Site
{
	/// <summary>
	/// WEBサイト
	/// </summary>
	internal interface ISite : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// 全体の数
		/// </summary>
		int TotalCount { get; }

		/// <summary>
		/// ダウンロードした件数
		/// </summary>
		int DownloadedCount { get; }

		/// <summary>
		/// ステータス
		/// </summary>
		Status Status { get; }

		/// <summary>
		/// ターゲットサイトのダウンロードを行う
		/// </summary>
		/// <param name="url">ターゲットサイトのURL</param>
		void Download(string url);

		/// <summary>
		/// ダウンロード処理を中断する
		/// </summary>
		void StopDownload();
	}
}
