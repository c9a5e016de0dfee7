/*
 * Serializable operation parameters holding a single state id for an audio clip upload.
 */
using System;

using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    [Serializable]
    public class AudioClipUploadParameters : OperationParameters
    {
        public long StateID;
    }
}
