-- 程序数据库（SQLite）的表。App 每次启动时执行：新库建出所有表，已有的表不变。
-- 列与实体（Models.Entity 等）的可读写属性同名；State、CreatedTime、UpdateTime 来自 DBBaseEntity。

-- 节目。TotalDuration、JTProgramId、ImportTaskStatus、ImportTaskFailCode 为 -1、ownfilesize 为 NULL 表示待回填。
CREATE TABLE IF NOT EXISTS Playlist (
    Uuid TEXT NOT NULL PRIMARY KEY,
    Name TEXT,
    PickPolicy TEXT,
    Width REAL,
    Height REAL,
    Thumbpath TEXT,
    "Desc" TEXT,
    RisplayScreen TEXT,
    Series TEXT,
    Equipment TEXT,
    ProgramType INTEGER,
    PlaylistJson TEXT,
    TotalDuration INTEGER NOT NULL DEFAULT -1,
    JTProgramId INTEGER NOT NULL DEFAULT -1,
    ownfilesize INTEGER,
    ImportBySn TEXT,
    ImportTaskStatus INTEGER NOT NULL DEFAULT -1,
    ImportTaskFailCode INTEGER NOT NULL DEFAULT -1,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 排期
CREATE TABLE IF NOT EXISTS Schedule (
    Uuid TEXT NOT NULL PRIMARY KEY,
    Name TEXT,
    Width REAL,
    Height REAL,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 排期里的节目约束
CREATE TABLE IF NOT EXISTS Schedule2Playlist (
    Uuid TEXT NOT NULL PRIMARY KEY,
    ScheduleUuid TEXT,
    PlaylistUuid TEXT,
    ConstraintName TEXT,
    ConstraintPriority INTEGER NOT NULL DEFAULT 0,
    ConstraintStartTime TEXT,
    ConstraintEndTime TEXT,
    ConstraintCron TEXT,
    ConstraintIsCheckAllDay INTEGER NOT NULL DEFAULT 0,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 插播
CREATE TABLE IF NOT EXISTS InsertPlay (
    Uuid TEXT NOT NULL PRIMARY KEY,
    Name TEXT,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 插播与排期的关联
CREATE TABLE IF NOT EXISTS InsertPlay2Schedule (
    Uuid TEXT NOT NULL PRIMARY KEY,
    InsertPlayUuid TEXT,
    ScheduleUuid TEXT,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 媒体文件的 MD5 缓存
CREATE TABLE IF NOT EXISTS MediaStore (
    Uuid TEXT NOT NULL PRIMARY KEY,
    FilePath TEXT,
    Md5 TEXT,
    FileSize INTEGER,
    LastWriteTime TEXT,
    IsAiGenerated INTEGER NOT NULL DEFAULT 0,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- AI 美化页记录，主键为 PlayListUuid_PageUuid_Kind
CREATE TABLE IF NOT EXISTS AiBeautifyPage (
    PlayListUuid_PageUuid TEXT NOT NULL PRIMARY KEY,
    PlayListUuid TEXT,
    PageUuid TEXT,
    Kind INTEGER,
    TaskId TEXT,
    BeautifyStatus INTEGER,
    CanRevertToOriginal INTEGER,
    PageImageMd5 TEXT,
    AiNotifyState INTEGER,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 设备最近关联的节目
CREATE TABLE IF NOT EXISTS DeviceRelatedPrograms (
    Sn TEXT NOT NULL PRIMARY KEY,
    ProgramId TEXT,
    ProgramType INTEGER,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 任务中心的任务，TaskContent 为要发布的节目或排期（JSON）
CREATE TABLE IF NOT EXISTS TaskCenter (
    TaskId TEXT NOT NULL PRIMARY KEY,
    TaskName TEXT,
    DeviceSn TEXT,
    TaskContent TEXT,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 已知设备（设备树），DeviceGroupId 为所在分组
CREATE TABLE IF NOT EXISTS Device (
    Sn TEXT NOT NULL PRIMARY KEY,
    AliasName TEXT,
    IpAddress TEXT,
    ProductName TEXT,
    ModelId INTEGER NOT NULL DEFAULT 0,
    TerminalEntrancePortHttps INTEGER NOT NULL DEFAULT 0,
    TerminalEntrancePortWebSocket INTEGER NOT NULL DEFAULT 0,
    ScreenWidth INTEGER NOT NULL DEFAULT 0,
    ScreenHeight INTEGER NOT NULL DEFAULT 0,
    Password TEXT,
    AutoLogin INTEGER NOT NULL DEFAULT 1,
    IsAppointIp INTEGER NOT NULL DEFAULT 0,
    DeviceGroupId TEXT,
    OrderIndex INTEGER NOT NULL DEFAULT 0,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);

-- 设备分组，Pid 为上级分组（顶层为 Root）
CREATE TABLE IF NOT EXISTS DeviceGroup (
    Id TEXT NOT NULL PRIMARY KEY,
    Pid TEXT,
    Name TEXT,
    Level INTEGER NOT NULL DEFAULT 1,
    GroupType INTEGER NOT NULL DEFAULT 0,
    OrderIndex INTEGER NOT NULL DEFAULT 0,
    State INTEGER NOT NULL DEFAULT 0,
    CreatedTime TEXT,
    UpdateTime TEXT
);
