/*
 * Serializable operation parameters that carry a LocalAlbum template and a list of field names.
 */
using System;
using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

using ReturnCode = Meldatec.MediaService.ReturnCode;

namespace Meldatec.Operations
{
    [Serializable]
    public class UpdateAlbumsParameters : OperationParameters
    {
        public LocalAlbum Template;
        public string[] Fields;

        public UpdateAlbumsParameters()
        {
        }
    }
}
