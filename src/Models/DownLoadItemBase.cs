/*
 * Provides the base for download items: a Status that raises StatusChanged on every assignment, a
 * shared logger, and static helpers that strip invalid characters and choose a save path.
 * GetSaveFileName cleans only the bare file name, recombines it with the original extension inside
 * the target directory, then returns that path, returns null when the file should be skipped, or
 * numbers the name until a free path is found.
 */
using System;
using System.IO;
using PixelDL.Enums;
using NLog;

namespace PixelDL.Models
{
    abstract class DownLoadItemBase
    {
        // 変更を通知するプロパティの定義
        public event Action<Status> StatusChanged;

        private Status _status = Status.Waiting;
        public Status Status
        {
            get { return this._status; }
            set
            {
                // The field is updated before the event fires, so handlers that read Status see
                // the new value; the event also fires when the same value is assigned again.
                this._status = value;
                this.StatusChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// ロガー
        /// </summary>
        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// フォルダに使えない文字列を削除する
        /// </summary>
        /// <param name="directoryName">フォルダ名</param>
        /// <returns>置換した文字列</returns>
        protected static string RemoveInvalidCharFromDirectoryName(string directoryName)
        {
            // Directory separators are not in this set, so a nested path keeps its structure; the
            // argument must not be null.
            foreach (var c in Path.GetInvalidPathChars())
            {
                directoryName = directoryName.Replace(c.ToString(), "");
            }
            return directoryName;
        }

        /// <summary>
        /// ファイルに使えない文字列を削除する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>置換した文字列</returns>
        protected static string RemoveInvalidCharFromFileName(string fileName)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                // A null name passes through as null instead of throwing.
                fileName = fileName?.Replace(c.ToString(), "");
            }
            return fileName;
        }

        /// <summary>
        /// 保存ファイル名を取得する
        /// </summary>
        /// <param name="directory">保存ディレクトリ</param>
        /// <param name="fileName">保存ファイル名とデフォルトの拡張子</param>
        /// <param name="fileAction">動作種別</param>
        /// <returns>保存ファイル名</returns>
        protected static string GetSaveFileName(string directory, string fileName, FileSaveActionType fileAction)
        {
            // Any directory part inside fileName is dropped here, and the extension is kept
            // exactly as given.
            var name = RemoveInvalidCharFromFileName(Path.GetFileNameWithoutExtension(fileName));
            var extension = Path.GetExtension(fileName);

            var saveFileName = Path.Combine(directory, name + extension);

            switch (fileAction)
            {
                case FileSaveActionType.Update:
                    return saveFileName;
                case FileSaveActionType.Skip:
                    // nullを返す場合は終了
                    return File.Exists(saveFileName) ? null : saveFileName;
                case FileSaveActionType.Rename:
                    if (!File.Exists(saveFileName))
                    {
                        return saveFileName;
                    }

                    // 重複しない値が見つかるまでナンバリング
                    for (var i = 1; i < int.MaxValue; i++)
                    {
                        var path = Path.Combine(directory, $"{name}({i}){extension}");
                        if (!File.Exists(path))
                        {
                            return path;
                        }
                    }

                    // nullを返す場合は終了
                    return null;
                default:
                    // Any enum value without a case above lands here and throws.
                    throw new NotImplementedException($"定義されていない、動作種別です。Type={fileAction}");
            }
        }
    }
}
