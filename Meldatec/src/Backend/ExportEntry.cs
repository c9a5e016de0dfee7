/*
 * Holds one export job, either a whole section or a single image, as WPF dependency properties so
 * UI bindings can follow it. The constructors store the album, section, file and mode values and
 * build Description once. Status, Size, Position and ProgressText change as the job runs. Changes
 * to Size or Position go through property callbacks into UpdateProgressText, which rewrites
 * ProgressText from the ratio and the speed estimate in Connectivity. As a DependencyObject, an
 * entry belongs to the thread that created it, and its properties must be set on that thread.
 */
using System;
using System.IO;
using System.Windows;

using Meldatec.ObjectModel;
using Meldatec.UI;

namespace Meldatec.Backend
{
    public class ExportEntry : DependencyObject
    {
        #region Dependency Properties

        /// <summary>
        /// Each registration names a CLR accessor below. Its name and value type must match that
        /// accessor, both for bindings and for the casts in GetValue.
        /// </summary>
        public static readonly DependencyProperty TypeProperty =
            DependencyProperty.Register("Type", typeof (ExportType), typeof (ExportEntry),
                                        new UIPropertyMetadata(ExportType.Section));

        public static readonly DependencyProperty AlbumNameProperty =
            DependencyProperty.Register("AlbumName", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty SectionNameProperty =
            DependencyProperty.Register("SectionName", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty ImageFilenameProperty =
            DependencyProperty.Register("ImageFilename", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty TargetFileProperty =
            DependencyProperty.Register("TargetFile", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        public static readonly DependencyProperty ImageModeProperty =
            DependencyProperty.Register("ImageMode", typeof (ExportImageMode), typeof (ExportEntry),
                                        new UIPropertyMetadata(ExportImageMode.None));

        public static readonly DependencyProperty VideoModeProperty =
            DependencyProperty.Register("VideoMode", typeof (ExportVideoMode), typeof (ExportEntry),
                                        new UIPropertyMetadata(ExportVideoMode.None));

        public static readonly DependencyProperty IsVideoProperty =
            DependencyProperty.Register("IsVideo", typeof (bool), typeof (ExportEntry),
                                        new UIPropertyMetadata(false));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register("Description", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        #endregion

        /// <summary>
        /// Sets every value before calling UpdateDescription, because that method reads them all.
        /// </summary>
        public ExportEntry(
            ExportType type,
            string albumName,
            string sectionName,
            string imageFilename,
            string targetFile,
            ExportImageMode imageMode,
            ExportVideoMode videoMode,
            bool isVideo)
        {
            Type = type;
            AlbumName = albumName;
            SectionName = sectionName;
            ImageFilename = imageFilename;
            TargetFile = targetFile;
            ImageMode = imageMode;
            VideoMode = videoMode;
            IsVideo = isVideo;

            UpdateDescription();
        }

        #region Accessors

        public ExportType Type
        {
            // Accessors only wrap GetValue and SetValue. Bindings write the dependency property
            // directly and bypass these setters, so no extra logic may go here.
            get { return (ExportType)GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        public string AlbumName
        {
            get { return (string) GetValue(AlbumNameProperty); }
            set { SetValue(AlbumNameProperty, value); }
        }

        public string SectionName
        {
            get { return (string) GetValue(SectionNameProperty); }
            set { SetValue(SectionNameProperty, value); }
        }

        public string ImageFilename
        {
            get { return (string) GetValue(ImageFilenameProperty); }
            set { SetValue(ImageFilenameProperty, value); }
        }

        public string TargetFile
        {
            get { return (string) GetValue(TargetFileProperty); }
            set { SetValue(TargetFileProperty, value); }
        }

        public ExportImageMode ImageMode
        {
            get { return (ExportImageMode) GetValue(ImageModeProperty); }
            set { SetValue(ImageModeProperty, value); }
        }

        public ExportVideoMode VideoMode
        {
            get { return (ExportVideoMode) GetValue(VideoModeProperty); }
            set { SetValue(VideoModeProperty, value); }
        }

        public bool IsVideo
        {
            get { return (bool) GetValue(IsVideoProperty); }
            set { SetValue(IsVideoProperty, value); }
        }

        public string Description
        {
            get { return (string) GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Section export: no image filename and IsVideo false. album and section must be non-null,
        /// because their Name is read before the body runs.
        /// </summary>
        public ExportEntry(LocalAlbum album, LocalSection section, string targetFile, ExportImageMode imageMode, ExportVideoMode videoMode)
            : this(ExportType.Section, album.Name, section.Name, null, targetFile, imageMode, videoMode, false)
        {
        }

        /// <summary>
        /// Image export: keeps the image's original filename and its IsVideo flag.
        /// </summary>
        public ExportEntry(LocalAlbum album, LocalSection section, LocalImage image, string targetFile, ExportImageMode imageMode, ExportVideoMode videoMode)
            : this(ExportType.Image, album.Name, section.Name, image.OriginalFilename, targetFile, imageMode, videoMode, image.IsVideo)
        {
        }

        /// <summary>
        /// The switch handles only Section and Image; any other Type leaves Description unchanged.
        /// Example: section Day 1 in album Trip gives "Exporting entire section Day 1 in album
        /// Trip", then a Target line. A Size line is added only when Size is above 0.
        /// </summary>
        void UpdateDescription()
        {
            switch (Type)
            {
                case ExportType.Section:
                    Description = String.Format("Exporting entire section {0} in album {1}\nTarget: {2}{3}", SectionName, AlbumName, TargetFile, Size > 0 ? "\nSize: " + Size : "");
                    break;
                case ExportType.Image:
                    // Path.GetFileName drops the directory, so only the image's file name appears.
                    // Album and section are joined as album/section.
                    Description = String.Format("Exporting image {0} in album {1}/{2}\nTarget: {3}{4}", Path.GetFileName(ImageFilename), AlbumName, SectionName, TargetFile, Size > 0 ? "\nSize: " + Size : "");
                    break;
            }
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Starts at Pending (see StatusProperty). Exporter moves it to InProgress, and then to
        /// Complete, Error or Cancelled.
        /// </summary>
        public ExportStatus Status
        {
            get { return (ExportStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// Total bytes. 0 means the size is not yet known, and UpdateProgressText shows that as a
        /// starting message.
        /// </summary>
        public long Size
        {
            get { return (long) GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Property-changed callback registered on SizeProperty. WPF calls it only when the value
        /// actually changes.
        /// </summary>
        static void OnSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ee = sender as ExportEntry;
            if (ee != null) ee.UpdateProgressText();
        }

        /// <summary>
        /// Bytes done so far; UpdateProgressText compares this against Size.
        /// </summary>
        public long Position
        {
            get { return (long) GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// Same work as OnSizeChanged, because a change to either value changes the text.
        /// </summary>
        static void OnPositionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var ee = sender as ExportEntry;
            if (ee != null) ee.UpdateProgressText();
        }

        public string ProgressText
        {
            get { return (string) GetValue(ProgressTextProperty); }
            set { SetValue(ProgressTextProperty, value); }
        }

        /// <summary>
        /// Runs on whichever thread set Size or Position; Exporter sets both on the UI thread.
        /// </summary>
        void UpdateProgressText()
        {
            // Guards the division below; with Size 0 there is no ratio to show.
            if (Size == 0)
            {
                ProgressText = "Starting download...";
                return;
            }

            // Example: Position 25 MB of Size 100 MB gives 0.25, shown as 25% followed by the size
            // text from GetSizeString. The int cast truncates, so 99.9% shows as 99%.
            var ratio = (double)Position / (double)Size;
            var progressText = string.Format("{0}% of {1}", (int)(ratio * 100), MeldatecUtilities.StringUtils.GetSizeString(Size));
            var estimatedDownloadSpeed = Connectivity.EstimatedDownloadSpeed;
            if (estimatedDownloadSpeed.HasValue)
            {
                var remaining = Size - Position;
                // Remaining bytes divided by the estimate are passed on as seconds, so the
                // estimate is treated as bytes per second.
                var seconds = remaining / estimatedDownloadSpeed.Value;
                var remainingTime = TimeSpan.FromSeconds(seconds);
                // Minutes are the rounded total and seconds the zero-padded seconds part. For
                // example, 125 seconds gives TotalMinutes 2.08, rounded to 2, and Seconds 5, so
                // the text reads "2:05m remaining...".
                progressText += string.Format(", {0}:{1}m remaining...", (int)Math.Round(remainingTime.TotalMinutes), remainingTime.Seconds.ToString("00"));
            }
            else
            {
                // With no speed estimate, only the percentage and size are shown.
                progressText += "...";
            }
            ProgressText = progressText;
        }

        /// <summary>
        /// These registrations sit after the accessors that use them. Static fields are still all
        /// initialized before any instance is created.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register("Status", typeof (ExportStatus), typeof (ExportEntry),
                                        new UIPropertyMetadata(ExportStatus.Pending));

        /// <summary>
        /// The default 0L must be a long: an int default would not match typeof(long), and
        /// registration would throw.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof (long), typeof (ExportEntry),
                                        new UIPropertyMetadata(0L, OnSizeChanged));

        /// <summary>
        /// OnPositionChanged refreshes ProgressText whenever Position changes.
        /// </summary>
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof (long), typeof (ExportEntry),
                                        new UIPropertyMetadata(0L, OnPositionChanged));

        /// <summary>
        /// Stays null until the first change to Size or Position.
        /// </summary>
        public static readonly DependencyProperty ProgressTextProperty =
            DependencyProperty.Register("ProgressText", typeof (string), typeof (ExportEntry),
                                        new UIPropertyMetadata(null));

        #endregion
    }
}
