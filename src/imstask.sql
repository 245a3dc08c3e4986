-- 生产任务表：本程序按排产明细写入任务（一条明细一行），
-- 生产系统读取任务并回写 CompletedQty / CompletedTime，本程序据此向 IMS 回传。
CREATE TABLE IF NOT EXISTS imstask (
    Id BIGINT NOT NULL PRIMARY KEY,
    ProductionOrderId VARCHAR(64) NOT NULL,
    PlanLineId VARCHAR(64) NOT NULL,
    DetailVersion VARCHAR(64) NOT NULL DEFAULT '',
    ScheduleDate VARCHAR(20) NOT NULL DEFAULT '',
    CustomerName VARCHAR(200) NOT NULL DEFAULT '',
    ProjectName VARCHAR(200) NOT NULL DEFAULT '',
    ProjectRequirement VARCHAR(1000) NOT NULL DEFAULT '',
    PlanCode VARCHAR(64) NOT NULL DEFAULT '',
    ProductionOrderCode VARCHAR(64) NOT NULL DEFAULT '',
    ItemCode VARCHAR(64) NOT NULL DEFAULT '',
    ItemName VARCHAR(200) NOT NULL DEFAULT '',
    Thickness DOUBLE NOT NULL DEFAULT 0,
    Width1 DOUBLE NOT NULL DEFAULT 0,
    Width2 DOUBLE NOT NULL DEFAULT 0,
    Length DOUBLE NOT NULL DEFAULT 0,
    SteelCoilA VARCHAR(200) NOT NULL DEFAULT '',
    MembraneA VARCHAR(200) NOT NULL DEFAULT '',
    SteelCoilB VARCHAR(200) NOT NULL DEFAULT '',
    MembraneB VARCHAR(200) NOT NULL DEFAULT '',
    CenterReinforcementQty INT NOT NULL DEFAULT -1,
    BorderReinforcementQty INT NOT NULL DEFAULT -1,
    RockWoolDensity DOUBLE NOT NULL DEFAULT -1,
    PipeCount INT NOT NULL DEFAULT 0,
    HasMaleGroove INT NOT NULL DEFAULT -1,
    IsRockWool INT NOT NULL DEFAULT -1,
    BottomGlassMagnesium VARCHAR(64) NOT NULL DEFAULT '',
    TopGlassMagnesium VARCHAR(64) NOT NULL DEFAULT '',
    NoGlassMagnesium INT NOT NULL DEFAULT -1,
    PlanQty INT NOT NULL DEFAULT 0,
    CompletedQty INT NOT NULL DEFAULT 0,           -- 生产系统回写
    CompletedTime VARCHAR(32) NOT NULL DEFAULT '', -- 生产系统回写，yyyy-MM-dd HH:mm:ss
    SubmitState INT NOT NULL DEFAULT 0,            -- 1 = 已回传 IMS
    SubmitFailState INT NOT NULL DEFAULT 0,        -- 1 = 上次回传失败
    SubmitTime VARCHAR(32) NOT NULL DEFAULT '',
    SubmitMessage VARCHAR(2000) NOT NULL DEFAULT '',
    SubmitFailTime VARCHAR(32) NOT NULL DEFAULT '',
    CreateTime DATETIME NOT NULL,
    UpdateTime DATETIME NOT NULL,
    UNIQUE KEY UK_imstask_Line (ProductionOrderId, PlanLineId)
) DEFAULT CHARSET = utf8mb4;
