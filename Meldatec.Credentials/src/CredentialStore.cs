/*
 * Keeps user credential records in a public list and finds one by numeric user ID.
 */
using System.Collections.Generic;

namespace Meldatec.Credentials
{
    public class CredentialStore
    {
        public List<UserCredentials> Users = new List<UserCredentials>();

        public CredentialStore()
        { }

        /// <summary>
        /// Scans the list in order and returns the first entry whose UserID matches, so a later
        /// entry with a duplicate ID is never returned; yields null if none match or the list is
        /// empty.
        /// </summary>
        public UserCredentials this[long userId]
        {
            get
            {                
                foreach (UserCredentials c in Users)
                {
                    if (c.UserID == userId)
                    {
                        return c;
                    }
                }
                return null;
            }
        }

    }
}
