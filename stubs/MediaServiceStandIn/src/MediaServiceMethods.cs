// Stand-in for the media service: the SOAP methods, one for each method of the program's proxy
// Meldatec.MediaService.MediaService, with the same name and parameters. Each answer is worked
// out from ServiceData: new ids and versions, moved and copied items, the recycle bin, reverted
// and transformed images, search hits. A session must be valid and belong to the uid a call
// names (BadSession / InvalidUser otherwise); a change sent with an album, audio, group or user
// version other than the current one is refused with StaleVersion, and a style that is not in
// the catalogue with GeneralError.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Meldatec.MediaService;
using MeldatecUtilities;

namespace MediaServiceStandIn
{
    public class MediaServiceMethods
    {
        private readonly ServiceData Data;

        public MediaServiceMethods(ServiceData data)
        {
            Data = data;
        }

        #region Helpers

        private static readonly HashSet<string> ServiceOwned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "version", "uid", "owner_uid", "album_id", "section_id", "image_id", "group_id", "audio_clip_id",
        };

        /// <summary>
        /// Copies the named fields from the request's object onto the stored one. Ids, owners and
        /// versions are the service's to set and are left alone. False when a name is no field.
        /// </summary>
        private static bool CopyFields(object source, object target, string[] fields)
        {
            if (fields == null)
                return false;
            foreach (string field in fields)
            {
                PropertyInfo property = target.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite)
                    return false;
                if (ServiceOwned.Contains(property.Name))
                    continue;
                property.SetValue(target, property.GetValue(source));
            }
            return true;
        }

        private static bool Names(string[] fields, string name)
        {
            return fields != null && fields.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>False when the fields set a style that is not in the catalogue (no style, for an album, is the website's).</summary>
        private bool KnownStyle(string[] fields, int? style)
        {
            return !Names(fields, "style") || !style.HasValue || Data.Styles.Any(s => s.style_id == style.Value);
        }

        /// <summary>Puts items in the order an ordinal string lists their ids; the rest keep their place at the end.</summary>
        private static void Reorder<T>(List<T> items, string order, Func<T, long> id)
        {
            long[] ids = StringOrdinal.ToArray(order ?? string.Empty);
            List<T> sorted = new List<T>();
            foreach (long i in ids)
            {
                T item = items.Find(x => id(x) == i);
                if (item != null && !sorted.Contains(item))
                    sorted.Add(item);
            }
            sorted.AddRange(items.Where(x => !sorted.Contains(x)));
            items.Clear();
            items.AddRange(sorted);
        }

        private MeldatecNode Node(int id)
        {
            return new MeldatecNode
            {
                node_id = id,
                hostname = Data.HostName,
                enabled = true,
                node_types = new MeldatecNodeTypes[0],
                affinities = new MeldatecNodeAffinities[0],
            };
        }

        private StoredSection FindSection(StoredAlbum album, long sectionId)
        {
            return album.Sections.Find(s => s.Info.section_id == sectionId);
        }

        private StoredImage CopyImage(StoredImage source, StoredAlbum album, StoredSection section)
        {
            StoredImage copy = new StoredImage { Exif = source.Exif, Gps = source.Gps, Source = source.Source, UploadedBytes = source.UploadedBytes };
            copy.Info = Clone(source.Info);
            copy.Info.image_id = Data.NewId();
            copy.Info.album_id = album.Info.album_id;
            copy.Info.section_id = section.Info.section_id;
            copy.Info.version = 1;
            copy.Info.upload_date = DateTime.UtcNow;
            foreach (KeyValuePair<ImageRenditionType, StoredRendition> rendition in source.Renditions)
            {
                ImageRendition info = Clone(rendition.Value.Info);
                info.rendition_id = Data.NewId();
                info.image_id = copy.Info.image_id;
                copy.Renditions[rendition.Key] = new StoredRendition { Info = info, Data = rendition.Value.Data };
            }
            foreach (KeyValuePair<ImageRenditionType, byte[]> original in source.Originals)
                copy.Originals[original.Key] = original.Value;
            copy.Transforms.AddRange(source.Transforms);
            return copy;
        }

        private static T Clone<T>(T value) where T : class, new()
        {
            T copy = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    property.SetValue(copy, property.GetValue(value));
            }
            return copy;
        }

        private static void Insert(List<StoredImage> images, IEnumerable<StoredImage> added, int ordinal)
        {
            int index = ordinal < 0 || ordinal > images.Count ? images.Count : ordinal;
            images.InsertRange(index, added);
        }

        #endregion

        #region Time, logging and sign-in

        public ReturnCode MeldatecTime(out DateTime? time)
        {
            time = DateTime.UtcNow;
            return ReturnCode.Success;
        }

        public ReturnCode LogError(string session_cookie, EventItem[] events, ErrorItem[] errors)
        {
            if (events != null)
                Data.LoggedEvents.AddRange(events);
            return ReturnCode.Success;
        }

        public ReturnCode LogException(string session_cookie, EventItem[] events, ExceptionItem[] exceptions)
        {
            if (events != null)
                Data.LoggedEvents.AddRange(events);
            return ReturnCode.Success;
        }

        public ReturnCode Authenticate(string email, string password, bool client_login, long? target_uid, out Session session, out long? uid, out bool first_login, out MeldatecNode home_node, out MeldatecNode media_node, out bool needs_migrate_wizard)
        {
            session = null;
            uid = null;
            first_login = false;
            home_node = null;
            media_node = null;
            needs_migrate_wizard = false;

            UserAccount user = Data.FindUser(email);
            if (user == null)
                return ReturnCode.InvalidUser;
            if (user.Password != password)
                return ReturnCode.ErrorIncorrectPassword;
            if (target_uid.HasValue && !Data.Users.ContainsKey(target_uid.Value))
                return ReturnCode.InvalidUser;

            DateTime now = DateTime.UtcNow;
            SessionEntry entry = new SessionEntry
            {
                Cookie = Guid.NewGuid().ToString("N"),
                Uid = target_uid ?? user.Uid,
                Creation = now,
                Expiration = now + Data.SessionLifetime,
            };
            Data.Sessions[entry.Cookie] = entry;
            session = new Session { session_cookie = entry.Cookie, uid = entry.Uid, creation = entry.Creation, expiration = entry.Expiration, privs = new SessionPriv[0] };
            uid = user.Uid;
            first_login = !user.HasSignedIn;
            user.HasSignedIn = true;
            home_node = Node(1);
            media_node = Node(2);
            return ReturnCode.Success;
        }

        public ReturnCode GetHomeNode(string session_cookie, long uid, out MeldatecNode home_node, out MeldatecNode media_node)
        {
            home_node = null;
            media_node = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            home_node = Node(1);
            media_node = Node(2);
            return ReturnCode.Success;
        }

        public ReturnCode LogOut(string session_cookie)
        {
            if (session_cookie == null || !Data.Sessions.Remove(session_cookie))
                return ReturnCode.BadSession;
            return ReturnCode.Success;
        }

        public ReturnCode SetActive(string session_cookie, string client_version, bool active, out MeldatecNode primary_node, out MeldatecNode opt_node)
        {
            primary_node = null;
            opt_node = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, null, out user);
            if (code != ReturnCode.Success)
                return code;
            primary_node = Node(1);
            opt_node = Node(2);
            return ReturnCode.Success;
        }

        public ReturnCode GetApplicationSettings(string session_cookie, long uid, bool include_global, string windows_client_prefix, string client_prefix, string user_prefix, string global_prefix, out AppSetting[] settings)
        {
            settings = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            string[] prefixes = new[] { windows_client_prefix, client_prefix, global_prefix }.Where(p => p != null).ToArray();
            List<AppSetting> list = new List<AppSetting>();
            long id = 0;
            if (include_global)
            {
                foreach (KeyValuePair<string, string> setting in Data.GlobalSettings.OrderBy(s => s.Key))
                {
                    if (prefixes.Any(p => setting.Key.StartsWith(p, StringComparison.Ordinal)))
                        list.Add(new AppSetting { setting_id = ++id, setting_name = setting.Key, setting_value = setting.Value });
                }
            }
            foreach (KeyValuePair<string, string> setting in user.Settings.OrderBy(s => s.Key))
            {
                if (user_prefix == null || setting.Key.StartsWith(user_prefix, StringComparison.Ordinal))
                    list.Add(new AppSetting { setting_id = ++id, setting_name = setting.Key, setting_value = setting.Value });
            }
            settings = list.ToArray();
            return ReturnCode.Success;
        }

        #endregion

        #region Synchronizing

        public ReturnCode SynchronizeClient(string session_cookie, long uid, ClientVersions client_versions, out SynchronizeClientResults results)
        {
            results = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            ClientVersions client = client_versions ?? new ClientVersions();

            results = new SynchronizeClientResults();
            Dictionary<long, AlbumAndVersion> known = (client.albums ?? new AlbumAndVersion[0]).GroupBy(a => a.album_id).ToDictionary(g => g.Key, g => g.First());
            List<StoredAlbum> albums = Data.AlbumsOf(user).ToList();
            results.totalAlbums = albums.Count;
            // A new album comes with its image infos (the client reads them for every section of one).
            results.new_albums = albums.Where(a => !known.ContainsKey(a.Info.album_id)).Select(a => Data.Describe(a, true, false)).ToArray();
            results.outdated_albums = albums.Where(a => known.ContainsKey(a.Info.album_id) && known[a.Info.album_id].version != a.Info.version)
                .Select(a => Data.Describe(a, known[a.Info.album_id].need_image_infos, false)).ToArray();
            results.deleted_albums = known.Keys.Where(id => !albums.Any(a => a.Info.album_id == id)).ToArray();

            Dictionary<long, int> knownGroups = (client.groups ?? new GroupAndVersion[0]).GroupBy(g => g.group_id).ToDictionary(g => g.Key, g => g.First().version);
            List<Group> groups = Data.Groups.Values.Where(g => g.user_memberships.Any(m => m.uid == uid)).ToList();
            results.new_groups = groups.Where(g => !knownGroups.ContainsKey(g.group_id)).ToArray();
            results.outdated_groups = groups.Where(g => knownGroups.ContainsKey(g.group_id) && knownGroups[g.group_id] != g.version).ToArray();
            results.deleted_groups = knownGroups.Keys.Where(id => !groups.Any(g => g.group_id == id)).ToArray();

            results.style_version = 1;
            if (client.style_version != results.style_version)
                results.styles = Data.Styles.ToArray();
            results.audio_version = user.AudioVersion;
            if (client.audio_version != user.AudioVersion)
                results.audio_clips = user.AudioClips.Select(c => c.Info).ToArray();

            if (client.registered_user_version != user.Global.version)
                results.registered_user_global = user.Global;
            if (client.account_info_version != user.AccountInfo.version)
                results.registered_user_account_info = user.AccountInfo;
            if (client.public_profile_version != user.PublicProfile.version)
                results.registered_user_public_profile = user.PublicProfile;
            if (client.website_info_version != user.WebsiteInfo.version)
                results.registered_user_website_info = user.WebsiteInfo;
            if (client.billing_info_version != user.BillingInfo.version)
                results.registered_user_billing_info = user.BillingInfo;
            user.Local.space_used = Data.SpaceUsed(user);
            results.registered_user_local = user.Local;
            results.pending_invitations = new GroupInvitation[0];
            results.user_contacts = new UserContact[0];
            return ReturnCode.Success;
        }

        public ReturnCode GetRegisteredUserPublicProfiles(string session_cookie, long[] uids, bool include_images, out RegisteredUserPublicProfile[] profiles, out ImageInfo[] profile_images)
        {
            profiles = null;
            profile_images = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, null, out user);
            if (code != ReturnCode.Success)
                return code;
            List<RegisteredUserPublicProfile> found = new List<RegisteredUserPublicProfile>();
            List<ImageInfo> images = new List<ImageInfo>();
            foreach (long id in uids ?? new long[0])
            {
                UserAccount other;
                if (!Data.Users.TryGetValue(id, out other))
                    continue;
                found.Add(other.PublicProfile);
                StoredSection section;
                StoredImage image = include_images && other.PublicProfile.user_image_id.HasValue ? Data.FindImage(other.PublicProfile.user_image_id.Value, out section) : null;
                if (image != null)
                    images.Add(Data.Describe(image));
            }
            profiles = found.ToArray();
            profile_images = images.ToArray();
            return ReturnCode.Success;
        }

        #endregion

        #region Albums

        public ReturnCode GetAlbum(string session_cookie, long uid, long album_id, bool include_deleted, out Album album)
        {
            album = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum stored = Data.FindAlbum(user, album_id, include_deleted);
            if (stored == null)
                return ReturnCode.GeneralError;
            album = Data.Describe(stored, true, include_deleted);
            return ReturnCode.Success;
        }

        public ReturnCode NewAlbum(string session_cookie, long uid, Album album, bool include_deleted, out Album new_album)
        {
            new_album = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (album == null || album.album_type == AlbumType.RecycleBin)
                return ReturnCode.GeneralError;
            Section[] sections = album.sections ?? new Section[0];
            StoredAlbum stored = Data.CreateAlbum(uid, album);
            foreach (Section section in sections)
                Data.CreateSection(stored, section);
            new_album = Data.Describe(stored, true, include_deleted);
            return ReturnCode.Success;
        }

        public ReturnCode UpdateAlbums(string session_cookie, long uid, long[] album_ids, int[] album_versions, Album album, string[] fields, out int[] new_album_versions)
        {
            new_album_versions = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (album_ids == null || album_versions == null || album_ids.Length != album_versions.Length || album == null || !KnownStyle(fields, album.style))
                return ReturnCode.GeneralError;
            StoredAlbum[] albums = album_ids.Select(id => Data.FindAlbum(user, id, false)).ToArray();
            for (int i = 0; i < albums.Length; i++)
            {
                if (albums[i] == null)
                    return ReturnCode.GeneralError;
                if (albums[i].Info.version != album_versions[i])
                    return ReturnCode.StaleVersion;
            }
            new_album_versions = new int[albums.Length];
            for (int i = 0; i < albums.Length; i++)
            {
                if (!CopyFields(album, albums[i].Info, fields))
                    return ReturnCode.GeneralError;
                if (Names(fields, "section_order"))
                    Reorder(albums[i].Sections, album.section_order, s => s.Info.section_id);
                new_album_versions[i] = Data.Touch(albums[i]);
            }
            return ReturnCode.Success;
        }

        public ReturnCode DeleteAlbum(string session_cookie, long uid, int album_version, long album_id, bool to_purgatory, out int? new_album_version)
        {
            new_album_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            if (album == null || album_id == user.Global.recycle_bin_id)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            // A trashed album stays listed, as an album of the trash, until it is purged or its
            // type is set back.
            album.Info.album_type = AlbumType.RecycleBin;
            new_album_version = Data.Touch(album);
            if (to_purgatory)
                Data.Albums.Remove(album_id);
            return ReturnCode.Success;
        }

        public ReturnCode SetAlbumGroups(string session_cookie, long uid, int album_version, long album_id, long[] group_ids, out int? new_album_version, out GroupAndVersion[] group_results)
        {
            new_album_version = null;
            group_results = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            if (album == null)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            HashSet<long> wanted = new HashSet<long>(group_ids ?? new long[0]);
            if (wanted.Any(id => !Data.Groups.ContainsKey(id) || !Data.Groups[id].user_memberships.Any(m => m.uid == uid)))
                return ReturnCode.GeneralError;
            List<GroupAndVersion> changed = new List<GroupAndVersion>();
            foreach (Group group in Data.Groups.Values.Where(g => g.user_memberships.Any(m => m.uid == uid)))
            {
                List<GroupAlbumMembership> memberships = (group.album_memberships ?? new GroupAlbumMembership[0]).ToList();
                bool member = memberships.Any(m => m.album_id == album_id);
                if (member == wanted.Contains(group.group_id))
                    continue;
                if (member)
                    memberships.RemoveAll(m => m.album_id == album_id);
                else
                    memberships.Add(new GroupAlbumMembership { group_id = group.group_id, album_id = album_id, owner_uid = uid });
                group.album_memberships = memberships.ToArray();
                group.version++;
                group.last_modification_time = DateTime.UtcNow;
                changed.Add(new GroupAndVersion { group_id = group.group_id, version = group.version });
            }
            group_results = changed.ToArray();
            new_album_version = Data.Touch(album);
            return ReturnCode.Success;
        }

        #endregion

        #region Sections

        public ReturnCode NewSection(string session_cookie, long uid, int album_version, Section section, out Section new_section, out int? new_album_version)
        {
            new_section = null;
            new_album_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = section == null ? null : Data.FindAlbum(user, section.album_id, false);
            if (album == null)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            StoredSection stored = Data.CreateSection(album, section);
            new_album_version = Data.Touch(album);
            new_section = Data.Describe(stored, true);
            return ReturnCode.Success;
        }

        public ReturnCode UpdateSections(string session_cookie, long uid, long[] section_ids, int album_version, Section section, string[] fields, out int? new_album_version)
        {
            new_album_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (section_ids == null || section_ids.Length == 0 || section == null)
                return ReturnCode.GeneralError;
            StoredAlbum album = Data.AlbumsOf(user).FirstOrDefault(a => FindSection(a, section_ids[0]) != null);
            if (album == null)
                return ReturnCode.GeneralError;
            StoredSection[] sections = section_ids.Select(id => FindSection(album, id)).ToArray();
            if (sections.Any(s => s == null))
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            foreach (StoredSection stored in sections)
            {
                if (!CopyFields(section, stored.Info, fields))
                    return ReturnCode.GeneralError;
                if (Names(fields, "image_order"))
                    Reorder(stored.Images, section.image_order, i => i.Info.image_id);
            }
            new_album_version = Data.Touch(album);
            return ReturnCode.Success;
        }

        public ReturnCode DeleteSection(string session_cookie, long uid, int album_version, long album_id, long section_id, bool to_purgatory, out int? new_album_version, out int? new_recycle_album_version, out ImageAndVersion[] results)
        {
            new_album_version = null;
            new_recycle_album_version = null;
            results = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            StoredSection section = album == null ? null : FindSection(album, section_id);
            if (section == null)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            album.Sections.Remove(section);
            new_album_version = Data.Touch(album);
            List<ImageAndVersion> moved = new List<ImageAndVersion>();
            if (!to_purgatory && album_id != user.Global.recycle_bin_id)
            {
                // The section itself goes to the recycle bin, after the bin's own first section
                // of loose images, and can be moved out again.
                StoredAlbum recycle = Data.RecycleBin(user);
                section.Info.album_id = recycle.Info.album_id;
                recycle.Sections.Add(section);
                foreach (StoredImage image in section.Images)
                {
                    image.Info.album_id = recycle.Info.album_id;
                    moved.Add(new ImageAndVersion { image_id = image.Info.image_id, version = Data.Touch(image) });
                }
                new_recycle_album_version = Data.Touch(recycle);
            }
            results = moved.ToArray();
            return ReturnCode.Success;
        }

        public ReturnCode MoveSection(string session_cookie, long uid, long src_album_id, int src_album_version, long dst_album_id, int dst_album_version, long section_id, out int? new_src_album_version, out int? new_dst_album_version, out ImageAndVersion[] image_versions)
        {
            new_src_album_version = null;
            new_dst_album_version = null;
            image_versions = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum source = Data.FindAlbum(user, src_album_id, false);
            StoredAlbum target = Data.FindAlbum(user, dst_album_id, false);
            StoredSection section = source == null ? null : FindSection(source, section_id);
            if (section == null || target == null || source == target)
                return ReturnCode.GeneralError;
            if (source.Info.version != src_album_version || target.Info.version != dst_album_version)
                return ReturnCode.StaleVersion;
            source.Sections.Remove(section);
            target.Sections.Add(section);
            section.Info.album_id = dst_album_id;
            List<ImageAndVersion> versions = new List<ImageAndVersion>();
            foreach (StoredImage image in section.Images)
            {
                image.Info.album_id = dst_album_id;
                versions.Add(new ImageAndVersion { image_id = image.Info.image_id, version = Data.Touch(image) });
            }
            image_versions = versions.ToArray();
            new_src_album_version = Data.Touch(source);
            new_dst_album_version = Data.Touch(target);
            return ReturnCode.Success;
        }

        #endregion

        #region Images

        public ReturnCode NewImages(string session_cookie, long uid, long album_id, int album_version, ImageInfo[] images, ImageExif[] exifs, ImageGps[] gps, long[] file_sizes, bool auto_date, ImageSource[] sources, out int? new_album_version, out ImageInfo[] new_images, out FileUploadState[] upload_states)
        {
            new_album_version = null;
            new_images = null;
            upload_states = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            if (album == null || images == null || file_sizes == null || file_sizes.Length != images.Length)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            if (images.Any(i => i == null || FindSection(album, i.section_id) == null))
                return ReturnCode.GeneralError;

            List<ImageInfo> added = new List<ImageInfo>();
            List<FileUploadState> states = new List<FileUploadState>();
            DateTime now = DateTime.UtcNow;
            for (int i = 0; i < images.Length; i++)
            {
                StoredSection section = FindSection(album, images[i].section_id);
                StoredImage image = new StoredImage { Info = images[i] };
                image.Info.image_id = Data.NewId();
                image.Info.album_id = album_id;
                image.Info.OwnerUID = uid;
                image.Info.upload_date = now;
                image.Info.last_modification_time = now;
                image.Info.version = 1;
                image.Info.deleted_date = null;
                image.Exif = exifs != null && i < exifs.Length ? exifs[i] : null;
                if (image.Exif != null)
                    image.Exif.image_id = image.Info.image_id;
                image.Gps = gps != null && i < gps.Length ? gps[i] : null;
                if (image.Gps != null)
                {
                    image.Gps.image_id = image.Info.image_id;
                    image.Gps.uid = uid;
                }
                image.Source = sources != null && i < sources.Length ? sources[i] : null;
                section.Images.Add(image);
                if (section.Info.lead_image_id == null)
                    section.Info.lead_image_id = image.Info.image_id;
                if (album.Info.first_image_id == null)
                    album.Info.first_image_id = image.Info.image_id;
                if (auto_date && image.Info.image_date.HasValue)
                {
                    DateTime date = image.Info.image_date.Value.Date;
                    if (date < album.Info.start_date)
                        album.Info.start_date = date;
                    if (date > album.Info.end_date)
                        album.Info.end_date = date;
                }
                added.Add(Data.Describe(image));
                states.Add(TransferEndpoint.NewState(Data, uid, UploadTarget.Normal, image.Info.image_id, file_sizes[i], null).Info);
            }
            new_album_version = Data.Touch(album);
            new_images = added.ToArray();
            upload_states = states.ToArray();
            return ReturnCode.Success;
        }

        public ReturnCode UpdateImageInfos(string session_cookie, long uid, int album_version, long album_id, long section_id, long[] image_ids, ImageInfo image, string[] fields, out int? new_album_version, out int[] new_image_versions)
        {
            new_album_version = null;
            new_image_versions = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            StoredSection section = album == null ? null : FindSection(album, section_id);
            if (section == null || image_ids == null || image == null)
                return ReturnCode.GeneralError;
            StoredImage[] targets = image_ids.Select(id => section.Images.Find(i => i.Info.image_id == id)).ToArray();
            if (targets.Any(t => t == null))
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            new_image_versions = new int[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                if (!CopyFields(image, targets[i].Info, fields))
                    return ReturnCode.GeneralError;
                new_image_versions[i] = Data.Touch(targets[i]);
            }
            new_album_version = Data.Touch(album);
            return ReturnCode.Success;
        }

        public ReturnCode DeleteImages(string session_cookie, long uid, int album_version, long album_id, long section_id, long[] image_ids, bool to_purgatory, out int? new_album_version, out int[] image_versions, out int? new_recycle_album_version)
        {
            new_album_version = null;
            image_versions = null;
            new_recycle_album_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            StoredSection section = album == null ? null : FindSection(album, section_id);
            if (section == null || image_ids == null)
                return ReturnCode.GeneralError;
            StoredImage[] targets = image_ids.Select(id => section.Images.Find(i => i.Info.image_id == id)).ToArray();
            if (targets.Any(t => t == null))
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;

            bool toRecycleBin = !to_purgatory && album_id != user.Global.recycle_bin_id;
            StoredAlbum recycle = Data.RecycleBin(user);
            image_versions = new int[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                section.Images.Remove(targets[i]);
                if (section.Info.lead_image_id == targets[i].Info.image_id)
                    section.Info.lead_image_id = section.Images.Count > 0 ? section.Images[0].Info.image_id : (long?)null;
                if (toRecycleBin)
                {
                    targets[i].Info.album_id = recycle.Info.album_id;
                    targets[i].Info.section_id = recycle.Sections[0].Info.section_id;
                    recycle.Sections[0].Images.Add(targets[i]);
                }
                else
                {
                    targets[i].Info.deleted_date = DateTime.UtcNow;
                }
                image_versions[i] = Data.Touch(targets[i]);
            }
            new_album_version = Data.Touch(album);
            if (toRecycleBin)
                new_recycle_album_version = Data.Touch(recycle);
            return ReturnCode.Success;
        }

        public ReturnCode MoveImage(string session_cookie, long src_uid, int src_album_version, long src_album_id, long src_section_id, long[] image_ids, long dst_uid, int dst_album_version, long dst_album_id, long dst_section_id, int target_ordinal, out int? new_src_album_version, out int? new_dst_album_version, out int[] new_image_versions)
        {
            new_src_album_version = null;
            new_dst_album_version = null;
            new_image_versions = null;
            StoredAlbum source, target;
            StoredSection from, to;
            StoredImage[] images;
            ReturnCode code = FindTransfer(session_cookie, src_uid, src_album_version, src_album_id, src_section_id, image_ids, dst_uid, dst_album_version, dst_album_id, dst_section_id, out source, out target, out from, out to, out images);
            if (code != ReturnCode.Success)
                return code;
            foreach (StoredImage image in images)
            {
                from.Images.Remove(image);
                if (from.Info.lead_image_id == image.Info.image_id && from != to)
                    from.Info.lead_image_id = from.Images.Count > 0 ? from.Images[0].Info.image_id : (long?)null;
                image.Info.album_id = dst_album_id;
                image.Info.section_id = dst_section_id;
                image.Info.deleted_date = null;
            }
            Insert(to.Images, images, target_ordinal);
            new_image_versions = images.Select(i => Data.Touch(i)).ToArray();
            new_src_album_version = Data.Touch(source);
            new_dst_album_version = source == target ? new_src_album_version : Data.Touch(target);
            return ReturnCode.Success;
        }

        public ReturnCode CopyImage(string session_cookie, long src_uid, int src_album_version, long src_album_id, long src_section_id, long[] image_ids, long dst_uid, int dst_album_version, long dst_album_id, long dst_section_id, int target_ordinal, out int? new_src_album_version, out int? new_dst_album_version, out ImageInfo[] new_images)
        {
            new_src_album_version = null;
            new_dst_album_version = null;
            new_images = null;
            StoredAlbum source, target;
            StoredSection from, to;
            StoredImage[] images;
            ReturnCode code = FindTransfer(session_cookie, src_uid, src_album_version, src_album_id, src_section_id, image_ids, dst_uid, dst_album_version, dst_album_id, dst_section_id, out source, out target, out from, out to, out images);
            if (code != ReturnCode.Success)
                return code;
            StoredImage[] copies = images.Select(i => CopyImage(i, target, to)).ToArray();
            Insert(to.Images, copies, target_ordinal);
            new_dst_album_version = Data.Touch(target);
            new_src_album_version = source.Info.version;
            new_images = copies.Select(Data.Describe).ToArray();
            return ReturnCode.Success;
        }

        /// <summary>The checks MoveImage and CopyImage share: one owner, both albums current, every image in the source section.</summary>
        private ReturnCode FindTransfer(string session_cookie, long src_uid, int src_album_version, long src_album_id, long src_section_id, long[] image_ids, long dst_uid, int dst_album_version, long dst_album_id, long dst_section_id,
            out StoredAlbum source, out StoredAlbum target, out StoredSection from, out StoredSection to, out StoredImage[] images)
        {
            source = target = null;
            from = to = null;
            images = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, src_uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (dst_uid != src_uid)
                return ReturnCode.InvalidUser;
            source = Data.FindAlbum(user, src_album_id, false);
            target = Data.FindAlbum(user, dst_album_id, false);
            from = source == null ? null : FindSection(source, src_section_id);
            to = target == null ? null : FindSection(target, dst_section_id);
            if (from == null || to == null || image_ids == null)
                return ReturnCode.GeneralError;
            StoredSection section = from;
            images = image_ids.Select(id => section.Images.Find(i => i.Info.image_id == id)).ToArray();
            if (images.Any(i => i == null))
                return ReturnCode.GeneralError;
            if (source.Info.version != src_album_version || target.Info.version != dst_album_version)
                return ReturnCode.StaleVersion;
            return ReturnCode.Success;
        }

        public ReturnCode RevertImage(string session_cookie, long uid, int album_version, long album_id, long section_id, long image_id, out int? new_album_version, out ImageInfo image)
        {
            new_album_version = null;
            image = null;
            StoredAlbum album;
            StoredImage stored;
            ReturnCode code = FindImage(session_cookie, uid, album_version, album_id, section_id, image_id, out album, out stored);
            if (code != ReturnCode.Success)
                return code;
            foreach (KeyValuePair<ImageRenditionType, byte[]> original in stored.Originals)
                Imaging.SetData(stored.Renditions[original.Key], original.Value);
            stored.Transforms.Clear();
            Data.Touch(stored);
            new_album_version = Data.Touch(album);
            image = Data.Describe(stored);
            return ReturnCode.Success;
        }

        public ReturnCode TransformImage(string session_cookie, long uid, int album_version, long album_id, long section_id, long image_id, ImgTransform[] transforms, out int? new_album_version, out ImageInfo new_image)
        {
            new_album_version = null;
            new_image = null;
            StoredAlbum album;
            StoredImage stored;
            ReturnCode code = FindImage(session_cookie, uid, album_version, album_id, section_id, image_id, out album, out stored);
            if (code != ReturnCode.Success)
                return code;
            if (transforms == null)
                return ReturnCode.GeneralError;
            foreach (StoredRendition rendition in stored.Renditions.Values)
            {
                if (!stored.Originals.ContainsKey(rendition.Info.rendition_type))
                    stored.Originals[rendition.Info.rendition_type] = rendition.Data;
                Imaging.SetData(rendition, Imaging.Transform(rendition.Data, transforms));
            }
            foreach (ImgTransform transform in transforms)
            {
                stored.Transforms.Add(new TransformLog
                {
                    transform_log_id = Data.NewId(),
                    image_id = image_id,
                    transform_type = transform.transform_type,
                    parameter = transform.parameter,
                    orig_width = transform.imageSize != null ? transform.imageSize.width : stored.Info.original_width,
                    orig_height = transform.imageSize != null ? transform.imageSize.height : stored.Info.original_height,
                    crop_location_x = transform.crop_transform?.x,
                    crop_location_y = transform.crop_transform?.y,
                    crop_width = transform.crop_transform?.width,
                    crop_height = transform.crop_transform?.height,
                    transform_time = DateTime.UtcNow,
                });
            }
            Data.Touch(stored);
            new_album_version = Data.Touch(album);
            new_image = Data.Describe(stored);
            return ReturnCode.Success;
        }

        private ReturnCode FindImage(string session_cookie, long uid, int album_version, long album_id, long section_id, long image_id, out StoredAlbum album, out StoredImage image)
        {
            album = null;
            image = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            album = Data.FindAlbum(user, album_id, false);
            StoredSection section = album == null ? null : FindSection(album, section_id);
            image = section == null ? null : section.Images.Find(i => i.Info.image_id == image_id);
            if (image == null)
                return ReturnCode.GeneralError;
            if (album.Info.version != album_version)
                return ReturnCode.StaleVersion;
            return ReturnCode.Success;
        }

        public ReturnCode GetImageExif(string session_cookie, long uid, long album_id, long section_id, long image_id, bool include_raw, out ImageExif exif)
        {
            exif = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            StoredSection section = album == null ? null : FindSection(album, section_id);
            StoredImage image = section == null ? null : section.Images.Find(i => i.Info.image_id == image_id);
            if (image == null)
                return ReturnCode.GeneralError;
            ImageExif stored = image.Exif ?? new ImageExif { image_id = image_id };
            exif = new ImageExif { image_id = image_id, exif_date = stored.exif_date, exif = stored.exif, zipped_exif = include_raw ? stored.zipped_exif : null };
            return ReturnCode.Success;
        }

        public ReturnCode GetExternalLink(string session_cookie, long uid, long album_id, long image_id, ImageRenditionType? rendition_type, out string image_url)
        {
            image_url = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAlbum album = Data.FindAlbum(user, album_id, false);
            if (album == null || !album.Sections.Any(s => s.Images.Any(i => i.Info.image_id == image_id)))
                return ReturnCode.GeneralError;
            image_url = TransferEndpoint.LinkTo(Data, album, image_id, rendition_type ?? ImageRenditionType.Web);
            return ReturnCode.Success;
        }

        #endregion

        #region Uploads and audio

        public ReturnCode FileUploadCreateNewState(string session_cookie, long uid, FileUploadType upload_type, long target_id, bool is_reupload, out FileUploadState state, out FileUploadError error)
        {
            state = null;
            error = FileUploadError.GeneralError;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            UploadTarget target = upload_type == FileUploadType.AUDIO_FOR_PROFILE ? UploadTarget.Audio : UploadTarget.FullSize;
            long size;
            string hash;
            if (target == UploadTarget.Audio)
            {
                StoredAudioClip clip = user.AudioClips.Find(c => c.Info.audio_clip_id == target_id);
                if (clip == null)
                {
                    error = FileUploadError.NoImage;
                    return ReturnCode.GeneralError;
                }
                if (clip.Data != null)
                {
                    error = FileUploadError.FileExists;
                    return ReturnCode.GeneralError;
                }
                size = clip.Info.filesize;
                hash = clip.Info.hash;
            }
            else
            {
                StoredSection section;
                StoredImage image = Data.FindImage(target_id, out section);
                if (image == null || image.Info.OwnerUID != uid)
                {
                    error = FileUploadError.NoImage;
                    return ReturnCode.GeneralError;
                }
                if (image.Renditions.ContainsKey(ImageRenditionType.Full) && !is_reupload)
                {
                    error = FileUploadError.FileExists;
                    return ReturnCode.GeneralError;
                }
                size = image.Info.original_filesize;
                hash = image.Info.original_hash;
            }
            // An unfinished state for the same file is handed out again, so the client resumes it.
            UploadState open = Data.UploadStates.Values.FirstOrDefault(s => !s.Complete && s.Target == target && s.Info.service_id == target_id && s.Info.uid == uid);
            state = (open ?? TransferEndpoint.NewState(Data, uid, target, target_id, size, hash)).Info;
            error = FileUploadError.Success;
            return ReturnCode.Success;
        }

        public ReturnCode FileUploadQueryState(string session_cookie, long uid, long upload_state_id, out FileUploadState state)
        {
            state = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            UploadState stored;
            if (!Data.UploadStates.TryGetValue(upload_state_id, out stored) || stored.Info.uid != uid)
                return ReturnCode.GeneralError;
            state = stored.Info;
            return ReturnCode.Success;
        }

        public ReturnCode NewAudioClips(string session_cookie, long uid, int audio_version, AudioClip[] clips, out AudioClip[] added_clips, out FileUploadState[] upload_states, out int? new_audio_version)
        {
            added_clips = null;
            upload_states = null;
            new_audio_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (clips == null || clips.Any(c => c == null))
                return ReturnCode.GeneralError;
            if (user.AudioVersion != audio_version)
                return ReturnCode.StaleVersion;
            List<FileUploadState> states = new List<FileUploadState>();
            foreach (AudioClip clip in clips)
            {
                clip.audio_clip_id = Data.NewId();
                clip.uid = uid;
                user.AudioClips.Add(new StoredAudioClip { Info = clip });
                states.Add(TransferEndpoint.NewState(Data, uid, UploadTarget.Audio, clip.audio_clip_id, clip.filesize, clip.hash).Info);
            }
            added_clips = clips;
            upload_states = states.ToArray();
            new_audio_version = ++user.AudioVersion;
            return ReturnCode.Success;
        }

        public ReturnCode UpdateAudioClip(string session_cookie, long uid, int audio_version, AudioClip clip, string[] fields, out int? new_audio_version)
        {
            new_audio_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            StoredAudioClip stored = clip == null ? null : user.AudioClips.Find(c => c.Info.audio_clip_id == clip.audio_clip_id);
            if (stored == null)
                return ReturnCode.GeneralError;
            if (user.AudioVersion != audio_version)
                return ReturnCode.StaleVersion;
            if (!CopyFields(clip, stored.Info, fields))
                return ReturnCode.GeneralError;
            new_audio_version = ++user.AudioVersion;
            return ReturnCode.Success;
        }

        public ReturnCode DeleteAudioClip(string session_cookie, long uid, long clip_id, int audio_version, out int? new_audio_version)
        {
            new_audio_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (!user.AudioClips.Any(c => c.Info.audio_clip_id == clip_id))
                return ReturnCode.GeneralError;
            if (user.AudioVersion != audio_version)
                return ReturnCode.StaleVersion;
            user.AudioClips.RemoveAll(c => c.Info.audio_clip_id == clip_id);
            new_audio_version = ++user.AudioVersion;
            return ReturnCode.Success;
        }

        #endregion

        #region Groups and account

        public ReturnCode UpdateGroup(string session_cookie, Group group, string[] fields, out int? new_group_version)
        {
            new_group_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, null, out user);
            if (code != ReturnCode.Success)
                return code;
            Group stored;
            if (group == null || !Data.Groups.TryGetValue(group.group_id, out stored) || !stored.user_memberships.Any(m => m.uid == user.Uid && m.admin))
                return ReturnCode.GeneralError;
            if (stored.version != group.version)
                return ReturnCode.StaleVersion;
            if (!CopyFields(group, stored, fields))
                return ReturnCode.GeneralError;
            stored.last_modification_time = DateTime.UtcNow;
            new_group_version = ++stored.version;
            return ReturnCode.Success;
        }

        public ReturnCode NewGroup(string session_cookie, Group group, out Group created_group)
        {
            created_group = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, null, out user);
            if (code != ReturnCode.Success)
                return code;
            if (group == null || string.IsNullOrEmpty(group.name))
                return ReturnCode.GeneralError;
            created_group = Data.CreateGroup(user.Uid, group.name, true);
            created_group.descr = group.descr;
            created_group.members_invite = group.members_invite;
            created_group.members_add_content = group.members_add_content;
            created_group.opened = group.opened;
            created_group.hide_members = group.hide_members;
            return ReturnCode.Success;
        }

        /// <summary>The shared part of the four UpdateRegisteredUser* methods.</summary>
        private ReturnCode UpdateUserRecord<T>(string session_cookie, long uid, T info, string[] fields, Func<UserAccount, T> record, out int? new_version) where T : class
        {
            new_version = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (info == null)
                return ReturnCode.GeneralError;
            T stored = record(user);
            PropertyInfo version = typeof(T).GetProperty("version");
            PropertyInfo modified = typeof(T).GetProperty("last_modification_time");
            if ((int)version.GetValue(stored) != (int)version.GetValue(info))
                return ReturnCode.StaleVersion;
            if (!CopyFields(info, stored, fields))
                return ReturnCode.GeneralError;
            new_version = (int)version.GetValue(stored) + 1;
            version.SetValue(stored, new_version.Value);
            modified.SetValue(stored, DateTime.UtcNow);
            return ReturnCode.Success;
        }

        public ReturnCode UpdateRegisteredUserInfo(string session_cookie, long uid, RegisteredUserGlobal info, string[] fields, out int? new_version)
        {
            // The account type is billing's to set, never the client's.
            if (Names(fields, "type"))
            {
                new_version = null;
                return ReturnCode.GeneralError;
            }
            return UpdateUserRecord(session_cookie, uid, info, fields, u => u.Global, out new_version);
        }

        public ReturnCode UpdateRegisteredUserAccountInfo(string session_cookie, long uid, RegisteredUserAccountInfo info, string[] fields, out int? new_version)
        {
            return UpdateUserRecord(session_cookie, uid, info, fields, u => u.AccountInfo, out new_version);
        }

        public ReturnCode UpdateRegisteredUserWebsiteInfo(string session_cookie, long uid, RegisteredUserWebsiteInfo info, string[] fields, out int? new_version)
        {
            if (!KnownStyle(fields, info.style))
            {
                new_version = null;
                return ReturnCode.GeneralError;
            }
            if (Names(fields, "featured_images"))
            {
                UserAccount user;
                ReturnCode code = Data.Authorize(session_cookie, uid, out user);
                StoredSection section;
                if (code == ReturnCode.Success && (info.featured_images ?? new RegisteredUserFeaturedImage[0]).Any(f => Data.FindImage(f.image_id, out section) == null))
                {
                    new_version = null;
                    return ReturnCode.GeneralError;
                }
                if (info.featured_images != null)
                {
                    foreach (RegisteredUserFeaturedImage featured in info.featured_images)
                        featured.uid = uid;
                }
            }
            return UpdateUserRecord(session_cookie, uid, info, fields, u => u.WebsiteInfo, out new_version);
        }

        public ReturnCode UpdateRegisteredUserPublicProfile(string session_cookie, long uid, RegisteredUserPublicProfile profile, string[] fields, out int? new_version)
        {
            return UpdateUserRecord(session_cookie, uid, profile, fields, u => u.PublicProfile, out new_version);
        }

        #endregion

        #region Search

        public ReturnCode Search(string session_cookie, long uid, SearchRequest request, long[] album_ids, out ClientSearchResult results)
        {
            results = null;
            UserAccount user;
            ReturnCode code = Data.Authorize(session_cookie, uid, out user);
            if (code != ReturnCode.Success)
                return code;
            if (request == null)
                return ReturnCode.GeneralError;
            string[] terms = (request.search_terms != null && request.search_terms.Length > 0 ? request.search_terms : (request.searchString ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Select(t => t.Trim('"').ToLowerInvariant()).Where(t => t.Length > 0).ToArray();
            Func<string, bool> matches = text => terms.Length > 0 && text != null && terms.All(t => text.ToLowerInvariant().Contains(t));
            IEnumerable<StoredAlbum> albums = Data.AlbumsOf(user).Where(a => a.Info.album_type != AlbumType.RecycleBin);
            if (album_ids != null && album_ids.Length > 0)
                albums = albums.Where(a => album_ids.Contains(a.Info.album_id));

            List<ClientSearchHit> hits = new List<ClientSearchHit>();
            Dictionary<long, Album> hitAlbums = new Dictionary<long, Album>();
            Dictionary<long, Section> hitSections = new Dictionary<long, Section>();
            List<ImageInfo> hitImages = new List<ImageInfo>();
            foreach (StoredAlbum album in albums)
            {
                bool albumHit = (request.searchAlbumNames && matches(album.Info.name)) || (request.searchAlbumDescriptions && matches(album.Info.descr));
                if (albumHit)
                    hits.Add(new ClientSearchHit { Type = ClientSearchHitType.Album, AlbumID = album.Info.album_id });
                foreach (StoredSection section in album.Sections)
                {
                    bool sectionHit = (request.searchAlbumNames && matches(section.Info.name)) || (request.searchAlbumDescriptions && matches(section.Info.descr));
                    if (sectionHit)
                        hits.Add(new ClientSearchHit { Type = ClientSearchHitType.Section, AlbumID = album.Info.album_id, SectionID = section.Info.section_id });
                    foreach (StoredImage image in section.Images)
                    {
                        string filename = image.Info.original_filename;
                        if (filename != null && request.excludeFilePaths)
                            filename = filename.Substring(filename.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        if ((request.searchCaptions && matches(image.Info.caption)) || (request.searchFilenames && matches(filename)))
                        {
                            hits.Add(new ClientSearchHit
                            {
                                Type = ClientSearchHitType.Image,
                                AlbumID = album.Info.album_id,
                                SectionID = section.Info.section_id,
                                ImageID = image.Info.image_id,
                                ImageUrl = TransferEndpoint.LinkTo(Data, album, image.Info.image_id, ImageRenditionType.Thumbnail100x100),
                            });
                            hitImages.Add(Data.Describe(image));
                            sectionHit = true;
                        }
                    }
                    if (sectionHit)
                    {
                        hitSections[section.Info.section_id] = Data.Describe(section, false);
                        albumHit = true;
                    }
                }
                if (albumHit)
                    hitAlbums[album.Info.album_id] = Data.Describe(album, false, false);
            }
            results = new ClientSearchResult
            {
                SearchTerms = terms,
                Albums = hitAlbums.Values.ToArray(),
                Sections = hitSections.Values.ToArray(),
                Images = hitImages.ToArray(),
                Hits = hits.ToArray(),
            };
            return ReturnCode.Success;
        }

        #endregion
    }
}
