/*
 * Gives every member an explicit int, so adding or reordering members shifts no wire value. The
 * enums up to FileUploadError carry the values client code reads, many of them with alias
 * spellings. The rest hold only None. A field left unset holds 0, the first-listed member of each
 * enum: Dated, MP3, Ready, Free, Full, Success and so on.
 */
namespace Meldatec.MediaService
{
    using System.Xml.Serialization;

    // The enums of the service's data types. Where the client code spells one value in several
    // ways, the other spellings are aliases of the one that goes on the wire ([XmlIgnore] keeps
    // XmlSerializer to that one name); Enum.Parse reads every spelling.

    public enum AlbumType
    {
        /// <summary>
        /// Dated, 0, is what an AlbumType field left unset holds. With ignoreCase, Enum.Parse maps
        /// "calendar" and "Calendar" alike to 0. Without it, only the exact lowercase spelling
        /// matches.
        /// </summary>
        Dated = 0,
        [XmlIgnore] Normal = Dated,
        [XmlIgnore] Standard = Dated,
        [XmlIgnore] Regular = Dated,
        [XmlIgnore] calendar = Dated,
        [XmlIgnore] User = Dated,
        /// <summary>
        /// Timeless and timeless differ only in case, which C# allows. Both are 1, so parsing
        /// either spelling, with or without ignoreCase, gives the same value.
        /// </summary>
        Timeless = 1,
        [XmlIgnore] timeless = Timeless,
        [XmlIgnore] Untimed = Timeless,
        /// <summary>
        /// ToString on the value 2 may return any of its seven names, not necessarily RecycleBin,
        /// so a test such as ToString() == "RecycleBin" is not a test of the value.
        /// </summary>
        RecycleBin = 2,
        [XmlIgnore] recycle = RecycleBin,
        [XmlIgnore] Recycle = RecycleBin,
        [XmlIgnore] SystemRecycle = RecycleBin,
        [XmlIgnore] Trash = RecycleBin,
        [XmlIgnore] Deleted = RecycleBin,
        [XmlIgnore] AllPhotosAlbum = RecycleBin,
        PurgatoryAlbum = 3,
        Profile = 4,
        SystemOverflow = 5,
        SmartAlbumByFace = 6,
    }

    public enum AudioFormat
    {
        /// <summary>
        /// Every alias here parses to its wire value: "AUDIOFORMAT_M4A" gives AAC, 1, and
        /// "AUDIOFORMAT_OGG" gives OOG, 2.
        /// </summary>
        MP3 = 0,
        [XmlIgnore] Mp3 = MP3,
        [XmlIgnore] AUDIOFORMAT_MP3 = MP3,
        AAC = 1,
        [XmlIgnore] AUDIOFORMAT_M4A = AAC,
        OOG = 2,
        [XmlIgnore] AUDIOFORMAT_OGG = OOG,
        WMA = 3,
        [XmlIgnore] AUDIOFORMAT_WMA = WMA,
    }

    public enum AudioStatus
    {
        /// <summary>
        /// Ready, 0, is the status an unset AudioStatus field reads as.
        /// </summary>
        Ready = 0,
        ReadyNotConvertible = 1,
        Terra = 2,
        Virus = 3,
    }

    public enum RegisteredUserType
    {
        /// <summary>
        /// Free, 0, is the type a RegisteredUserType field holds when nothing set it.
        /// </summary>
        Free = 0,
        Premium = 1,
        [XmlIgnore] premium = Premium,
        [XmlIgnore] paid = Premium,
        VIPPremium = 2,
        /// <summary>
        /// PrimaryMember follows VIPPremium but is set explicitly, so it is 1, Premium, and not 3,
        /// as an implicit next value would be.
        /// </summary>
        [XmlIgnore] PrimaryMember = Premium,
    }

    public enum FeaturedImageMode
    {
        All_selected_in_Sections = 0,
    }

    public enum ImageRenditionType
    {
        /// <summary>
        /// The wire values run from Full, 0, to Unknown, 34, without gaps. The aliases are extra
        /// names that Enum.Parse turns into those values: "Thumb160" gives Thumbnail, 5, and
        /// "Medium" gives Web, 2.
        /// </summary>
        Full = 0,
        [XmlIgnore] Original = Full,
        [XmlIgnore] FullSize = Full,
        [XmlIgnore] FullImport = Full,
        [XmlIgnore] Standard = Full,
        FullFlv = 1,
        Web = 2,
        [XmlIgnore] Normal = Web,
        [XmlIgnore] NormalImport = Web,
        [XmlIgnore] Medium = Web,
        [XmlIgnore] AlternateNormal = Web,
        WebSmall = 3,
        [XmlIgnore] Large = WebSmall,
        [XmlIgnore] AlternateThumbnail = WebSmall,
        [XmlIgnore] Downsized_Keep_Image = WebSmall,
        WebLarge = 4,
        [XmlIgnore] XLarge = WebLarge,
        [XmlIgnore] ExtraLarge = WebLarge,
        [XmlIgnore] AlternateFull = WebLarge,
        [XmlIgnore] HighResFixed = WebLarge,
        /// <summary>
        /// Thumbnail and ThumbNail differ only in case and both are 5. Thumb and Thumb52 parse to
        /// 6.
        /// </summary>
        Thumbnail = 5,
        [XmlIgnore] ThumbNail = Thumbnail,
        [XmlIgnore] Small = Thumbnail,
        [XmlIgnore] Thumb160 = Thumbnail,
        ThumbnailSmall = 6,
        [XmlIgnore] Thumb = ThumbnailSmall,
        [XmlIgnore] Thumb52 = ThumbnailSmall,
        Modified = 7,
        External = 8,
        Min = 9,
        Mini = 10,
        Thumb_Mobile = 11,
        Thumbnail100x100 = 12,
        Thumbnail640x480 = 13,
        Medium_Thumb_Unlabeled = 14,
        MediumWithThumbnail = 15,
        LgVideo = 16,
        ImageFilmstripView = 17,
        WebMedium = 18,
        SizeTL = 19,
        Size500 = 20,
        AlbumFull = 21,
        FlixHigh = 22,
        Print = 23,
        ScreenPreview = 24,
        DigitalMaster = 25,
        PWI = 26,
        PWH = 27,
        Kiosk = 28,
        Phone = 29,
        SmallMMS = 30,
        Photo = 31,
        FIA = 32,
        FIU = 33,
        Unknown = 34,
    }

    public enum RenditionMediaType
    {
        /// <summary>
        /// None, 0, is the media type an unset field holds. Values 1 to 24 follow without gaps, and
        /// each upper-case alias, such as MPG, MKV or MPEG4, parses to its mixed-case member.
        /// </summary>
        None = 0,
        Jpeg = 1,
        Gif = 2,
        Psd = 3,
        Png = 4,
        Bmp = 5,
        Tga = 6,
        Tif = 7,
        Mpg = 8,
        [XmlIgnore] MPG = Mpg,
        Avi = 9,
        [XmlIgnore] AVI = Avi,
        Mov = 10,
        [XmlIgnore] MOV = Mov,
        Wmv = 11,
        [XmlIgnore] WMV = Wmv,
        Mp4 = 12,
        [XmlIgnore] MPEG4 = Mp4,
        Threegpp = 13,
        Threegpp2 = 14,
        Asf = 15,
        [XmlIgnore] ASF = Asf,
        Matroska = 16,
        [XmlIgnore] MKV = Matroska,
        Flv = 17,
        Ogg = 18,
        Divx = 19,
        Image = 20,
        M4V = 21,
        MPEG2 = 22,
        RM = 23,
        Webclip = 24,
    }

    public enum ClientSearchHitType
    {
        /// <summary>
        /// Album, Section and Image carry the same numbers, 0 to 2, as
        /// Meldatec.Backend.SearchResultType's members, so a cast between the two enums keeps the
        /// kind.
        /// </summary>
        Album = 0,
        Section = 1,
        Image = 2,
    }

    public enum ErrorType
    {
        GeneralError = 0,
    }

    public enum EventType
    {
        ClientError = 0,
        CaughtException = 1,
        UncaughtException = 2,
    }

    public enum FileUploadType
    {
        FullSize = 0,
        AUDIO_FOR_PROFILE = 1,
    }

    public enum ImageSourceType
    {
        Uploader = 0,
    }

    public enum TransformType
    {
        /// <summary>
        /// Rotate, 0, is the default of a TransformType field. The aliases give several filters a
        /// second parse name: "Sepia" gives 12, and both "AutoLevels" and "AUTO_LEVEL" give 14.
        /// </summary>
        Rotate = 0,
        Crop = 1,
        Resize = 2,
        Version = 3,
        Straighten = 4,
        /// <summary>
        /// RotateCounterclockwise parses to 5 and RotateClockwise to 6.
        /// </summary>
        RotateLeft = 5,
        [XmlIgnore] RotateCounterclockwise = RotateLeft,
        RotateRight = 6,
        [XmlIgnore] RotateClockwise = RotateRight,
        FlipHorizontal = 7,
        FlipVertical = 8,
        FLIP_ROTATE = 9,
        RedEye = 10,
        [XmlIgnore] Redeye = RedEye,
        FilterAntique = 11,
        [XmlIgnore] Antique = FilterAntique,
        FilterColor_Sepia = 12,
        [XmlIgnore] Sepia = FilterColor_Sepia,
        FilterColor_Grayscale = 13,
        [XmlIgnore] SimpleGrayscale = FilterColor_Grayscale,
        FilterAutoBasics = 14,
        [XmlIgnore] AutoLevels = FilterAutoBasics,
        [XmlIgnore] AUTO_LEVEL = FilterAutoBasics,
        FilterContrast = 15,
        FilterBrightness = 16,
        FilterBrightnessContrast = 17,
        [XmlIgnore] BeginIncremental = FilterBrightnessContrast,
        FilterSharpen = 18,
        SharpenAction = 19,
        [XmlIgnore] UnsharpMask = SharpenAction,
    }

    public enum ReturnCode
    {
        /// <summary>
        /// Success is 0, so a ReturnCode that was never set reads as Success. Eight names parse to
        /// it in several casings: "OK" and "Ok" both give 0.
        /// </summary>
        Success = 0,
        [XmlIgnore] SUCCESS = Success,
        [XmlIgnore] OK = Success,
        [XmlIgnore] Ok = Success,
        [XmlIgnore] OkSuccess = Success,
        [XmlIgnore] PFOk = Success,
        [XmlIgnore] PC_OK = Success,
        [XmlIgnore] NoError = Success,
        /// <summary>
        /// GeneralError, 1, also has eight names. The codes after it run up to 16 without gaps.
        /// </summary>
        GeneralError = 1,
        [XmlIgnore] General = GeneralError,
        [XmlIgnore] GENERIC = GeneralError,
        [XmlIgnore] PC_GENERAL = GeneralError,
        [XmlIgnore] Error = GeneralError,
        [XmlIgnore] UNKNOWN_ERROR = GeneralError,
        [XmlIgnore] SystemError = GeneralError,
        [XmlIgnore] MeldatecGeneralError = GeneralError,
        BadSession = 2,
        [XmlIgnore] Session = BadSession,
        [XmlIgnore] MeldatecSessionExpired = BadSession,
        ServiceDown = 3,
        [XmlIgnore] ErrorServiceDown = ServiceDown,
        [XmlIgnore] Unavailable = ServiceDown,
        AccountDisabled = 4,
        [XmlIgnore] ErrorAccountDisabled = AccountDisabled,
        ErrorIncorrectPassword = 5,
        InvalidUser = 6,
        NotCurrentLicense = 7,
        StaleVersion = 8,
        UnknownTransientError = 9,
        ServiceException = 10,
        [XmlIgnore] Failure_Exception = ServiceException,
        PFNetworkError = 11,
        MeldatecGeneralLocalError = 12,
        MeldatecMediaServiceError = 13,
        PC_VANITY_URL_TOO_SHORT = 14,
        PC_VANITY_URL_TOO_LONG = 15,
        PC_VANITY_URL_RESERVED = 16,
    }

    public enum FileUploadError
    {
        /// <summary>
        /// Success is 0 and the codes run to 20 without gaps. FILE_TOO_LARGE parses to FileTooBig,
        /// 8, and FILE_ALREADY_UPLOADED to FileExists, 15.
        /// </summary>
        Success = 0,
        GeneralError = 1,
        Unknown = 2,
        UnknownState = 3,
        StateError = 4,
        StateNoExists = 5,
        IncorrectParameters = 6,
        ChecksumError = 7,
        FileTooBig = 8,
        [XmlIgnore] FILE_TOO_LARGE = FileTooBig,
        FileTooSmall = 9,
        FrameSizeTooSmall = 10,
        VideoTooLong = 11,
        InsufficientStorage = 12,
        StorageExceeded = 13,
        UploadFailure = 14,
        FileExists = 15,
        [XmlIgnore] FILE_ALREADY_UPLOADED = FileExists,
        UploadComplete = 16,
        NoImage = 17,
        NoDatabase = 18,
        CannotCreateFile = 19,
        ServiceUnavailable = 20,
    }

    // Field types of the data classes whose members no code names; None is the value a new
    // object holds.

    public enum AccountTransactionType
    {
        /// <summary>
        /// Enum.Parse throws ArgumentException here for any name but "None". A numeric string such
        /// as "3", or a cast from 3, yields a value with no name, whose ToString gives "3".
        /// </summary>
        None = 0,
    }

    public enum BillingType
    {
        None = 0,
    }

    public enum DiagnosticLogType
    {
        None = 0,
    }

    public enum DisabledReason
    {
        None = 0,
    }

    public enum EmailStatus
    {
        None = 0,
    }

    public enum ExceptionType
    {
        None = 0,
    }

    public enum InteractionModelType
    {
        None = 0,
    }

    public enum InvitationType
    {
        None = 0,
    }

    public enum InviteStatus
    {
        None = 0,
    }

    public enum MessageColor
    {
        None = 0,
    }

    public enum MessageState
    {
        None = 0,
    }

    public enum MigrationStatus
    {
        None = 0,
    }

    public enum NewsContextType
    {
        None = 0,
    }

    public enum NewsFeedType
    {
        None = 0,
    }

    public enum NodeType
    {
        None = 0,
    }

    public enum OrderState
    {
        None = 0,
    }

    public enum PaperSurface
    {
        None = 0,
    }

    public enum PaymentType
    {
        None = 0,
    }

    public enum PromotionTypeEnum
    {
        None = 0,
    }

    public enum RenderElement
    {
        None = 0,
    }

    public enum ReportSubType
    {
        None = 0,
    }

    public enum ReportType
    {
        None = 0,
    }

    public enum SavedProjectStatus
    {
        None = 0,
    }

    public enum ShipmentState
    {
        None = 0,
    }

    public enum ShippingMethod
    {
        None = 0,
    }

    public enum SignupState
    {
        None = 0,
    }

    public enum SkuType
    {
        None = 0,
    }

    public enum SkuVendor
    {
        None = 0,
    }

    public enum StyleAttributeType
    {
        None = 0,
    }

    public enum StyleResourceFormat
    {
        None = 0,
    }

    public enum StyleResourceType
    {
        None = 0,
    }

    public enum TocLayout
    {
        None = 0,
    }

    public enum TransactionType
    {
        None = 0,
    }

    public enum UserSource
    {
        None = 0,
    }

    public enum UserStatus
    {
        None = 0,
    }

    public enum UserType
    {
        None = 0,
    }

    public enum VideoState
    {
        /// <summary>
        /// Enum.IsDefined is true here for 0 alone, so any nonzero VideoState, like any nonzero
        /// value of the None-only enums above, counts as undefined.
        /// </summary>
        None = 0,
    }
}
