/*
 * Saves one object of type T to a fixed file path as UTF-8 XML and reads it back. A single
 * XmlSerializer built for T is reused in both directions.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace PixelDL.Infrastructure
{
    /// <summary>
    /// 1つのファイルに対してXMLでシリアライズ、デシリアライズを行う
    /// </summary>
    /// <typeparam name="T">対象の型</typeparam>
    internal class CustomXmlSerializer<T>
    {
        private readonly string _filePath;
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="filePath">保存先ファイルのパス</param>
        public CustomXmlSerializer(string filePath)
        {
            this._filePath = filePath;
        }

        /// <summary>
        /// ファイルに保存する
        /// </summary>
        public void Serialize(T value)
        {
            // Passing false for append truncates any existing file, so each save replaces the
            // previous contents entirely.
            using (var writer = new StreamWriter(this._filePath, false, Encoding.UTF8))
            {
                this._serializer.Serialize(writer, value);
            }
        }

        /// <summary>
        /// ファイルから読み込む。ファイルがない、読めない場合は例外となる。
        /// </summary>
        public T Deseriaize()
        {
            using (var reader = new StreamReader(this._filePath, Encoding.UTF8))
            {
                // XmlSerializer failures, such as malformed XML, reach the caller as exceptions.
                return (T)this._serializer.Deserialize(reader);
            }
        }
    }
}
