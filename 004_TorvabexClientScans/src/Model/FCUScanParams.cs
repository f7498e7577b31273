/*
 * Holds day thresholds for several file categories, and falls back per property to a shared static
 * defaults instance. Each backing field starts at -1 to mean "not set". Each getter returns its
 * own field only when it is zero or more, and otherwise reads the same property from the defaults.
 */
namespace Torvabex.Client.Scans.Model
{
    [System.Serializable]
    public class FCUScanParams : IFCUScanParams
    {
        private static FCUScanParams _defaults;

        /// <summary>
        /// Runs once before the type is first used. Every value it sets is zero or more, so the
        /// defaults instance's getters return its own fields and never consult _defaults again.
        /// </summary>
        static FCUScanParams()
        {
            _defaults = new FCUScanParams()
                            {
                                WindowsTempFileDays     = 1,
                                ApplicationTempFileDays = 1,
                                DownloadedFileDays      = 90,
                                GoogleFileDays          = 30,
                                ThumbnailCacheDays      = 30,
                                TemporaryInternetFileDays = 1,
                            };
        }

        public FCUScanParams()
        {
        }

        /// <summary>
        /// Any negative value, not just -1, reads back as the default: setting -5 then reading
        /// gives the default. Zero is kept as a real threshold.
        /// </summary>
        private int _windowsTempFileDays = -1;
        private int _applicationTempFileDays = -1;
        private int _downloadedFileDays = -1;
        private int _googleFileDays = -1;
        private int _thumbnailCacheDays = -1;
        private int _temporaryInternetFileDays = -1;

        public int WindowsTempFileDays
        {
            // Example: with nothing set this returns 1 from the defaults; after setting it to 7 it
            // returns 7.
            get { return _windowsTempFileDays >= 0 ? _windowsTempFileDays : _defaults.WindowsTempFileDays; }
            set { _windowsTempFileDays = value; }
        }

        public int ApplicationTempFileDays
        {
            get { return _applicationTempFileDays >= 0 ? _applicationTempFileDays : _defaults.ApplicationTempFileDays; }
            set { _applicationTempFileDays = value; }
        }

        public int DownloadedFileDays
        {
            // Unset returns 90; a value set to 0 returns 0, not the default.
            get { return _downloadedFileDays >= 0 ? _downloadedFileDays : _defaults.DownloadedFileDays; }
            set { _downloadedFileDays = value; }
        }

        public int GoogleFileDays
        {
            get { return _googleFileDays >= 0 ? _googleFileDays : _defaults.GoogleFileDays; }
            set { _googleFileDays = value; }
        }

        public int ThumbnailCacheDays
        {
            get { return _thumbnailCacheDays >= 0 ? _thumbnailCacheDays : _defaults.ThumbnailCacheDays; }
            set { _thumbnailCacheDays = value; }
        }

        public int TemporaryInternetFileDays
        {
            get { return _temporaryInternetFileDays >= 0 ? _temporaryInternetFileDays : _defaults.TemporaryInternetFileDays; }
            set { _temporaryInternetFileDays = value; }
        }
	}
}
