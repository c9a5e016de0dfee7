/*
 * Holds the data for one user: an ID, an email address, a session cookie string and image bytes.
 * Each value sits behind a get/set property with no checks.
 */
namespace Meldatec.Credentials
{
    public class UserCredentials
    {
        private long _userId;

        public long UserID
        {
            get { return _userId; }
            set { _userId = value; }
        }

        private string _emailAddress;

        public string EmailAddress
        {
            get { return _emailAddress; }
            set { _emailAddress = value; }
        }

        private string _sessionCookie;

        public string SessionCookie
        {
            get { return _sessionCookie; }
            set { _sessionCookie = value; }
        }





        private byte[] _image;

        public byte[] Image
        {
          get { return _image; }
          set { _image = value; }
        }

        public UserCredentials() { }

        public UserCredentials(long userId, string emailAddress)
        {
            this.UserID = userId;
            this.EmailAddress = emailAddress;
        }

        /// <summary>
        /// UserID keeps its default of 0 here, so the store lookup for ID 0 can return this record.
        /// </summary>
        public UserCredentials(string emailAddress)
        {
            this.EmailAddress = emailAddress;
        }
    }
}
