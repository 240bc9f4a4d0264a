/*
 * View model for one file in an upload list that holds its status, progress, the link formats
 * returned for it and an error, and raises PropertyChanged so bound views refresh. Setters also
 * raise changes for the computed HasLinks, LinksToggleLabel and HasError, which have no setters of
 * their own. The thumbnail is decoded on first read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelnoTro.Desktop
{
    public sealed class UploadItemVm : INotifyPropertyChanged
    {
        private double _progress;
        private string? _pageUrl, _directUrl, _bbCode, _markdown, _html, _error;
        private bool _isExpanded;

        // Thumbnail is loaded lazily and cached per item.
        private ImageSource? _thumbnail;

        /// <summary>
        /// Init-only. FileName and Thumbnail derive from it, and the empty default gives an empty
        /// name and a null thumbnail.
        /// </summary>
        public string FilePath { get; init; } = "";
        public string FileName => Path.GetFileName(FilePath);

        public ImageSource? Thumbnail
        {
            get
            {
                // A failed load returns null and is not cached, so each read tries again.
                // Thumbnail never raises PropertyChanged.
                if (_thumbnail is not null) return _thumbnail;
                _thumbnail = TryLoadThumb(FilePath);
                return _thumbnail;
            }
        }

        private string _status = "Queued";
        public string Status
        {
            get => _status;
            // Setters raise the change even when the value is unchanged.
            set { _status = value; OnChanged(); }
        }

        public double Progress
        {
            get => _progress;
            set { _progress = value; OnChanged(); }
        }

        public string? PageUrl
        {
            get => _pageUrl;
            // Every link setter calls NotifyLinks so HasLinks is refreshed.
            set { _pageUrl = value; OnChanged(); NotifyLinks(); }
        }

        public string? DirectUrl
        {
            get => _directUrl;
            set { _directUrl = value; OnChanged(); NotifyLinks(); }
        }

        public string? BbCode
        {
            get => _bbCode;
            set { _bbCode = value; OnChanged(); NotifyLinks(); }
        }

        public string? Markdown
        {
            get => _markdown;
            set { _markdown = value; OnChanged(); NotifyLinks(); }
        }

        public string? Html
        {
            get => _html;
            set { _html = value; OnChanged(); NotifyLinks(); }
        }

        public string? Error
        {
            get => _error;
            set { _error = value; OnChanged(); OnChanged(nameof(HasError)); }
        }

        /// <summary>
        /// Text that is only whitespace counts as no error.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(_error);

        /// <summary>
        /// True when any of the five link strings has text that is not whitespace.
        /// </summary>
        public bool HasLinks =>
            !string.IsNullOrWhiteSpace(_pageUrl) ||
            !string.IsNullOrWhiteSpace(_directUrl) ||
            !string.IsNullOrWhiteSpace(_bbCode) ||
            !string.IsNullOrWhiteSpace(_markdown) ||
            !string.IsNullOrWhiteSpace(_html);

        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnChanged(); OnChanged(nameof(LinksToggleLabel)); }
        }

        /// <summary>
        /// Depends only on IsExpanded, but NotifyLinks also raises it.
        /// </summary>
        public string LinksToggleLabel => IsExpanded ? "Links ▴" : "Links ▾";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call OnChanged() with
        /// no argument.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void NotifyLinks()
        {
            OnChanged(nameof(HasLinks));
            OnChanged(nameof(LinksToggleLabel));
        }

        /// <summary>
        /// Returns null for a missing file or any decode failure.
        /// </summary>
        private static ImageSource? TryLoadThumb(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                // Decodes at width 104 and scales the height to match, which keeps memory small.
                bmp.DecodePixelWidth = 104;
                // OnLoad reads the file completely during EndInit, so it is not kept open.
                // IgnoreImageCache rereads it from disk rather than reusing an earlier decode of
                // the same URI.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }
}
