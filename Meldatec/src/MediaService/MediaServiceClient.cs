/*
 * Wraps a SOAP web service so the rest of the program can call its operations as ordinary typed
 * methods. Each call packs its in parameters, in declaration order, into an object array for
 * Invoke. Invoke serializes them, sends them over HTTP and returns the response as another array:
 * slot 0 is the ReturnCode and the later slots fill the out parameters in order. Every HTTP
 * request the base class builds passes through GetWebRequest, which applies the static
 * AllowKeepAlive flag. Three operations also have Async variants; these run through InvokeAsync
 * and report through an event that carries one of the CompletedEventArgs classes defined below.
 */
namespace Meldatec.MediaService
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Threading;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// Client of the media web service (SOAP, document/literal). Each method sends one request
    /// and hands back the ReturnCode and the out values of the response. The address comes from
    /// the DefaultServiceURL setting unless the caller sets Url.
    /// </summary>
    [WebServiceBinding(Name = "MediaServiceSoap", Namespace = ServiceNamespace)]
    public class MediaService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used as the XML namespace of every request and response wrapper element and as the
        /// prefix of every SOAPAction header, so the action sent for LogOut is this string followed
        /// by "LogOut". Changing it changes what the server must match on every call.
        /// </summary>
        public const string ServiceNamespace = "http://mediaservice.service.meldatec.com/";

        /// <summary>
        /// Shared by all instances: whether requests ask the server to keep the connection open.
        /// </summary>
        public static bool AllowKeepAlive = true;

        /// <summary>
        /// Each new client reads the setting once, here. Changing the setting afterwards does not
        /// affect instances that already exist.
        /// </summary>
        public MediaService()
        {
            this.Url = Meldatec.Properties.Settings.Default.DefaultServiceURL;
        }

        /// <summary>
        /// The protocol base class calls this each time it needs a request object, so it runs once
        /// per synchronous or asynchronous call and picks up whatever AllowKeepAlive holds at that
        /// moment.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The base class builds the request first, so the settings the protocol classes apply
            // are already in place and only the keep-alive flag is changed on top of them.
            WebRequest request = base.GetWebRequest(uri);
            // A soft cast rather than a hard one: if the Url scheme yields a request type other
            // than HttpWebRequest, the request is returned unchanged instead of throwing
            // InvalidCastException.
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
                httpRequest.KeepAlive = AllowKeepAlive;
            return request;
        }

        /// <summary>
        /// The first argument becomes the SOAPAction header, and RequestNamespace and
        /// ResponseNamespace put the wrapper elements in the service namespace. Every operation
        /// below repeats this attribute pattern with its own name.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "MeldatecTime", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode MeldatecTime([XmlElement(IsNullable = true)] out DateTime? time)
        {
            // There are no in parameters, so an empty array is sent. Invoke finds the method's
            // serialization metadata by this name string, so the string has to equal the method's
            // own name; renaming one without the other breaks the call.
            object[] response = this.Invoke("MeldatecTime", new object[0]);
            // IsNullable on the out parameter lets the service send a nil element, which arrives
            // here as null rather than as a default DateTime. Callers must check HasValue.
            time = (DateTime?)response[1];
            // The outcome the service reports is read from slot 0. Transport errors and SOAP
            // faults never reach this cast: Invoke throws them as WebException or SoapException.
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "LogError", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode LogError(string session_cookie, EventItem[] events, ErrorItem[] errors)
        {
            // The array order must match the parameter order: Invoke pairs values with parameters
            // by position, so session_cookie, events and errors go in slots 0, 1 and 2. In
            // document/literal style the parameter names also become element names in the request,
            // so renaming a parameter changes the message the server receives.
            object[] response = this.Invoke("LogError", new object[] { session_cookie, events, errors });
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "LogException", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode LogException(string session_cookie, EventItem[] events, ExceptionItem[] exceptions)
        {
            // Same request shape as LogError, with exceptions in slot 2 in place of errors. The
            // response carries only the ReturnCode.
            object[] response = this.Invoke("LogException", new object[] { session_cookie, events, exceptions });
            return (ReturnCode)response[0];
        }

        /// <summary>
        /// target_uid is a nullable long marked IsNullable, so passing null sends an explicit nil
        /// element instead of leaving the element out.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "Authenticate", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode Authenticate(string email, string password, bool client_login, [XmlElement(IsNullable = true)] long? target_uid, out Session session, [XmlElement(IsNullable = true)] out long? uid, out bool first_login, out MeldatecNode home_node, out MeldatecNode media_node, out bool needs_migrate_wizard)
        {
            // Only the four in parameters are sent. The six out parameters do not appear in the
            // request; they are read back from the response array.
            object[] response = this.Invoke("Authenticate", new object[] { email, password, client_login, target_uid });
            // Response slots follow the out parameters in declaration order: 1 session, 2 uid, 3
            // first_login, 4 home_node, 5 media_node, 6 needs_migrate_wizard, seven entries in
            // all. Adding, removing or reordering an out parameter shifts every later index below.
            session = (Session)response[1];
            // The cast to long? lets a nil uid in the response come through as null instead of
            // failing the unboxing.
            uid = (long?)response[2];
            first_login = (bool)response[3];
            home_node = (MeldatecNode)response[4];
            media_node = (MeldatecNode)response[5];
            needs_migrate_wizard = (bool)response[6];
            // Every out parameter is assigned before the return, as the language requires. If
            // Invoke throws, none of them is assigned and the caller sees only the exception.
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetHomeNode", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetHomeNode(string session_cookie, long uid, out MeldatecNode home_node, out MeldatecNode media_node)
        {
            // uid here is a plain long, unlike Authenticate's nullable target_uid, so a value is
            // always sent.
            object[] response = this.Invoke("GetHomeNode", new object[] { session_cookie, uid });
            // home_node and media_node come from slots 1 and 2 here, whereas Authenticate returns
            // the same pair in slots 4 and 5.
            home_node = (MeldatecNode)response[1];
            media_node = (MeldatecNode)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "LogOut", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode LogOut(string session_cookie)
        {
            // Sends just the session cookie and reads back only the ReturnCode. This class keeps
            // no session field of its own, so nothing on the instance changes.
            object[] response = this.Invoke("LogOut", new object[] { session_cookie });
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "SetActive", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode SetActive(string session_cookie, string client_version, bool active, out MeldatecNode primary_node, out MeldatecNode opt_node)
        {
            // client_version and active go in slots 1 and 2. The response fills primary_node from
            // slot 1 and opt_node from slot 2.
            object[] response = this.Invoke("SetActive", new object[] { session_cookie, client_version, active });
            primary_node = (MeldatecNode)response[1];
            opt_node = (MeldatecNode)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetApplicationSettings", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetApplicationSettings(string session_cookie, long uid, bool include_global, string windows_client_prefix, string client_prefix, string user_prefix, string global_prefix, out AppSetting[] settings)
        {
            // Seven in values fill slots 0 to 6 in signature order. The four prefix strings sit in
            // slots 3 to 6 and are sent as given.
            object[] response = this.Invoke("GetApplicationSettings", new object[] { session_cookie, uid, include_global, windows_client_prefix, client_prefix, user_prefix, global_prefix });
            // If the response has no settings element, the deserialized array is null; if the
            // element is present but empty, it is an empty array. Callers should handle both.
            settings = (AppSetting[])response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "SynchronizeClient", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode SynchronizeClient(string session_cookie, long uid, ClientVersions client_versions, out SynchronizeClientResults results)
        {
            // client_versions is serialized as one complete object in slot 2. The whole
            // SynchronizeClientResults object comes back in slot 1.
            object[] response = this.Invoke("SynchronizeClient", new object[] { session_cookie, uid, client_versions });
            results = (SynchronizeClientResults)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetRegisteredUserPublicProfiles", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetRegisteredUserPublicProfiles(string session_cookie, long[] uids, bool include_images, out RegisteredUserPublicProfile[] profiles, out ImageInfo[] profile_images)
        {
            // profiles and profile_images come back as two separate arrays in slots 1 and 2.
            // Nothing here pairs them up, either by index or by uid.
            object[] response = this.Invoke("GetRegisteredUserPublicProfiles", new object[] { session_cookie, uids, include_images });
            profiles = (RegisteredUserPublicProfile[])response[1];
            profile_images = (ImageInfo[])response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetAlbum", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetAlbum(string session_cookie, long uid, long album_id, bool include_deleted, out Album album)
        {
            // include_deleted is a plain bool, so it is always sent as true or false.
            object[] response = this.Invoke("GetAlbum", new object[] { session_cookie, uid, album_id, include_deleted });
            album = (Album)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "NewAlbum", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode NewAlbum(string session_cookie, long uid, Album album, bool include_deleted, out Album new_album)
        {
            // The album argument is only serialized. The object in slot 1 is a new instance built
            // by deserialization, so any values the service assigns are read from new_album, not
            // from album.
            object[] response = this.Invoke("NewAlbum", new object[] { session_cookie, uid, album, include_deleted });
            new_album = (Album)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateAlbums", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateAlbums(string session_cookie, long uid, long[] album_ids, int[] album_versions, Album album, string[] fields, out int[] new_album_versions)
        {
            // album_ids, album_versions, the single album and fields fill slots 2 to 5 and are
            // sent exactly as given. The int array in slot 1 is returned as the service writes it.
            object[] response = this.Invoke("UpdateAlbums", new object[] { session_cookie, uid, album_ids, album_versions, album, fields });
            new_album_versions = (int[])response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "DeleteAlbum", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode DeleteAlbum(string session_cookie, long uid, int album_version, long album_id, bool to_purgatory, [XmlElement(IsNullable = true)] out int? new_album_version)
        {
            // new_album_version is nullable, so a nil element in the response yields null. Callers
            // that keep an album version should check HasValue before replacing it.
            object[] response = this.Invoke("DeleteAlbum", new object[] { session_cookie, uid, album_version, album_id, to_purgatory });
            new_album_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "SetAlbumGroups", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode SetAlbumGroups(string session_cookie, long uid, int album_version, long album_id, long[] group_ids, [XmlElement(IsNullable = true)] out int? new_album_version, out GroupAndVersion[] group_results)
        {
            // Two outputs come back: the album version in slot 1 and the GroupAndVersion array in
            // slot 2.
            object[] response = this.Invoke("SetAlbumGroups", new object[] { session_cookie, uid, album_version, album_id, group_ids });
            new_album_version = (int?)response[1];
            group_results = (GroupAndVersion[])response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "NewSection", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode NewSection(string session_cookie, long uid, int album_version, Section section, out Section new_section, [XmlElement(IsNullable = true)] out int? new_album_version)
        {
            // The section goes in slot 3 after album_version. In the response, new_section is slot
            // 1 and new_album_version is slot 2, following the out parameter order.
            object[] response = this.Invoke("NewSection", new object[] { session_cookie, uid, album_version, section });
            new_section = (Section)response[1];
            new_album_version = (int?)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateSections", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateSections(string session_cookie, long uid, long[] section_ids, int album_version, Section section, string[] fields, [XmlElement(IsNullable = true)] out int? new_album_version)
        {
            // section_ids in slot 2 comes before album_version in slot 3. This is unlike
            // NewSection, where album_version comes before the section. The array must follow this
            // signature's own order.
            object[] response = this.Invoke("UpdateSections", new object[] { session_cookie, uid, section_ids, album_version, section, fields });
            new_album_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "DeleteSection", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode DeleteSection(string session_cookie, long uid, int album_version, long album_id, long section_id, bool to_purgatory, [XmlElement(IsNullable = true)] out int? new_album_version, [XmlElement(IsNullable = true)] out int? new_recycle_album_version, out ImageAndVersion[] results)
        {
            // Six in values and three out values. Both nullable versions come first, in slots 1
            // and 2, and the ImageAndVersion array is last, in slot 3.
            object[] response = this.Invoke("DeleteSection", new object[] { session_cookie, uid, album_version, album_id, section_id, to_purgatory });
            new_album_version = (int?)response[1];
            new_recycle_album_version = (int?)response[2];
            results = (ImageAndVersion[])response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "MoveSection", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode MoveSection(string session_cookie, long uid, long src_album_id, int src_album_version, long dst_album_id, int dst_album_version, long section_id, [XmlElement(IsNullable = true)] out int? new_src_album_version, [XmlElement(IsNullable = true)] out int? new_dst_album_version, out ImageAndVersion[] image_versions)
        {
            // The request carries the source and destination albums, each with its version. The
            // response holds one new version per album in slots 1 and 2, then image_versions in
            // slot 3.
            object[] response = this.Invoke("MoveSection", new object[] { session_cookie, uid, src_album_id, src_album_version, dst_album_id, dst_album_version, section_id });
            new_src_album_version = (int?)response[1];
            new_dst_album_version = (int?)response[2];
            image_versions = (ImageAndVersion[])response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "NewImages", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode NewImages(string session_cookie, long uid, long album_id, int album_version, ImageInfo[] images, ImageExif[] exifs, ImageGps[] gps, long[] file_sizes, bool auto_date, ImageSource[] sources, [XmlElement(IsNullable = true)] out int? new_album_version, out ImageInfo[] new_images, out FileUploadState[] upload_states)
        {
            // Ten in values: images, exifs and gps go in slots 4 to 6 as separate arrays,
            // file_sizes in slot 7, auto_date in slot 8 and sources in slot 9. Moving any of them
            // in the array without changing the signature sends values under the wrong elements.
            object[] response = this.Invoke("NewImages", new object[] { session_cookie, uid, album_id, album_version, images, exifs, gps, file_sizes, auto_date, sources });
            new_album_version = (int?)response[1];
            new_images = (ImageInfo[])response[2];
            // upload_states in slot 3 comes back next to new_images in slot 2, as two separate
            // arrays.
            upload_states = (FileUploadState[])response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateImageInfos", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateImageInfos(string session_cookie, long uid, int album_version, long album_id, long section_id, long[] image_ids, ImageInfo image, string[] fields, [XmlElement(IsNullable = true)] out int? new_album_version, out int[] new_image_versions)
        {
            // A single ImageInfo and a single fields array are sent alongside the whole image_ids
            // array, in slots 6, 7 and 5 respectively.
            object[] response = this.Invoke("UpdateImageInfos", new object[] { session_cookie, uid, album_version, album_id, section_id, image_ids, image, fields });
            new_album_version = (int?)response[1];
            new_image_versions = (int[])response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "DeleteImages", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode DeleteImages(string session_cookie, long uid, int album_version, long album_id, long section_id, long[] image_ids, bool to_purgatory, [XmlElement(IsNullable = true)] out int? new_album_version, out int[] image_versions, [XmlElement(IsNullable = true)] out int? new_recycle_album_version)
        {
            // Slot 2 is image_versions and slot 3 is new_recycle_album_version, following this
            // method's out parameter order. DeleteSection uses the opposite order, with the
            // recycle version before the array, so the two cannot share index code.
            object[] response = this.Invoke("DeleteImages", new object[] { session_cookie, uid, album_version, album_id, section_id, image_ids, to_purgatory });
            new_album_version = (int?)response[1];
            image_versions = (int[])response[2];
            new_recycle_album_version = (int?)response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "MoveImage", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode MoveImage(string session_cookie, long src_uid, int src_album_version, long src_album_id, long src_section_id, long[] image_ids, long dst_uid, int dst_album_version, long dst_album_id, long dst_section_id, int target_ordinal, [XmlElement(IsNullable = true)] out int? new_src_album_version, [XmlElement(IsNullable = true)] out int? new_dst_album_version, out int[] new_image_versions)
        {
            // Eleven in values. For example, src_uid is slot 1, image_ids slot 5, dst_uid slot 6
            // and target_ordinal slot 10. Swapping two values of the same type, such as the two
            // album ids, still compiles but sends wrong data.
            object[] response = this.Invoke("MoveImage", new object[] { session_cookie, src_uid, src_album_version, src_album_id, src_section_id, image_ids, dst_uid, dst_album_version, dst_album_id, dst_section_id, target_ordinal });
            new_src_album_version = (int?)response[1];
            new_dst_album_version = (int?)response[2];
            new_image_versions = (int[])response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "CopyImage", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode CopyImage(string session_cookie, long src_uid, int src_album_version, long src_album_id, long src_section_id, long[] image_ids, long dst_uid, int dst_album_version, long dst_album_id, long dst_section_id, int target_ordinal, [XmlElement(IsNullable = true)] out int? new_src_album_version, [XmlElement(IsNullable = true)] out int? new_dst_album_version, out ImageInfo[] new_images)
        {
            // Same request layout as MoveImage. Only slot 3 of the response differs: it holds
            // ImageInfo objects instead of int versions.
            object[] response = this.Invoke("CopyImage", new object[] { session_cookie, src_uid, src_album_version, src_album_id, src_section_id, image_ids, dst_uid, dst_album_version, dst_album_id, dst_section_id, target_ordinal });
            new_src_album_version = (int?)response[1];
            new_dst_album_version = (int?)response[2];
            new_images = (ImageInfo[])response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "RevertImage", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode RevertImage(string session_cookie, long uid, int album_version, long album_id, long section_id, long image_id, [XmlElement(IsNullable = true)] out int? new_album_version, out ImageInfo image)
        {
            // The returned image is a fresh ImageInfo in slot 2, after the nullable album version
            // in slot 1.
            object[] response = this.Invoke("RevertImage", new object[] { session_cookie, uid, album_version, album_id, section_id, image_id });
            new_album_version = (int?)response[1];
            image = (ImageInfo)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "TransformImage", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode TransformImage(string session_cookie, long uid, int album_version, long album_id, long section_id, long image_id, ImgTransform[] transforms, [XmlElement(IsNullable = true)] out int? new_album_version, out ImageInfo new_image)
        {
            // The transforms array travels in slot 6, after the image id. The resulting image
            // comes back in slot 2.
            object[] response = this.Invoke("TransformImage", new object[] { session_cookie, uid, album_version, album_id, section_id, image_id, transforms });
            new_album_version = (int?)response[1];
            new_image = (ImageInfo)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetImageExif", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetImageExif(string session_cookie, long uid, long album_id, long section_id, long image_id, bool include_raw, out ImageExif exif)
        {
            // include_raw is a plain bool and is always sent. The ImageExif object is read from
            // slot 1.
            object[] response = this.Invoke("GetImageExif", new object[] { session_cookie, uid, album_id, section_id, image_id, include_raw });
            exif = (ImageExif)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "FileUploadCreateNewState", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode FileUploadCreateNewState(string session_cookie, long uid, FileUploadType upload_type, long target_id, bool is_reupload, out FileUploadState state, out FileUploadError error)
        {
            // upload_type is serialized as its FileUploadType value in slot 2. The response
            // returns state in slot 1 and error in slot 2 independently, so a caller can read the
            // error alongside the ReturnCode.
            object[] response = this.Invoke("FileUploadCreateNewState", new object[] { session_cookie, uid, upload_type, target_id, is_reupload });
            state = (FileUploadState)response[1];
            error = (FileUploadError)response[2];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "FileUploadQueryState", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode FileUploadQueryState(string session_cookie, long uid, long upload_state_id, out FileUploadState state)
        {
            // Takes one upload state id in slot 2 and returns a FileUploadState in slot 1.
            object[] response = this.Invoke("FileUploadQueryState", new object[] { session_cookie, uid, upload_state_id });
            state = (FileUploadState)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "NewAudioClips", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode NewAudioClips(string session_cookie, long uid, int audio_version, AudioClip[] clips, out AudioClip[] added_clips, out FileUploadState[] upload_states, [XmlElement(IsNullable = true)] out int? new_audio_version)
        {
            // Here the version out parameter comes last, in slot 3, after added_clips in slot 1
            // and upload_states in slot 2. In most album operations the version is in slot 1.
            object[] response = this.Invoke("NewAudioClips", new object[] { session_cookie, uid, audio_version, clips });
            added_clips = (AudioClip[])response[1];
            upload_states = (FileUploadState[])response[2];
            new_audio_version = (int?)response[3];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateAudioClip", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateAudioClip(string session_cookie, long uid, int audio_version, AudioClip clip, string[] fields, [XmlElement(IsNullable = true)] out int? new_audio_version)
        {
            // clip and fields go in slots 3 and 4. Only the new audio version comes back, in slot
            // 1.
            object[] response = this.Invoke("UpdateAudioClip", new object[] { session_cookie, uid, audio_version, clip, fields });
            new_audio_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "DeleteAudioClip", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode DeleteAudioClip(string session_cookie, long uid, long clip_id, int audio_version, [XmlElement(IsNullable = true)] out int? new_audio_version)
        {
            // clip_id goes in slot 2 before audio_version in slot 3, the reverse of the order
            // UpdateAudioClip uses for its version and object.
            object[] response = this.Invoke("DeleteAudioClip", new object[] { session_cookie, uid, clip_id, audio_version });
            new_audio_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateGroup", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateGroup(string session_cookie, Group group, string[] fields, [XmlElement(IsNullable = true)] out int? new_group_version)
        {
            // No uid is sent, unlike most update calls: group and fields fill slots 1 and 2.
            object[] response = this.Invoke("UpdateGroup", new object[] { session_cookie, group, fields });
            new_group_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateRegisteredUserInfo", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateRegisteredUserInfo(string session_cookie, long uid, RegisteredUserGlobal info, string[] fields, [XmlElement(IsNullable = true)] out int? new_version)
        {
            // This and the three user updates below share one shape: object and fields in slots 2
            // and 3, and a nullable new_version in slot 1 of the response.
            object[] response = this.Invoke("UpdateRegisteredUserInfo", new object[] { session_cookie, uid, info, fields });
            new_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateRegisteredUserAccountInfo", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateRegisteredUserAccountInfo(string session_cookie, long uid, RegisteredUserAccountInfo info, string[] fields, [XmlElement(IsNullable = true)] out int? new_version)
        {
            object[] response = this.Invoke("UpdateRegisteredUserAccountInfo", new object[] { session_cookie, uid, info, fields });
            new_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateRegisteredUserWebsiteInfo", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateRegisteredUserWebsiteInfo(string session_cookie, long uid, RegisteredUserWebsiteInfo info, string[] fields, [XmlElement(IsNullable = true)] out int? new_version)
        {
            object[] response = this.Invoke("UpdateRegisteredUserWebsiteInfo", new object[] { session_cookie, uid, info, fields });
            new_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "UpdateRegisteredUserPublicProfile", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode UpdateRegisteredUserPublicProfile(string session_cookie, long uid, RegisteredUserPublicProfile profile, string[] fields, [XmlElement(IsNullable = true)] out int? new_version)
        {
            object[] response = this.Invoke("UpdateRegisteredUserPublicProfile", new object[] { session_cookie, uid, profile, fields });
            new_version = (int?)response[1];
            return (ReturnCode)response[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "GetExternalLink", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode GetExternalLink(string session_cookie, long uid, long album_id, long image_id, [XmlElement(IsNullable = true)] ImageRenditionType? rendition_type, out string image_url)
        {
            // rendition_type is a nullable enum marked IsNullable, so null is sent as a nil
            // element. The URL string is read from slot 1.
            object[] response = this.Invoke("GetExternalLink", new object[] { session_cookie, uid, album_id, image_id, rendition_type });
            image_url = (string)response[1];
            return (ReturnCode)response[0];
        }

        /// <summary>
        /// Raised only from OnGetExternalLinkOperationCompleted. If no handler is attached when the
        /// call finishes, the result is discarded.
        /// </summary>
        public event GetExternalLinkCompletedEventHandler GetExternalLinkCompleted;

        /// <summary>
        /// Returns at once; the result arrives through GetExternalLinkCompleted. userState is
        /// handed back unchanged in the event arguments, so a caller running several requests can
        /// tell the completions apart.
        /// </summary>
        public void GetExternalLinkAsync(string session_cookie, long uid, long album_id, long image_id, ImageRenditionType? rendition_type, object userState)
        {
            // The callback delegate is created on first use and reused for every later call on
            // this instance.
            if (this.GetExternalLinkOperationCompleted == null)
                this.GetExternalLinkOperationCompleted = new SendOrPostCallback(this.OnGetExternalLinkOperationCompleted);
            // Uses the same argument array as the synchronous method. InvokeAsync captures the
            // synchronization context of the calling thread and posts the completion through it,
            // so a call started on a UI thread raises the event on that thread.
            this.InvokeAsync("GetExternalLink", new object[] { session_cookie, uid, album_id, image_id, rendition_type }, this.GetExternalLinkOperationCompleted, userState);
        }

        /// <summary>
        /// Cached completion delegate; it stays null until the first async call.
        /// </summary>
        private SendOrPostCallback GetExternalLinkOperationCompleted;

        /// <summary>
        /// arg is the InvokeCompletedEventArgs that the base class passes to the posted callback.
        /// </summary>
        private void OnGetExternalLinkOperationCompleted(object arg)
        {
            // The handler is checked at completion time, not at start. A handler attached after
            // the call starts still runs, provided it is attached before the call completes.
            if (this.GetExternalLinkCompleted != null)
            {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                // The raw results array, the error, the cancel flag and the user state are passed
                // on untouched. Unpacking and error checks happen later, in the getters of the
                // typed args.
                this.GetExternalLinkCompleted(this, new GetExternalLinkCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod(ServiceNamespace + "NewGroup", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode NewGroup(string session_cookie, Group group, out Group created_group)
        {
            // The created group is a new deserialized instance in slot 1, separate from the group
            // argument.
            object[] response = this.Invoke("NewGroup", new object[] { session_cookie, group });
            created_group = (Group)response[1];
            return (ReturnCode)response[0];
        }

        public event NewGroupCompletedEventHandler NewGroupCompleted;

        /// <summary>
        /// Works like GetExternalLinkAsync: the caller's userState comes back in NewGroupCompleted,
        /// and the result is unpacked by NewGroupCompletedEventArgs.
        /// </summary>
        public void NewGroupAsync(string session_cookie, Group group, object userState)
        {
            // Same lazy, once-per-instance delegate creation as for GetExternalLink.
            if (this.NewGroupOperationCompleted == null)
                this.NewGroupOperationCompleted = new SendOrPostCallback(this.OnNewGroupOperationCompleted);
            this.InvokeAsync("NewGroup", new object[] { session_cookie, group }, this.NewGroupOperationCompleted, userState);
        }

        private SendOrPostCallback NewGroupOperationCompleted;

        private void OnNewGroupOperationCompleted(object arg)
        {
            if (this.NewGroupCompleted != null)
            {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                // Passes the raw results on to NewGroupCompletedEventArgs, whose getters read
                // slots 0 and 1.
                this.NewGroupCompleted(this, new NewGroupCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod(ServiceNamespace + "Search", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public ReturnCode Search(string session_cookie, long uid, SearchRequest request, long[] album_ids, out ClientSearchResult results)
        {
            // request and album_ids fill slots 2 and 3. The whole ClientSearchResult comes back in
            // slot 1.
            object[] response = this.Invoke("Search", new object[] { session_cookie, uid, request, album_ids });
            results = (ClientSearchResult)response[1];
            return (ReturnCode)response[0];
        }

        public event SearchCompletedEventHandler SearchCompleted;

        /// <summary>
        /// Unlike the other two async methods, this one takes no userState and passes null, so
        /// SearchCompleted handlers always see UserState as null.
        /// </summary>
        public void SearchAsync(string session_cookie, long uid, SearchRequest request, long[] album_ids)
        {
            // Same lazy delegate creation: built on the first search and reused afterwards.
            if (this.SearchOperationCompleted == null)
                this.SearchOperationCompleted = new SendOrPostCallback(this.OnSearchOperationCompleted);
            this.InvokeAsync("Search", new object[] { session_cookie, uid, request, album_ids }, this.SearchOperationCompleted, null);
        }

        private SendOrPostCallback SearchOperationCompleted;

        private void OnSearchOperationCompleted(object arg)
        {
            if (this.SearchCompleted != null)
            {
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                // The raw results array goes to SearchCompletedEventArgs; slot 1 there holds the
                // ClientSearchResult.
                this.SearchCompleted(this, new SearchCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }

    /// <summary>
    /// Signature of handlers for GetExternalLinkCompleted; sender is the client instance that
    /// started the call.
    /// </summary>
    public delegate void GetExternalLinkCompletedEventHandler(object sender, GetExternalLinkCompletedEventArgs e);

    /// <summary>
    /// Wraps the raw response array of an async GetExternalLink call. The getters unpack it using
    /// the same slot indexes as the synchronous method.
    /// </summary>
    public class GetExternalLinkCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Slot 0 holds the ReturnCode and slot 1 the image URL, as produced by InvokeAsync.
        /// </summary>
        private object[] _results;

        /// <summary>
        /// Internal, so only code in this assembly, such as the client's completion callback,
        /// creates these arguments.
        /// </summary>
        internal GetExternalLinkCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this._results = results;
        }

        public ReturnCode Result
        {
            get
            {
                // Throws if the call failed or was cancelled: a TargetInvocationException wrapping
                // Error, or an InvalidOperationException. The results array is therefore never
                // read after a failure.
                this.RaiseExceptionIfNecessary();
                // Uses the same index as response[0] in the synchronous GetExternalLink.
                return (ReturnCode)this._results[0];
            }
        }

        public string image_url
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Slot 1, matching where the synchronous method reads image_url.
                return (string)this._results[1];
            }
        }
    }

    public delegate void NewGroupCompletedEventHandler(object sender, NewGroupCompletedEventArgs e);

    /// <summary>
    /// Same pattern for NewGroup: slot 0 is the ReturnCode and slot 1 is the created group.
    /// </summary>
    public class NewGroupCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] _results;

        internal NewGroupCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this._results = results;
        }

        public ReturnCode Result
        {
            get
            {
                // Throws for an errored or cancelled call before the results array is touched.
                this.RaiseExceptionIfNecessary();
                return (ReturnCode)this._results[0];
            }
        }

        public Group created_group
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Slot 1, the same position the synchronous NewGroup reads created_group from.
                return (Group)this._results[1];
            }
        }
    }

    public delegate void SearchCompletedEventHandler(object sender, SearchCompletedEventArgs e);

    /// <summary>
    /// Same pattern for Search: slot 0 is the ReturnCode and slot 1 is the ClientSearchResult.
    /// </summary>
    public class SearchCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] _results;

        internal SearchCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this._results = results;
        }

        public ReturnCode Result
        {
            get
            {
                // Throws for an errored or cancelled search before the array is indexed.
                this.RaiseExceptionIfNecessary();
                return (ReturnCode)this._results[0];
            }
        }

        public ClientSearchResult results
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Slot 1, the same position the synchronous Search reads results from.
                return (ClientSearchResult)this._results[1];
            }
        }
    }
}
