using PixelDL.Enums;

namespace PixelDL.Entity
{
    /// <summary>
    /// pixiv向けの設定
    /// </summary>
    public class PixivConfiguration
    {
        /// <summary>
        /// ファイル名にイラストのタイトルを使うか
        /// </summary>
        public bool UseIllustrationTitle { get; set; }

        /// <summary>
        /// 対象とするコンテンツの種類
        /// </summary>
        public PixivContentsType TargetContentsType { get; set; }
    }
}
