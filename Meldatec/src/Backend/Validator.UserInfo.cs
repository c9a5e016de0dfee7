using Meldatec.ObjectModel;

namespace Meldatec.Backend
{
    public partial class Validator
    {
        /// <summary>
        /// Takes one of the user's records (account, billing, global, profile, website) from the
        /// service. A null service record keeps the local one. Otherwise the converted record is
        /// copied onto the local one and committed, or added when there is no local one yet. The
        /// record that the root should hold is returned.
        /// </summary>
        private TLocal HandleUserInfoChange<TLocal, TService>(DataConnection dc, LocalRoot root, TService serviceInfo, TLocal localInfo, UpdateUserTranslator<TLocal> translator)
            where TLocal : ServiceUserInfo
        {
            if (serviceInfo == null)
                return localInfo;

            TLocal converted = dc.DataCache.ConvertFrom<TLocal, TService>(serviceInfo);
            if (translator != null)
                translator(converted);

            if (localInfo == null)
            {
                LogInfo("UpdateUser", "adding {0} for user {1}", typeof(TLocal).Name, converted.UserID);
                return dc.DataCache.AddObject<TLocal>(dc, converted) ? converted : null;
            }

            using (UpdateContext updateContext = new UpdateContext(localInfo))
            {
                GetCopier<TLocal>()(converted, localInfo);
                if (updateContext.Changes.Count > 0)
                {
                    LogInfo("UpdateUser", "updating {0} ... {1} changes", typeof(TLocal).Name, updateContext.Changes.Count);
                    updateContext.Commit<TLocal>(dc);
                }
            }
            return localInfo;
        }
    }
}
