-- The local cache database, schema version 13 (DataManagement.CurrentSchemaVersion).
-- DataManagement.CreateUser splits this script on every semicolon and runs each piece, so no
-- literal or comment may hold one. LoadFrom reads columns by ordinal: keep each table's order.

CREATE TABLE DataSystemInfo (
	SchemaVersion INT NOT NULL,
	LastPackTime DATETIME NULL
);

CREATE TABLE IdentifierPool (
	LastUniqueID BIGINT NOT NULL
);

CREATE TABLE Users (
	ServiceID BIGINT NOT NULL CONSTRAINT PK_Users PRIMARY KEY
);

CREATE TABLE LocalRoot (
	UserID BIGINT NOT NULL CONSTRAINT PK_LocalRoot PRIMARY KEY,
	AudioVersion INT NOT NULL,
	StyleVersion INT NOT NULL,
	SettingsVersion INT NOT NULL,
	InvitationVersion INT NOT NULL,
	ServiceSpaceUsed BIGINT NOT NULL,
	PendingSpaceDelta BIGINT NOT NULL,
	CompletedSpaceDelta BIGINT NOT NULL
);

CREATE TABLE Albums (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_Albums PRIMARY KEY,
	ServiceID BIGINT NULL,
	Name NTEXT NULL,
	Description NTEXT NULL,
	AlbumType TINYINT NOT NULL,
	StartDate DATETIME NOT NULL,
	EndDate DATETIME NOT NULL,
	CreationDate DATETIME NOT NULL,
	SectionOrder NTEXT NULL,
	LocalOrder NTEXT NULL,
	InteractionModelID INT NOT NULL,
	StyleID BIGINT NULL,
	AutoDate BIT NOT NULL,
	SlideshowAudioClipID BIGINT NULL,
	SlideshowEffects BIT NOT NULL,
	SlideshowIncludeVideo BIT NOT NULL,
	SlideshowLoop BIT NOT NULL,
	SlideshowTimePerImage FLOAT NOT NULL,
	LeadImageUniqueID BIGINT NULL,
	LeadImageServiceID BIGINT NULL,
	SystemPassword NTEXT NULL,
	DeletedDate DATETIME NULL,
	Version INT NOT NULL,
	InFamilyGroup BIT NOT NULL,
	InFriendsGroup BIT NOT NULL,
	IsPresent BIT NOT NULL,
	ShmotificationList NTEXT NULL,
	HideDownloadFullSize BIT NOT NULL,
	HideOrderPrints BIT NOT NULL,
	InPublicGroup BIT NOT NULL,
	DisableGPS BIT NOT NULL
);

CREATE TABLE AlbumGroups (
	AlbumID BIGINT NOT NULL,
	GroupID BIGINT NOT NULL
);

CREATE TABLE Sections (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_Sections PRIMARY KEY,
	ServiceID BIGINT NULL,
	AlbumID BIGINT NOT NULL,
	Name NTEXT NULL,
	Description NTEXT NULL,
	ImageOrder NTEXT NULL,
	LocalOrder NTEXT NULL,
	SlideshowAudioClipID BIGINT NULL,
	InheritAlbumAudio BIT NOT NULL,
	LeadImageUniqueID BIGINT NULL,
	LeadImageServiceID BIGINT NULL,
	ImageCount INT NOT NULL,
	BackupSize BIGINT NOT NULL,
	LocalSize BIGINT NOT NULL,
	DeletedDate DATETIME NULL
);

CREATE TABLE Images (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_Images PRIMARY KEY,
	ServiceID BIGINT NULL,
	AlbumID BIGINT NOT NULL,
	SectionID BIGINT NOT NULL,
	UploadDate DATETIME NOT NULL,
	ImageDate DATETIME NULL,
	OriginalWidth INT NOT NULL,
	OriginalHeight INT NOT NULL,
	OriginalFilename NTEXT NULL,
	OriginalFileSize BIGINT NOT NULL,
	OriginalHash NTEXT NULL,
	ErrorFlag INT NOT NULL,
	Hide BIT NOT NULL,
	Caption NTEXT NULL,
	IsVideo BIT NOT NULL,
	VideoDuration FLOAT NOT NULL,
	VideoAspectRatio FLOAT NOT NULL,
	VideoOrientation INT NOT NULL,
	DeletedDate DATETIME NULL,
	Version INT NOT NULL,
	PendingImport BIT NOT NULL,
	Latitude FLOAT NOT NULL,
	Longitude FLOAT NOT NULL
);

CREATE TABLE ImageRenditions (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_ImageRenditions PRIMARY KEY,
	ImageID BIGINT NOT NULL,
	RenditionType TINYINT NOT NULL,
	Width INT NOT NULL,
	Height INT NOT NULL,
	FileSize BIGINT NOT NULL,
	Quality INT NOT NULL,
	MediaType INT NOT NULL,
	IsPresent BIT NOT NULL,
	IsImport BIT NOT NULL,
	ServiceID BIGINT NULL
);

CREATE TABLE ImageExifs (
	ImageID BIGINT NOT NULL CONSTRAINT PK_ImageExifs PRIMARY KEY,
	ExifDate DATETIME NULL,
	ExifText NTEXT NULL
);

CREATE TABLE FeaturedImages (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_FeaturedImages PRIMARY KEY,
	AlbumID BIGINT NOT NULL,
	LocalID BIGINT NULL,
	ServiceID BIGINT NULL,
	Ordinal INT NOT NULL
);

CREATE TABLE AudioClips (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_AudioClips PRIMARY KEY,
	ServiceID BIGINT NULL,
	Title NTEXT NULL,
	Format INT NOT NULL,
	Duration INT NOT NULL,
	Artist NTEXT NULL,
	Album NTEXT NULL,
	Copyright NTEXT NULL,
	Converted TINYINT NOT NULL,
	Filename NTEXT NULL,
	FileSize BIGINT NOT NULL,
	Hash NTEXT NULL
);

CREATE TABLE FullSizeUploads (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_FullSizeUploads PRIMARY KEY,
	ImageID BIGINT NOT NULL,
	Priority INT NOT NULL,
	IsReupload BIT NOT NULL,
	StateID BIGINT NULL,
	RenditionID BIGINT NULL,
	Position BIGINT NOT NULL,
	Size BIGINT NOT NULL,
	IsVideo BIT NOT NULL
);

CREATE TABLE Operations (
	UniqueID BIGINT NOT NULL CONSTRAINT PK_Operations PRIMARY KEY,
	Type NTEXT NULL,
	Opcode INT NOT NULL,
	Priority INT NOT NULL,
	SpaceDelta BIGINT NOT NULL,
	PendingChanges IMAGE NULL,
	AlbumIDs IMAGE NULL,
	SectionIDs IMAGE NULL,
	ImageIDs IMAGE NULL,
	RenditionIDs IMAGE NULL,
	AudioClipIDs IMAGE NULL,
	Parameters IMAGE NULL
);

CREATE TABLE OperationMappings (
	Type INT NOT NULL,
	PrimaryKey BIGINT NOT NULL,
	ServiceID BIGINT NULL,
	Version INT NULL
);

CREATE TABLE Groups (
	ServiceID BIGINT NOT NULL CONSTRAINT PK_Groups PRIMARY KEY,
	Name NTEXT NULL,
	Description NTEXT NULL,
	OwnerID BIGINT NOT NULL,
	CanMembersInvite BIT NOT NULL,
	CanMembersAddContent BIT NOT NULL,
	UserCreated BIT NOT NULL,
	IsAdmin BIT NOT NULL,
	Version INT NOT NULL
);

CREATE TABLE GroupAlbums (
	GroupID BIGINT NOT NULL,
	AlbumID BIGINT NOT NULL,
	OwnerID BIGINT NOT NULL
);

CREATE TABLE GroupMembers (
	GroupID BIGINT NOT NULL,
	UserID BIGINT NOT NULL,
	IsAdmin BIT NOT NULL,
	JoinDate DATETIME NOT NULL
);

CREATE TABLE Styles (
	ServiceID BIGINT NOT NULL CONSTRAINT PK_Styles PRIMARY KEY,
	SimpleName NTEXT NULL,
	FullName NTEXT NULL,
	Category NTEXT NULL,
	Version INT NOT NULL
);

CREATE TABLE PublicProfiles (
	UserID BIGINT NOT NULL CONSTRAINT PK_PublicProfiles PRIMARY KEY,
	FirstName NTEXT NULL,
	LastName NTEXT NULL,
	UserImageID BIGINT NULL,
	City NTEXT NULL,
	State NTEXT NULL,
	Country NTEXT NULL,
	Version INT NOT NULL
);

CREATE TABLE UserGlobal (
	UserID BIGINT NOT NULL CONSTRAINT PK_UserGlobal PRIMARY KEY,
	VanityUrl NTEXT NULL,
	Partition TINYINT NOT NULL,
	CustomHostname NTEXT NULL,
	MobilePassword NTEXT NULL,
	DisabledReason TINYINT NOT NULL,
	SpecialPrivledges INT NULL,
	FamilyGroupID BIGINT NOT NULL,
	FriendGroupID BIGINT NOT NULL,
	PrivateGroupID BIGINT NOT NULL,
	RecycleBinID BIGINT NOT NULL,
	SystemBinID BIGINT NOT NULL,
	ProfileAlbumID BIGINT NOT NULL,
	AffinityNode INT NOT NULL,
	Status TINYINT NOT NULL,
	Type TINYINT NOT NULL,
	CreationTime DATETIME NOT NULL,
	Version INT NOT NULL,
	PublicGroupID BIGINT NOT NULL
);

CREATE TABLE UserEmailAddresses (
	UserID BIGINT NOT NULL,
	[Default] BIT NOT NULL,
	EmailAddress NTEXT NULL
);

CREATE TABLE UserAccountInfo (
	UserID BIGINT NOT NULL CONSTRAINT PK_UserAccountInfo PRIMARY KEY,
	Searchable BIT NOT NULL,
	SearchShowName BIT NOT NULL,
	SearchShowHometown BIT NOT NULL,
	RelationshipsSeeGroups BIT NOT NULL,
	NewsFeedRelationshipChangePublished BIT NOT NULL,
	NewsFeedGroupChangePublished BIT NOT NULL,
	EmailOnUserAction BIT NOT NULL,
	EmailOnNewContent BIT NOT NULL,
	EmailOnVisitors BIT NOT NULL,
	EmailOnHelpTips BIT NOT NULL,
	AutoDate BIT NOT NULL,
	AutoCaption BIT NOT NULL,
	SlideshowAudioClipID BIGINT NULL,
	SlideshowEffects BIT NOT NULL,
	SlideshowIncludeVideo BIT NOT NULL,
	SlideshowLoop BIT NOT NULL,
	SlideshowTimePerImage FLOAT NOT NULL,
	BannedAutoCaptionStrings NTEXT NULL,
	Version INT NOT NULL,
	NewsFeedHideNewAlbumPublished BIT NOT NULL,
	AutoCaptionFromFilename BIT NOT NULL
);

CREATE TABLE UserBillingInfo (
	UserID BIGINT NOT NULL CONSTRAINT PK_UserBillingInfo PRIMARY KEY,
	BillingType INT NOT NULL,
	BillingRate FLOAT NOT NULL,
	LastBilled DATETIME NULL,
	BilledThrough DATETIME NULL,
	AutoRenew BIT NOT NULL,
	Version INT NOT NULL
);

CREATE TABLE UserWebsiteInfo (
	UserID BIGINT NOT NULL CONSTRAINT PK_UserWebsiteInfo PRIMARY KEY,
	Title NTEXT NULL,
	Description NTEXT NULL,
	TimelessHeader NTEXT NULL,
	TimelessFirst BIT NOT NULL,
	ReverseChronological BIT NOT NULL,
	InteractionModelID INT NOT NULL,
	StyleID BIGINT NOT NULL,
	LeadImageMode TINYINT NOT NULL,
	AllowComments BIT NOT NULL,
	Version INT NOT NULL,
	DisableGPS BIT NOT NULL
);

CREATE TABLE ApplicationSettings (
	Name NVARCHAR(256) NOT NULL,
	Value NTEXT NULL
);
