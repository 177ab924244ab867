-- Tables that the service's SQL names without a form.
create table if not exists T_BAS_CustomSQL (FID bigint not null primary key, FSQLTitle varchar(255), FCUSTOMSQL text);
create table if not exists T_BAS_INTEGRATIONPLUGIN (FID bigint not null primary key, FPLUGIN varchar(255), FStatus char(1), FObjectTypeId varchar(100));
create table if not exists T_BAS_BDMapEntry (FID bigint, FEntryId bigint not null primary key, FSOURCEID varchar(255), FSOURCENUMBER varchar(255), FDESTID varchar(255), FDESTNUMBER varchar(255));
create table if not exists T_BAS_BDMapEntry_L (FPKID bigint not null primary key, FEntryId bigint, FLOCALEID int, FSOURCENAME varchar(255), FDESTNAME varchar(255));
