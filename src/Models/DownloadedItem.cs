/*
 * Saves an image that is already held in memory. Save optionally decodes it to check the
 * configured minimum height and width, asks the base class for a target path under the configured
 * save action, and writes the bytes there. Status becomes Downloading at the start and Ended when
 * the image is rejected for size, skipped because no path was returned, or written. Any exception
 * is logged at Trace level and sets Error. The constructor only stores its arguments, so nothing
 * is checked until Save runs.
 */
using System;
using System.Drawing;
using System.IO;
using PixelDL.Entity;

namespace PixelDL.Models
{
    class DownloadedItem : DownLoadItemBase, IDownLoadItem
    {
        private readonly Configuration _conf;
        /// <summary>
        /// These bytes are written unchanged and are decoded only for the size check.
        /// </summary>
        private readonly byte[] _image;

        #region プロパティ

        /// <summary>
        /// DLファイルのURLを取得、設定する
        /// </summary>
        public string DownLoadUrl { get; protected set; }

        /// <summary>
        /// 画像日時を取得、設定する
        /// </summary>
        public DateTime? ImageDateTime { get; protected set; }

        /// <summary>
        /// 保存ファイル名を取得、設定する
        /// </summary>
        public string SaveFileName { get; set; }

        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="imageDateTime">保存時タイムスタンプ</param>
        /// <param name="image">保存画像データ</param>
        /// <param name="conf">保存設定</param>
        public DownloadedItem(string fileName, DateTime? imageDateTime, byte[] image, Configuration conf)
        {
            this._conf = conf;
            this.SaveFileName = fileName;
            this.ImageDateTime = imageDateTime;
            this._image = image;
        }

        /// <summary>
        /// 実行処理
        /// </summary>
        public void Save()
        {
            Status = Enums.Status.Downloading;
            try
            {
                // 画像サイズの判定
                if (this._conf.TargetImageHeight != null || this._conf.TargetImageWidth != null)
                {
                    using (var stream = new MemoryStream(this._image))
                    {
                        using (var img = Image.FromStream(stream))
                        {
                            // バイナリからイメージを取得し、サイズを判定
                            if (this.IsNeedDeleteFile(img))
                            {
                                // Nothing has been written yet, so a rejected image is simply
                                // never saved.
                                Logger.Info("画像サイズが規定に満たないため削除します。URL:" + this.DownLoadUrl);
                                this.Status = Enums.Status.Ended;
                                return;
                            }
                        }
                    }
                }

                // 保存ファイル名を取得
                var fileName = GetSaveFileName(_conf.OutputDirectory, this.SaveFileName, _conf.FileSaveAction);
                // Null comes from Skip finding an existing file or from Rename running out of
                // numbers.
                if (fileName == null)
                {
                    this.Status = Enums.Status.Ended;
                    return;
                }

                // 保存
                File.WriteAllBytes(fileName, this._image);
                this.Status = Enums.Status.Ended;
            }
            catch (Exception e)
            {
                Logger.Trace(e);
                Status = Enums.Status.Error;
            }
        }

        /// <summary>
        /// 画像サイズが規定に満たず、ファイルの削除が必要かを判定する
        /// </summary>
        /// <param name="img">イメージ</param>
        /// <returns>削除が必要な場合はTrue</returns>
        private bool IsNeedDeleteFile(Image img)
        {
            // Either limit alone is enough to reject the image. For example, with a height limit
            // of 600, an 800x500 image fails because 500 < 600, while a height exactly equal to
            // the limit passes.
            return ((this._conf.TargetImageHeight != null && img.Height < this._conf.TargetImageHeight)
                 || (this._conf.TargetImageWidth != null && img.Width < this._conf.TargetImageWidth));
        }
    }
}
