namespace PixelDL.Entity
{
    /// <summary>
    /// ニコニコ静画向けの設定
    /// </summary>
    public class NicoNicoConfiguration
    {
        /// <summary>
        /// ファイル名にイラストのタイトルを使うか
        /// </summary>
        public bool UseIllustrationTitle { get; set; }
    }
}
