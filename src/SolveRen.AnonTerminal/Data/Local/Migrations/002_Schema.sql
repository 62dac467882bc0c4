-- Terminalin yerel şeması. Sütun adları model sınıflarıyla aynıdır (Dapper ada göre eşler).
-- Zamanlar 'yyyy-MM-ddTHH:mm:ss.fff' metni olarak tutulur (DapperTypeHandlerConfig biçimi).
-- Bu dosyada ayırıcı dışında noktalı virgül kullanılmaz (SqliteDatabase her noktalı virgülde böler).
-- __MigrationHistory 001_Init'te oluşturulur.

-- ═══ Merkezden senkronlanan tablolar (her senkronda tamamen yenilenir) ═══
CREATE TABLE IF NOT EXISTS AnnouncemetStudentData (
    Id INTEGER NOT NULL, StudentId INTEGER NOT NULL, ClassroomId INTEGER NOT NULL,
    ClassroomName TEXT, StudentImageUrl TEXT, StudentSoundUrl TEXT,
    AnnouncementClass INTEGER NOT NULL DEFAULT 0, StudentNameSurname TEXT,
    StudentParentId INTEGER NOT NULL, ParentId INTEGER NOT NULL, ParentNameSurname TEXT,
    ParentMobilePhone TEXT, ParentImageUrl TEXT, ParentIsActive INTEGER NOT NULL DEFAULT 0,
    ParentType TEXT, SendSms INTEGER NOT NULL DEFAULT 0, IsParent INTEGER NOT NULL DEFAULT 0,
    CardNumber TEXT, Password TEXT
);
CREATE INDEX IF NOT EXISTS IX_AnnouncemetStudentData_CardNumber ON AnnouncemetStudentData (CardNumber);

CREATE TABLE IF NOT EXISTS Classrooms (
    Id INTEGER NOT NULL, Name TEXT, StudentCount INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS AppSettings (
    Id INTEGER NOT NULL, SetKey TEXT, SetValue TEXT, IsActive INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Clients (
    Id INTEGER NOT NULL, ClientType TEXT, ClassroomIds TEXT, LocationDescription TEXT,
    DisplayName TEXT, SettingJson TEXT, UserName TEXT, Password TEXT,
    IsMapped INTEGER NOT NULL DEFAULT 0, IsPasswordRequired INTEGER NOT NULL DEFAULT 0,
    IsBanned INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Personnels (
    Id INTEGER NOT NULL, Name TEXT, Surname TEXT,
    MobilePhone TEXT, ImageUrl TEXT, IsActive INTEGER NOT NULL DEFAULT 0,
    AccessNumber TEXT, Password TEXT, ClassroomTeacherId INTEGER
);
CREATE INDEX IF NOT EXISTS IX_Personnels_AccessNumber ON Personnels (AccessNumber);

CREATE TABLE IF NOT EXISTS ClassroomAnnouncementTimeIntervals (
    Id INTEGER NOT NULL, DayName TEXT, StartTime TEXT NOT NULL, EndTime TEXT NOT NULL,
    ClassroomId INTEGER NOT NULL, EndDate TEXT, IsActive INTEGER NOT NULL DEFAULT 0, GroupName TEXT
);

CREATE TABLE IF NOT EXISTS StudentAnnouncementClass (
    Id INTEGER NOT NULL, StartTime TEXT NOT NULL, EndTime TEXT NOT NULL,
    StudentId INTEGER NOT NULL, ClassroomId INTEGER NOT NULL
);

-- ReportName → merkezdeki son güncelleme zamanı (büyük/küçük harf duyarsız).
CREATE TABLE IF NOT EXISTS AppReports (
    Id INTEGER PRIMARY KEY, ReportName TEXT NOT NULL COLLATE NOCASE UNIQUE,
    ReportValue TEXT, UpdateTime TEXT NOT NULL, LocalUpdateTime TEXT
);

-- ═══ Okuyucular ve kapı saatleri ═══
CREATE TABLE IF NOT EXISTS ReaderDevices (
    Id INTEGER PRIMARY KEY, ClientId INTEGER NOT NULL DEFAULT 0,
    CihazTanimi TEXT, KapiCalismaSekli TEXT, CihazModel TEXT, CihazVersion TEXT, CihazId TEXT,
    BaglantiSekli TEXT, BaglantiPort TEXT, Baudrate INTEGER, BaglantiIp TEXT, BaglantiIpPort INTEGER,
    BaglantiTimeOut INTEGER, RoleTimeMs INTEGER, ZamanKontrolAktif INTEGER NOT NULL DEFAULT 0,
    TetikCihazId INTEGER, TetikCihaziKendisi INTEGER, Aktif INTEGER NOT NULL DEFAULT 1,
    GecisYetkiTuru TEXT, OkuyucuTipi TEXT, RoleVarMi INTEGER NOT NULL DEFAULT 0, BaglantiSifresi TEXT,
    BipActive INTEGER NOT NULL DEFAULT 0, AnonsAktif INTEGER, KapiAcmaAktif INTEGER,
    OkuyucuUzerindeRoleSuresiniBeklet INTEGER NOT NULL DEFAULT 0, GuidId TEXT COLLATE NOCASE
);

-- Id merkezin kimliğidir (merkezde olmayan satırda 0), yerel anahtar RowId'dir.
CREATE TABLE IF NOT EXISTS ReaderDeviceDoorTimes (
    RowId INTEGER PRIMARY KEY, Id INTEGER NOT NULL DEFAULT 0, ReaderDeviceId INTEGER NOT NULL,
    GuidId TEXT COLLATE NOCASE, DayName TEXT NOT NULL DEFAULT '', StartTime TEXT NOT NULL DEFAULT '',
    EndTime TEXT NOT NULL DEFAULT '', IsActive INTEGER NOT NULL DEFAULT 1, GroupName TEXT NOT NULL DEFAULT 'Tümü'
);
CREATE INDEX IF NOT EXISTS IX_ReaderDeviceDoorTimes_Reader ON ReaderDeviceDoorTimes (ReaderDeviceId);

-- ═══ Yerel hareketler ve giden kuyruklar ═══
CREATE TABLE IF NOT EXISTS StudentMovements (
    Id INTEGER PRIMARY KEY, StudentId INTEGER NOT NULL, ParentId INTEGER NOT NULL,
    ParentType TEXT, ClassroomId INTEGER NOT NULL,
    StudentImageUrl TEXT, StudentSoundUrl TEXT, ParentImageUrl TEXT, CreateDate TEXT NOT NULL,
    MovementType TEXT, MovementSelect INTEGER NOT NULL DEFAULT 1, ParentFullName TEXT,
    StudentFullName TEXT, ClassroomName TEXT, GuidId TEXT NOT NULL COLLATE NOCASE UNIQUE,
    WebcamImageUrl TEXT, Transferred INTEGER NOT NULL DEFAULT 0, PhotoUploadStatus TEXT,
    SmsStatus TEXT, ReaderType TEXT, StudentParentId INTEGER NOT NULL DEFAULT 0,
    AccessNumber TEXT
);
CREATE INDEX IF NOT EXISTS IX_StudentMovements_CreateDate ON StudentMovements (CreateDate);

CREATE TABLE IF NOT EXISTS StudentMovementResponses (
    Id INTEGER PRIMARY KEY, ForverdedDate TEXT, AnnouncementDate TEXT, ClientId INTEGER NOT NULL,
    ProcessDate TEXT NOT NULL, StudentMovementId INTEGER NOT NULL DEFAULT 0,
    Transferred INTEGER NOT NULL DEFAULT 0, GuidId TEXT COLLATE NOCASE,
    RowGuidId TEXT NOT NULL COLLATE NOCASE UNIQUE
);
CREATE INDEX IF NOT EXISTS IX_StudentMovementResponses_Movement ON StudentMovementResponses (GuidId, ClientId);

CREATE TABLE IF NOT EXISTS StaffMovements (
    Id INTEGER PRIMARY KEY, MovementType TEXT, MovementTime TEXT NOT NULL,
    PersonnelId INTEGER NOT NULL, CardNumber TEXT, Transferred INTEGER NOT NULL DEFAULT 0,
    RowGuidId TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS PendingPhotoUploads (
    Id INTEGER PRIMARY KEY, MovementGuidId TEXT NOT NULL COLLATE NOCASE, LocalPath TEXT NOT NULL,
    CreatedAt TEXT NOT NULL, LastTryAt TEXT, TryCount INTEGER NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Pending'
);

CREATE TABLE IF NOT EXISTS SyncQueue (
    Id INTEGER PRIMARY KEY, PayloadType TEXT NOT NULL, Payload TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Pending', CreatedAt TEXT NOT NULL, UpdatedAt TEXT,
    TryCount INTEGER NOT NULL DEFAULT 0, LastError TEXT
)
