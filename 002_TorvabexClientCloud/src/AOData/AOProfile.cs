using System;

namespace Torvabex.Client.Cloud.AOData
{
    /// <summary>
    /// Profile bits, so several can be set at once; for example, Browsing | Gaming = 12. Without
    /// [Flags], ToString prints a combination as a number.
    /// </summary>
    public enum AOProfileFlag : long
    {
        /// <summary>
        /// The AOProfile has not been set.
        /// </summary>
        NotSet = 0,

        /// <summary>
        /// The AOProfile indicates standard computer usage.
        /// </summary>
        Standard = 1,

        /// <summary>
        /// The AOProfile indicates that the user is doing productivity work.
        /// </summary>
        Productivity = 2,

        /// <summary>
        /// The AOProfile indicates that the user is browsing the internet.
        /// </summary>
        Browsing = 4,

        /// <summary>
        /// The AOProfile indicates that the user is gaming.
        /// </summary>
        Gaming = 8
    }

    [Serializable]
    public class AOProfile
    {
        public int ProfileID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long ProfileValue { get; set; }

        public int Priority { get; set; }
    }
}
