-- Schema of the SQL Server stand-in: one PostgreSQL schema per SQL Server database, the tables and
-- columns that bradero's LINQ to SQL classes map, and dbo.GetVaultsStatistics. Reloaded empty on
-- every start.
DROP SCHEMA IF EXISTS zenbevel_reports, zenbevel_cms_logs, dbo CASCADE;
CREATE SCHEMA zenbevel_reports;
CREATE SCHEMA zenbevel_cms_logs;
CREATE SCHEMA dbo;

CREATE TABLE zenbevel_reports."ArchivesAndBackups" (
    "Name" text, "ArchiveType" text, "MachineName" text, "ArchiveOccupiedSpace" bigint,
    "ArchiveBackedupDataSize" bigint, "ArchiveUniqueDataSize" bigint, "ArchiveOriginalDataSize" bigint,
    "NumberOfFullBackups" integer, "NumberOfIncrementalBackups" integer, "NumberOfDifferentialBackups" integer,
    "ArchiveComments" text, "IsEncrypted" boolean, "EncryptionAlgorithm" text, "ArchiveCreationTime" timestamp,
    "BackupType" text, "BackupCreationTime" timestamp, "BackupComments" text, "IsSectorBySectorBackup" integer,
    "IsLiveLinuxBackup" integer, "BackupOccupiedSpace" bigint, "BackupUniqueDataSize" bigint,
    "BackupDataSize" bigint, "BackupOriginalDataSize" bigint, "BackupID" uuid, "VaultID" uuid,
    "ArchiveID" uuid, "ManagedEntityID" uuid);

CREATE TABLE zenbevel_reports."BackupPlans" (
    "ID" uuid, "Name" text, "Owner" text, "Type" text, "Origin" text, "ExecutionState" text, "Status" text,
    "ScheduleType" text, "LastBackupTime" timestamp, "Comments" text, "ManagedEntityID" uuid);

CREATE TABLE zenbevel_reports."Machines" (
    "Name" text, "Status" text, "MachineAddress" text, "OperatingSystem" text, "LastConnection" timestamp,
    "LastBackup" timestamp, "Availability" text, "ManagedEntityType" text, "ManagedEntityID" uuid,
    "HostID" uuid, "HostType" text, "NextBackupStartTrigger" text, "NextBackupStartTime" timestamp);

CREATE TABLE zenbevel_reports."Vaults" (
    "Date" timestamp, "FreeSpace" bigint, "OccupiedSpace" bigint, "NumberOfArchives" bigint,
    "NumberOfBackups" bigint, "OriginalDataSize" bigint, "ArchiveDataSize" bigint,
    "DeduplicatedArchiveSize" bigint, "TotalRatio" real, "BackedUpDataRatio" real, "DeduplicationRatio" real,
    "CompressionRatio" real, "VaultName" text, "Name" text, "ID" uuid, "StorageNodeName" text,
    "StorageURI" text, "IsEncrypted" integer, "IsDeDuplicated" integer, "UniqueDataSize" bigint);

CREATE TABLE zenbevel_reports."Tasks" (
    "ID" uuid, "Name" text, "ExecutionState" text, "Origin" text, "Type" text, "Schedule" text,
    "LastFinishTime" timestamp, "Owner" text, "Duration" bigint, "LastResult" text, "HostType" text,
    "BackupPlanID" uuid, "ManagedEntityID" uuid, "Machine" text, "BackupPlan" text);

CREATE TABLE zenbevel_reports."TaskActivities" (
    "ID" uuid, "ActivityName" text, "Owner" text, "ActivityInitiator" text, "StartTime" timestamp,
    "FinishTime" timestamp, "Result" text, "TaskID" uuid, "ManagedEntityID" uuid, "Machine" text);

CREATE TABLE zenbevel_cms_logs."Events" (
    "TaskID" uuid, "TaskName" text, "TaskOwner" text, "InstanceID" uuid, "InstanceName" text,
    "InstanceType" integer, "PolicyID" uuid, "MachineID" uuid, "MachineName" text, "Code" integer,
    "Severity" integer, "Category" text, "Time" bigint, "Message" text, "JobID" uuid, "ActivityType" uuid,
    "ActivityName" text);

-- The statistics rows dated inside the window; the step is the sampling interval in seconds.
CREATE FUNCTION dbo.GetVaultsStatistics(start_time timestamp, end_time timestamp, step integer)
RETURNS TABLE (
    Date timestamp, FreeSpace bigint, OccupiedSpace bigint, NumberOfArchives bigint, NumberOfBackups bigint,
    OriginalDataSize bigint, ArchiveDataSize bigint, DeduplicatedArchiveSize bigint, TotalRatio real,
    BackedUpDataRatio real, DeduplicationRatio real, CompressionRatio real, VaultName text, VaultID uuid,
    StorageNodeName text, StorageURI text, IsEncrypted integer, IsDeduplicated integer, UniqueDataSize bigint)
LANGUAGE sql STABLE AS $$
    SELECT "Date", "FreeSpace", "OccupiedSpace", "NumberOfArchives", "NumberOfBackups", "OriginalDataSize",
           "ArchiveDataSize", "DeduplicatedArchiveSize", "TotalRatio", "BackedUpDataRatio", "DeduplicationRatio",
           "CompressionRatio", "VaultName", "ID", "StorageNodeName", "StorageURI", "IsEncrypted",
           "IsDeDuplicated", "UniqueDataSize"
    FROM zenbevel_reports."Vaults"
    WHERE "Date" BETWEEN start_time AND end_time
$$;
