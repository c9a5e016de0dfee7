// Stand-in for the media service: everything it knows, kept in memory. Accounts, sessions,
// albums with their sections and images, renditions with their bytes, audio clips, groups,
// upload states, application settings and the style catalogue (from its settings; a new
// account's website starts on its first style). Every answer is worked out from what earlier
// requests stored here. Sign-in is a plain stand-in: an e-mail address and password that a test or the
// command line sets up. Billing is a stand-in too: every account is free (not premium) unless
// SetPremium says otherwise.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Meldatec.MediaService;
using MeldatecUtilities;

namespace MediaServiceStandIn
{
    public class ServiceData
    {
        public readonly object SyncRoot = new object();

        /// <summary>The address:port that the nodes handed to the program name.</summary>
        public string HostName { get; internal set; }

        /// <summary>Lifetime of a new session.</summary>
        public TimeSpan SessionLifetime = TimeSpan.FromHours(12);

        internal readonly Dictionary<long, UserAccount> Users = new Dictionary<long, UserAccount>();
        internal readonly Dictionary<string, SessionEntry> Sessions = new Dictionary<string, SessionEntry>();
        internal readonly Dictionary<long, StoredAlbum> Albums = new Dictionary<long, StoredAlbum>();
        internal readonly Dictionary<long, Group> Groups = new Dictionary<long, Group>();
        internal readonly Dictionary<long, UploadState> UploadStates = new Dictionary<long, UploadState>();
        internal readonly Dictionary<string, string> GlobalSettings = new Dictionary<string, string>();
        internal readonly List<EventItem> LoggedEvents = new List<EventItem>();
        internal readonly List<byte[]> DiagnosticLogs = new List<byte[]>();
        internal readonly List<Style> Styles = new List<Style>();

        private long _nextId = 1000;

        /// <summary>
        /// Reads the style catalogue from the stand-in's own settings (App.config, Styles), from its
        /// assembly's config file, so that a server started inside another process has it too.
        /// </summary>
        public ServiceData()
        {
            KeyValueConfigurationElement styles = ConfigurationManager.OpenExeConfiguration(typeof(ServiceData).Assembly.Location).AppSettings.Settings["Styles"];
            foreach (string style in (styles != null ? styles.Value : string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] names = style.Split('|');
                Styles.Add(new Style { style_id = (int)NewId(), simple_name = names[0], full_name = names[1], category = names[2], version = 1 });
            }
        }

        internal long NewId()
        {
            return ++_nextId;
        }

        #region Set-up calls for tests and the command line

        /// <summary>
        /// Registers an account and returns its user id. The account starts with its recycle bin
        /// and its family, friends, private and public groups, as a new account on the service has.
        /// </summary>
        public long AddUser(string email, string password)
        {
            lock (SyncRoot)
            {
                if (FindUser(email) != null)
                    throw new ArgumentException("an account for " + email + " exists already");
                long uid = NewId();
                DateTime now = DateTime.UtcNow;
                UserAccount user = new UserAccount { Uid = uid, Email = email, Password = password };
                user.Global = new RegisteredUserGlobal
                {
                    uid = uid,
                    creation_time = now,
                    last_modification_time = now,
                    version = 1,
                    type = RegisteredUserType.Free,
                    status = default(UserStatus),
                    vanity_url = "user" + uid,
                    email_addresses = new[] { new RegisteredUserEmailAddress { uid = uid, email_address = email, default_address = true } },
                };
                user.Local = new RegisteredUserLocal { uid = uid, creation_time = now, last_modification_time = now, version = 1 };
                user.AccountInfo = new RegisteredUserAccountInfo { uid = uid, version = 1, last_modification_time = now, auto_date = true, slideshow_time_per_image = 5 };
                user.PublicProfile = new RegisteredUserPublicProfile { uid = uid, version = 1, last_modification_time = now, EmailAddress = email, vanity_url = user.Global.vanity_url };
                user.WebsiteInfo = new RegisteredUserWebsiteInfo { uid = uid, version = 1, last_modification_time = now, style = Styles.Count > 0 ? Styles[0].style_id : 0, featured_images = new RegisteredUserFeaturedImage[0], website_style_resources = new RegisteredUserStyleResourceView[0] };
                user.BillingInfo = new RegisteredUserBillingInfo { uid = uid, version = 1, last_modification_time = now, billing_type = BillingType.None, credit_cards = new StoredCreditCard[0], transactions = new RegisteredUserAccountTransaction[0] };
                Users[uid] = user;

                user.Global.group_id_family = CreateGroup(uid, "Family", false).group_id;
                user.Global.group_id_friend = CreateGroup(uid, "Friends", false).group_id;
                user.Global.group_id_private = CreateGroup(uid, "Private", false).group_id;
                user.Global.group_id_public = CreateGroup(uid, "Public", false).group_id;

                StoredAlbum recycle = CreateAlbum(uid, new Album { name = "Recycle Bin", album_type = AlbumType.RecycleBin });
                CreateSection(recycle, new Section { name = "Recycle Bin" });
                user.Global.recycle_bin_id = recycle.Info.album_id;
                return uid;
            }
        }

        /// <summary>Billing stand-in: makes the account premium or free again.</summary>
        public void SetPremium(long uid, bool premium)
        {
            lock (SyncRoot)
            {
                UserAccount user = Users[uid];
                user.Global.type = premium ? RegisteredUserType.Premium : RegisteredUserType.Free;
                Touch(user.Global);
            }
        }

        /// <summary>Uploads that would take the account past this many bytes are refused.</summary>
        public void SetStorageLimit(long uid, long? bytes)
        {
            lock (SyncRoot)
                Users[uid].StorageLimit = bytes;
        }

        /// <summary>Ends every session of the account, as the service does when they expire.</summary>
        public void ExpireSessions(long uid)
        {
            lock (SyncRoot)
            {
                foreach (SessionEntry session in Sessions.Values)
                {
                    if (session.Uid == uid)
                        session.Expiration = DateTime.UtcNow.AddSeconds(-1);
                }
            }
        }

        public void SetApplicationSetting(string name, string value)
        {
            lock (SyncRoot)
                GlobalSettings[name] = value;
        }

        public void SetUserSetting(long uid, string name, string value)
        {
            lock (SyncRoot)
                Users[uid].Settings[name] = value;
        }

        /// <summary>The events the program reported through LogError and LogException.</summary>
        public EventItem[] GetLoggedEvents()
        {
            lock (SyncRoot)
                return LoggedEvents.ToArray();
        }

        /// <summary>The diagnostics files the program sent.</summary>
        public byte[][] GetDiagnosticLogs()
        {
            lock (SyncRoot)
                return DiagnosticLogs.ToArray();
        }

        #endregion

        #region Lookups

        internal UserAccount FindUser(string email)
        {
            foreach (UserAccount user in Users.Values)
            {
                if (string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Checks a session cookie and that it belongs to uid (any account when uid is null).
        /// </summary>
        internal ReturnCode Authorize(string sessionCookie, long? uid, out UserAccount user)
        {
            user = null;
            SessionEntry session;
            if (sessionCookie == null || !Sessions.TryGetValue(sessionCookie, out session))
                return ReturnCode.BadSession;
            if (session.Expiration <= DateTime.UtcNow)
                return ReturnCode.BadSession;
            if (uid.HasValue && uid.Value != session.Uid)
                return ReturnCode.InvalidUser;
            user = Users[session.Uid];
            return ReturnCode.Success;
        }

        internal StoredAlbum FindAlbum(UserAccount user, long albumId, bool includeDeleted)
        {
            StoredAlbum album;
            if (!Albums.TryGetValue(albumId, out album) || album.Info.owner_uid != user.Uid)
                return null;
            if (album.Info.deleted_date.HasValue && !includeDeleted)
                return null;
            return album;
        }

        internal StoredAlbum RecycleBin(UserAccount user)
        {
            return Albums[user.Global.recycle_bin_id];
        }

        internal StoredImage FindImage(long imageId, out StoredSection section)
        {
            foreach (StoredAlbum album in Albums.Values)
            {
                foreach (StoredSection s in album.Sections)
                {
                    StoredImage image = s.Images.Find(i => i.Info.image_id == imageId);
                    if (image != null)
                    {
                        section = s;
                        return image;
                    }
                }
            }
            section = null;
            return null;
        }

        internal IEnumerable<StoredAlbum> AlbumsOf(UserAccount user)
        {
            return Albums.Values.Where(a => a.Info.owner_uid == user.Uid && !a.Info.deleted_date.HasValue);
        }

        /// <summary>Bytes the account holds: every rendition and audio file it uploaded.</summary>
        internal long SpaceUsed(UserAccount user)
        {
            long total = user.AudioClips.Sum(c => c.Data != null ? (long)c.Data.Length : 0);
            foreach (StoredAlbum album in AlbumsOf(user))
            {
                foreach (StoredSection section in album.Sections)
                {
                    foreach (StoredImage image in section.Images)
                        total += image.UploadedBytes;
                }
            }
            return total;
        }

        #endregion

        #region Changes

        internal Group CreateGroup(long ownerUid, string name, bool userCreated)
        {
            DateTime now = DateTime.UtcNow;
            Group group = new Group
            {
                group_id = NewId(),
                name = name,
                owner_uid = ownerUid,
                user_created = userCreated,
                version = 1,
                last_modification_time = now,
                album_memberships = new GroupAlbumMembership[0],
            };
            group.user_memberships = new[] { new GroupUserMembership { group_id = group.group_id, uid = ownerUid, admin = true, join_date = now } };
            group.NumGroupMembers = 1;
            group.CanAddContent = true;
            Groups[group.group_id] = group;
            return group;
        }

        internal StoredAlbum CreateAlbum(long ownerUid, Album template)
        {
            DateTime now = DateTime.UtcNow;
            Album info = template;
            info.album_id = NewId();
            info.owner_uid = ownerUid;
            info.creation_date = now;
            info.last_modification_time = now;
            info.version = 1;
            info.deleted_date = null;
            info.system_password = Guid.NewGuid().ToString("N").Substring(0, 12);
            info.sections = null;
            info.groups = new GroupAlbumMembership[0];
            if (info.start_date == default(DateTime))
                info.start_date = now.Date;
            if (info.end_date == default(DateTime))
                info.end_date = info.start_date;
            StoredAlbum album = new StoredAlbum { Info = info };
            Albums[info.album_id] = album;
            return album;
        }

        internal StoredSection CreateSection(StoredAlbum album, Section template)
        {
            Section info = template;
            info.section_id = NewId();
            info.album_id = album.Info.album_id;
            info.deleted_date = null;
            info.image_infos = null;
            StoredSection section = new StoredSection { Info = info };
            album.Sections.Add(section);
            return section;
        }

        /// <summary>Marks a change of the album (or of anything in it): a new version.</summary>
        internal int Touch(StoredAlbum album)
        {
            album.Info.version++;
            album.Info.last_modification_time = DateTime.UtcNow;
            return album.Info.version;
        }

        internal int Touch(StoredImage image)
        {
            image.Info.version++;
            image.Info.last_modification_time = DateTime.UtcNow;
            return image.Info.version;
        }

        internal void Touch(RegisteredUserGlobal info)
        {
            info.version++;
            info.last_modification_time = DateTime.UtcNow;
        }

        #endregion

        #region Answers

        /// <summary>
        /// The album as the service hands it out: sections in album order, each with its image
        /// infos (and their renditions) when withImages is set.
        /// </summary>
        internal Album Describe(StoredAlbum album, bool withImages, bool includeDeleted)
        {
            List<Section> sections = new List<Section>();
            foreach (StoredSection section in album.Sections)
            {
                if (section.Info.deleted_date.HasValue && !includeDeleted)
                    continue;
                sections.Add(Describe(section, withImages));
            }
            album.Info.sections = sections.ToArray();
            album.Info.section_order = new StringOrdinal(album.Sections.Select(s => s.Info.section_id).ToArray()).ToString();
            album.Info.groups = Groups.Values.SelectMany(g => g.album_memberships ?? new GroupAlbumMembership[0]).Where(m => m.album_id == album.Info.album_id).ToArray();
            album.Info.OwnerName = Users[album.Info.owner_uid].Email;
            return album.Info;
        }

        internal Section Describe(StoredSection section, bool withImages)
        {
            section.Info.num_images = section.Images.Count;
            section.Info.image_order = new StringOrdinal(section.Images.Select(i => i.Info.image_id).ToArray()).ToString();
            section.Info.backup_size = section.Images.Sum(i => i.Info.original_filesize);
            // Not asked for, the list is empty rather than missing: the client's Validator reads its length for every section.
            section.Info.image_infos = withImages ? section.Images.Select(Describe).ToArray() : new ImageInfo[0];
            return section.Info;
        }

        internal ImageInfo Describe(StoredImage image)
        {
            image.Info.renditions = image.Renditions.Values.Select(r => r.Info).ToArray();
            image.Info.transforms = image.Transforms.ToArray();
            image.Info.has_gps = image.Gps != null;
            return image.Info;
        }

        #endregion
    }

    internal class UserAccount
    {
        public long Uid;
        public string Email;
        public string Password;
        public long? StorageLimit;
        public RegisteredUserGlobal Global;
        public RegisteredUserLocal Local;
        public RegisteredUserAccountInfo AccountInfo;
        public RegisteredUserPublicProfile PublicProfile;
        public RegisteredUserWebsiteInfo WebsiteInfo;
        public RegisteredUserBillingInfo BillingInfo;
        public int AudioVersion = 1;
        public int InvitationVersion = 1;
        public readonly List<StoredAudioClip> AudioClips = new List<StoredAudioClip>();
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public bool HasSignedIn;
    }

    internal class SessionEntry
    {
        public string Cookie;
        public long Uid;
        public DateTime Creation;
        public DateTime Expiration;
    }

    internal class StoredAlbum
    {
        public Album Info;
        public readonly List<StoredSection> Sections = new List<StoredSection>();
    }

    internal class StoredSection
    {
        public Section Info;
        public readonly List<StoredImage> Images = new List<StoredImage>();
    }

    internal class StoredImage
    {
        public ImageInfo Info;
        public ImageExif Exif;
        public ImageGps Gps;
        public ImageSource Source;
        /// <summary>Renditions by type, with the bytes the service serves for them.</summary>
        public readonly Dictionary<ImageRenditionType, StoredRendition> Renditions = new Dictionary<ImageRenditionType, StoredRendition>();
        /// <summary>The uploaded bytes before any transform, by rendition type; RevertImage goes back to them.</summary>
        public readonly Dictionary<ImageRenditionType, byte[]> Originals = new Dictionary<ImageRenditionType, byte[]>();
        public readonly List<TransformLog> Transforms = new List<TransformLog>();
        public long UploadedBytes;
    }

    internal class StoredRendition
    {
        public ImageRendition Info;
        public byte[] Data;
    }

    internal class StoredAudioClip
    {
        public AudioClip Info;
        public byte[] Data;
    }

    internal enum UploadTarget
    {
        /// <summary>The normal (web) rendition of an image that NewImages added.</summary>
        Normal,
        /// <summary>The full-size original of an image.</summary>
        FullSize,
        /// <summary>An audio clip's file.</summary>
        Audio,
    }

    internal class UploadState
    {
        public FileUploadState Info;
        public UploadTarget Target;
        public byte[] Buffer;
        public bool Complete;
    }
}
