using System;

namespace CoronaBGMPlayer
{
    /// <summary>
    /// 再生先の情報。
    /// </summary>
    public struct JumpTo
    {
        /// <summary>
        /// 再生する曲のトラックID
        /// </summary>
        public string TargetTrackId { get; set; }

        /// <summary>
        /// 再生する曲のスキップ時間
        /// </summary>
        public TimeSpan TargetOffset { get; set; }

        /// <summary>
        /// フェードアウトを開始するまでの時間
        /// </summary>
        public TimeSpan FadeOutDelay { get; set; }

        /// <summary>
        /// フェードアウトする時間
        /// </summary>
        public TimeSpan FadeOutDuration { get; set; }

        /// <summary>
        /// 再生先の曲がフェードインを開始する時間
        /// </summary>
        public TimeSpan TargetFadeInDelay { get; set; }

        /// <summary>
        /// フェードインする時間
        /// </summary>
        public TimeSpan TargetFadeInDuration { get; set; }
    }
}
