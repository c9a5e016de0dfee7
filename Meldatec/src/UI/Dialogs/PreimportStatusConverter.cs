/*
 * Turns a preimport file into a one-line status message for a WPF binding, reading the size and
 * duration limits from the global settings so the text names the limit that was exceeded.
 */
namespace Meldatec.UI.Dialogs
{
	public class PreimportStatusConverter : System.Windows.Data.IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var file = value as Meldatec.Backend.Queues.PreimportFile;

			if (file == null)
			{
				// Non-file values give null rather than an empty string.
				return null;
			}

			switch (file.Status)
			{
				case Meldatec.Backend.Queues.PreimportFileStatus.ExceedsSize:
					// Video files are measured against the video byte limit and all others against
					// the image limit.
					if (file.IsVideo)
					{
						return string.Format("Exceeds maximum video size of {0}", MeldatecUtilities.StringUtils.GetSizeString(CommonSettings.Global.MaximumVideoBytes));
					}

					return string.Format("Exceeds maximum image size of {0}", MeldatecUtilities.StringUtils.GetSizeString(CommonSettings.Global.MaximumImageBytes));
				case Meldatec.Backend.Queues.PreimportFileStatus.ExceedsDuration:
					var duration = System.TimeSpan.FromSeconds(CommonSettings.Global.MaximumVideoSeconds);

					// For example, 90 seconds gives TotalMinutes 1.5, cast to 1, and Seconds 30,
					// shown as "1:30m".
					return string.Format("Exceeds maximum video duration of {0}:{1}m", (int)duration.TotalMinutes, duration.Seconds.ToString("00"));
				case Meldatec.Backend.Queues.PreimportFileStatus.UnknownExtension:
					return "Unsupported extension: " + System.IO.Path.GetExtension(file.FileName);
				case Meldatec.Backend.Queues.PreimportFileStatus.FileError:
					return "File corrupt or unrecognized";
			}

			// Statuses without a case here show no text.
			return string.Empty;
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Converting back is not supported, so the binding can only run one way.
			throw new System.Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
