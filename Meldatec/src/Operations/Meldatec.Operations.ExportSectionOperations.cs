/*
 * Parameters for a section export: one backend export entry plus a dictionary-list of items keyed
 * by rendition type, each carrying a file name, image and rendition IDs, and size.
 */
using System.Drawing.Imaging;

using Meldatec.MediaService;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations
{
	public class ExportSectionParameters : OperationParameters
	{
		public Meldatec.Backend.ExportEntry Entry;
		public FastDictionaryList<ImageRenditionType, ExportSectionItem>	Images;
	}
	public class ExportSectionItem
	{
		public string Filename;
		public long ImageID;
		public long RenditionID;
		public ImageRenditionType RenditionType;
		public long Size;
	}
}
