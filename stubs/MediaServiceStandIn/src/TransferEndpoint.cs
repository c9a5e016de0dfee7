// Stand-in for the media service: the byte transfers at /mediaservice/benrulz.transfer that
// DataTransfer and DiagnosticsUpload make. fileuploadappenddata takes one chunk of an upload
// state at its byte position and answers <rsp stat="ok"/>, with an UploadCompleteResult inside
// once the last byte is in, or <rsp stat="fail"><err code="ReturnCode" msg="FileUploadError"/>.
// getimage answers one rendition's bytes; getimagebulk answers (id, length, bytes) records ended
// by id -1. A refused download carries its <rsp> in a response header of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using Meldatec.MediaService;

namespace MediaServiceStandIn
{
    internal class TransferEndpoint
    {
        private const string ServiceNamespace = "http://mediaservice.service.meldatec.com/";

        private readonly ServiceData Data;

        public TransferEndpoint(ServiceData data)
        {
            Data = data;
        }

        public HttpResponse Handle(HttpRequest request)
        {
            string method;
            request.Query.TryGetValue("method", out method);
            lock (Data.SyncRoot)
            {
                switch (method)
                {
                    case "fileuploadappenddata":
                        return AppendData(request);
                    case "getimage":
                        return GetImages(request, true);
                    case "getimagebulk":
                        return GetImages(request, false);
                    case "uploaddiagnostics":
                        return UploadDiagnostics(request);
                    default:
                        return Fail(ReturnCode.GeneralError, FileUploadError.IncorrectParameters);
                }
            }
        }

        #region Shared with the SOAP methods

        internal static UploadState NewState(ServiceData data, long uid, UploadTarget target, long serviceId, long size, string hash)
        {
            DateTime now = DateTime.UtcNow;
            UploadState state = new UploadState
            {
                Target = target,
                Buffer = new byte[0],
                Info = new FileUploadState
                {
                    upload_state_id = data.NewId(),
                    upload_type = target == UploadTarget.Audio ? FileUploadType.AUDIO_FOR_PROFILE : FileUploadType.FullSize,
                    service_id = serviceId,
                    uid = uid,
                    filesize = size,
                    hash = hash,
                    node_id = 1,
                    created_date = now,
                    last_activity_date = now,
                    last_byte_received_date = now,
                },
            };
            data.UploadStates[state.Info.upload_state_id] = state;
            return state;
        }

        /// <summary>A getimage address that works without a session: the album's system password is the key.</summary>
        internal static string LinkTo(ServiceData data, StoredAlbum album, long imageId, ImageRenditionType type)
        {
            return string.Format("http://{0}{1}?method=getimage&target_uid={2}&album_id={3}&image_id={4}&rendition={5}&key={6}",
                data.HostName, MediaServiceServer.TransferPath, album.Info.owner_uid, album.Info.album_id, imageId, type, album.Info.system_password);
        }

        #endregion

        #region Uploads

        private HttpResponse AppendData(HttpRequest request)
        {
            long uid, stateId, position;
            if (!TryGet(request, "target_uid", out uid) || !TryGet(request, "state_id", out stateId) || !TryGet(request, "byte_position", out position))
                return Fail(ReturnCode.GeneralError, FileUploadError.IncorrectParameters);
            UserAccount user;
            ReturnCode code = Data.Authorize(Get(request, "session_cookie"), uid, out user);
            if (code != ReturnCode.Success)
                return Fail(code, FileUploadError.GeneralError);
            UploadState state;
            if (!Data.UploadStates.TryGetValue(stateId, out state) || state.Info.uid != uid)
                return Fail(ReturnCode.GeneralError, FileUploadError.StateNoExists);
            if (state.Complete)
                return Fail(ReturnCode.GeneralError, FileUploadError.UploadComplete);
            if (position != state.Info.bytes_received)
                return Fail(ReturnCode.GeneralError, FileUploadError.StateError);
            if (state.Info.bytes_received + request.Body.Length > state.Info.filesize)
                return Fail(ReturnCode.GeneralError, FileUploadError.FileTooBig);
            if (user.StorageLimit.HasValue && Data.SpaceUsed(user) + state.Info.bytes_received + request.Body.Length > user.StorageLimit.Value)
                return Fail(ReturnCode.GeneralError, FileUploadError.StorageExceeded);

            byte[] buffer = new byte[state.Buffer.Length + request.Body.Length];
            Buffer.BlockCopy(state.Buffer, 0, buffer, 0, state.Buffer.Length);
            Buffer.BlockCopy(request.Body, 0, buffer, state.Buffer.Length, request.Body.Length);
            state.Buffer = buffer;
            state.Info.bytes_received = buffer.Length;
            state.Info.last_byte_received_date = state.Info.last_activity_date = DateTime.UtcNow;
            if (state.Info.bytes_received < state.Info.filesize)
                return HttpResponse.Xml("<rsp stat=\"ok\"/>");
            return Complete(user, state);
        }

        private HttpResponse Complete(UserAccount user, UploadState state)
        {
            if (!string.IsNullOrEmpty(state.Info.hash))
            {
                string hash;
                using (MD5 md5 = MD5.Create())
                    hash = Convert.ToBase64String(md5.ComputeHash(state.Buffer));
                if (hash != state.Info.hash)
                {
                    // The file arrived damaged: the state starts over from byte 0.
                    state.Buffer = new byte[0];
                    state.Info.bytes_received = 0;
                    return Fail(ReturnCode.GeneralError, FileUploadError.ChecksumError);
                }
            }

            UploadCompleteResult result = new UploadCompleteResult();
            if (state.Target == UploadTarget.Audio)
            {
                StoredAudioClip clip = user.AudioClips.Find(c => c.Info.audio_clip_id == state.Info.service_id);
                if (clip == null)
                    return Fail(ReturnCode.GeneralError, FileUploadError.NoImage);
                clip.Data = state.Buffer;
                clip.Info.converted = AudioStatus.Ready;
                result.new_version = ++user.AudioVersion;
                result.audio_clip = clip.Info;
            }
            else
            {
                StoredSection section;
                StoredImage image = Data.FindImage(state.Info.service_id, out section);
                if (image == null)
                    return Fail(ReturnCode.GeneralError, FileUploadError.NoImage);
                ImageRenditionType type = state.Target == UploadTarget.Normal ? ImageRenditionType.Web : ImageRenditionType.Full;
                AddRendition(image, type, state.Buffer);
                if (state.Target == UploadTarget.Normal)
                {
                    byte[] small = Imaging.Thumbnail(state.Buffer, 100, 100);
                    if (small != null)
                        AddRendition(image, ImageRenditionType.Thumbnail100x100, small);
                    byte[] large = Imaging.Thumbnail(state.Buffer, 640, 480);
                    if (large != null)
                        AddRendition(image, ImageRenditionType.Thumbnail640x480, large);
                }
                image.UploadedBytes += state.Buffer.Length;
                Data.Touch(image);
                result.new_version = Data.Touch(Data.Albums[section.Info.album_id]);
                result.image_info = Data.Describe(image);
            }
            state.Complete = true;
            state.Buffer = new byte[0];

            XmlSerializer serializer = new XmlSerializer(typeof(UploadCompleteResult), ServiceNamespace);
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                serializer.Serialize(writer, result);
            // The client puts the service namespace on <UploadCompleteResult> itself, so the
            // element goes without it.
            string xml = text.ToString();
            int end = xml.IndexOf('>');
            string head = xml.Substring(0, end).Replace(" xmlns=\"" + ServiceNamespace + "\"", string.Empty);
            return HttpResponse.Xml("<rsp stat=\"ok\">" + head + xml.Substring(end) + "</rsp>");
        }

        private void AddRendition(StoredImage image, ImageRenditionType type, byte[] data)
        {
            StoredRendition rendition;
            if (!image.Renditions.TryGetValue(type, out rendition))
            {
                rendition = new StoredRendition
                {
                    Info = new ImageRendition
                    {
                        rendition_id = Data.NewId(),
                        image_id = image.Info.image_id,
                        rendition_type = type,
                        file_key = image.Info.image_id + "/" + (int)type,
                        created = DateTime.UtcNow,
                        quality = 90,
                    },
                };
                image.Renditions[type] = rendition;
            }
            // A picture edited before this file came is shown edited; RevertImage goes back to
            // what came.
            image.Originals.Remove(type);
            ImgTransform[] transforms = image.Transforms.Select(t => new ImgTransform
            {
                transform_type = t.transform_type,
                parameter = t.parameter,
                imageSize = new PhanSize(t.orig_width, t.orig_height),
                crop_transform = t.crop_width.HasValue ? new PhanRect(t.crop_location_x ?? 0, t.crop_location_y ?? 0, t.crop_width ?? 0, t.crop_height ?? 0) : null,
            }).ToArray();
            if (transforms.Length > 0)
                image.Originals[type] = data;
            Imaging.SetData(rendition, transforms.Length > 0 ? Imaging.Transform(data, transforms) : data);
        }

        private HttpResponse UploadDiagnostics(HttpRequest request)
        {
            long uid;
            if (!TryGet(request, "target_uid", out uid))
                return Fail(ReturnCode.GeneralError, FileUploadError.IncorrectParameters);
            UserAccount user;
            ReturnCode code = Data.Authorize(Get(request, "session_cookie"), uid, out user);
            if (code != ReturnCode.Success)
                return Fail(code, FileUploadError.GeneralError);
            Data.DiagnosticLogs.Add(request.Body);
            return HttpResponse.Xml("<rsp stat=\"ok\"/>");
        }

        #endregion

        #region Downloads

        private HttpResponse GetImages(HttpRequest request, bool single)
        {
            long uid, albumId, imageId = 0;
            ImageRenditionType type;
            if (!TryGet(request, "target_uid", out uid) || !TryGet(request, "album_id", out albumId) || (single && !TryGet(request, "image_id", out imageId))
                || !Enum.TryParse(Get(request, "rendition") ?? string.Empty, true, out type))
                return Refuse(ReturnCode.GeneralError);

            StoredAlbum album;
            string key = Get(request, "key");
            if (key != null)
            {
                if (!Data.Albums.TryGetValue(albumId, out album) || album.Info.system_password != key)
                    return Refuse(ReturnCode.InvalidUser);
            }
            else
            {
                UserAccount user;
                ReturnCode code = Data.Authorize(Get(request, "session_cookie"), uid, out user);
                if (code != ReturnCode.Success)
                    return Refuse(code);
                album = Data.FindAlbum(user, albumId, true);
                if (album == null)
                    return Refuse(ReturnCode.GeneralError);
            }
            List<StoredImage> images = album.Sections.SelectMany(s => s.Images).ToList();

            if (single)
            {
                StoredImage image = images.Find(i => i.Info.image_id == imageId);
                StoredRendition rendition;
                if (image == null || !image.Renditions.TryGetValue(type, out rendition))
                    return Refuse(ReturnCode.GeneralError);
                return new HttpResponse { ContentType = Imaging.ContentType(rendition.Data), Body = rendition.Data };
            }

            string list = request.Header("image_ids");
            if (list != null)
            {
                HashSet<long> wanted = new HashSet<long>(list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse));
                images = images.Where(i => wanted.Contains(i.Info.image_id)).ToList();
            }
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            foreach (StoredImage image in images)
            {
                StoredRendition rendition;
                if (!image.Renditions.TryGetValue(type, out rendition))
                    continue;
                writer.Write(image.Info.image_id);
                writer.Write((long)rendition.Data.Length);
                writer.Write(rendition.Data);
            }
            writer.Write(-1L);
            writer.Flush();
            return new HttpResponse { Body = body.ToArray() };
        }

        #endregion

        #region Helpers

        private static string Get(HttpRequest request, string name)
        {
            string value;
            return request.Query.TryGetValue(name, out value) ? value : null;
        }

        private static bool TryGet(HttpRequest request, string name, out long value)
        {
            value = 0;
            string text = Get(request, name);
            return text != null && long.TryParse(text, out value);
        }

        private static string Rsp(ReturnCode code, FileUploadError error)
        {
            return string.Format("<rsp stat=\"fail\"><err code=\"{0}\" msg=\"{1}\"/></rsp>", Name(code), Name(error));
        }

        /// <summary>The name that goes on the wire for a value that has aliases.</summary>
        private static string Name<T>(T value)
        {
            foreach (System.Reflection.FieldInfo field in typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (field.GetValue(null).Equals(value) && !field.IsDefined(typeof(XmlIgnoreAttribute), false))
                    return field.Name;
            }
            return value.ToString();
        }

        private static HttpResponse Fail(ReturnCode code, FileUploadError error)
        {
            return HttpResponse.Xml(Rsp(code, error));
        }

        private static HttpResponse Refuse(ReturnCode code)
        {
            HttpResponse response = new HttpResponse();
            response.Headers["rsp"] = Rsp(code, FileUploadError.GeneralError);
            return response;
        }

        #endregion
    }
}
