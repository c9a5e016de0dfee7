/*
 * Serializable operation parameters carrying an array of group ids, with no logic of their own.
 */
using System;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    [Serializable]
    public class UpdateAlbumGroupsParameters : OperationParameters
    {
        public long[] GroupIDs;
    }
}
