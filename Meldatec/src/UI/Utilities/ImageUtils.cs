using System.Drawing;
using System.IO;
using System.Resources;

namespace Meldatec.UI.Utilities
{
	public static class ImageUtils
	{
		/// <summary>
		/// Makes a Windows Forms icon from one of the program's image resources, named by its
		/// path under Resources/Icons (for example "Small/Music.png").
		/// </summary>
		public static Icon LoadIconResource(string name)
		{
			// The program's WPF resources are kept in the "<assembly>.g" resource set, under
			// lower-case paths.
			System.Reflection.Assembly assembly = typeof(ImageUtils).Assembly;
			ResourceManager resources = new ResourceManager(assembly.GetName().Name + ".g", assembly);
			using (Stream stream = resources.GetStream(("Resources/Icons/" + name).ToLowerInvariant()))
			{
				if (stream == null)
					throw new FileNotFoundException("Icon resource not found.", name);

				using (Bitmap bitmap = new Bitmap(stream))
				{
					return Icon.FromHandle(bitmap.GetHicon());
				}
			}
		}
	}
}
