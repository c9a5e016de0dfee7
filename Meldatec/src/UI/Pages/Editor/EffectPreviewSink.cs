using System.ComponentModel;

using Meldatec.Imaging;

namespace Meldatec.UI.Pages.Editor
{
    /// <summary>
    /// Follows the editor's current transform graph, so effect previews can be bound to the
    /// image being edited.
    /// </summary>
    public class EffectPreviewSink : INotifyPropertyChanged
    {
        private TransformGraph _graph;

        public event PropertyChangedEventHandler PropertyChanged;

        public TransformGraph Graph
        {
            get { return _graph; }
            set
            {
                if (_graph == value)
                    return;
                _graph = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs("Graph"));
            }
        }
    }
}
