-- Every table and column that the App_Code layer's SQL names. Dates the code fills as text:
-- AD "yyyyMMdd" (COUNT_DATE, REC_*DATE, AT_TRANSDATE), AD "yyyyMM" (CP_YM),
-- ROC "yyyMMdd" (UB_/GRP_ dates, EL_DATE). CU_VISITTIME is text: DoStatistics writes '' when a
-- user has no log rows, which SQL Server stores as 0 in an int column and isnull() reads as 0.
create table SYS_CONN (
    CONN_DSNNAME varchar(50) not null, CONN_SERVER varchar(100), CONN_DATABASE varchar(100),
    CONN_UID varchar(50), CONN_PWD varchar(50), CONN_DSN varchar(500), CONN_FLAG varchar(10),
    CONN_PROVIDER varchar(100));
create table SYS_INI (
    INI_SYSTYPE varchar(20) primary key, INI_THEME varchar(50), INI_JQUERYTHEME varchar(50),
    INI_LOGINPAGE varchar(200), INI_LOGOUTPAGE varchar(200), INI_ERRORPAGE varchar(200),
    INI_TIMEOUT varchar(10), INI_ERRORMSG varchar(500), INI_ORGCNAME varchar(100),
    INI_ORGENAME varchar(100), INI_ORGADD1 varchar(200), INI_ORGTEL1 varchar(50),
    INI_ORGADD2 varchar(200), INI_ORGTEL2 varchar(50), INI_COUNTER varchar(1));
create table SYS_WORD (
    WD_TYPE varchar(50) not null, WD_CODE varchar(50) not null, WD_NAME varchar(200),
    WD_ORDER int, primary key (WD_TYPE, WD_CODE));
create table SYS_ERRORLOG (
    EL_SYSTYPE varchar(20) not null, EL_SN int not null, EL_RESPONSER varchar(50),
    EL_NOTE varchar(500), EL_PHONE varchar(50), EL_DATE varchar(7), EL_TIME varchar(6),
    EL_IP varchar(50), EL_URL varchar(1000), EL_EXCEPTION text, EL_STACKTRACE text,
    EL_UPDDATE timestamp, EL_UPDUSER varchar(50), primary key (EL_SYSTYPE, EL_SN));
create table SYS_USERBASE (
    UB_USERID varchar(50) primary key, UB_PWD varchar(200), UB_NAME varchar(100),
    UB_DEPT varchar(50), UB_SYSTYPE varchar(200), UB_GROUP varchar(200), UB_BASETYPE varchar(50),
    UB_STARTDATE varchar(7), UB_ENDDATE varchar(7), UB_NOTE varchar(500), UB_THEME varchar(50),
    UB_APPSETTING varchar(500), UB_UPDDATE timestamp, UB_UPDUSER varchar(50));
create table SYS_USERPROFILE (
    UPF_USERID varchar(50) primary key, UPF_ROCID varchar(200), UPF_CARDNO varchar(50),
    UPF_GENDER varchar(1), UPF_BIRTH varchar(8), UPF_CPHONE varchar(50), UPF_PHONE varchar(50),
    UPF_AREACODE varchar(10), UPF_ADDR varchar(200), UPF_EMAIL1 varchar(200),
    UPF_EMAIL2 varchar(200), UPF_HOMECODE varchar(10), UPF_HOMEADDR varchar(200),
    UPF_MAILCODE varchar(10), UPF_MAILADDR varchar(200), UPF_INNEREMAIL varchar(200),
    UPF_COMMONEMAIL varchar(200), UPF_BANKCODE varchar(10), UPF_BANKBRANCH varchar(50),
    UPF_BANKACTNAME varchar(100), UPF_BANKACTNO varchar(50), UPF_COUNTRY varchar(50),
    UPF_ENGNAME varchar(100), UPF_TEACHERTYPE varchar(50), UPF_EDUCATION varchar(50),
    UPF_UPDDATE timestamp, UPF_UPDUSER varchar(50));
create table SYS_USERATTACH (
    UA_SYSTYPE varchar(20) not null, UA_ID varchar(50) not null, UA_ATTACHID varchar(50),
    primary key (UA_SYSTYPE, UA_ID));
create table SYS_DEPT (DPT_DEPTCODE varchar(50) primary key, DPT_DEPTNAME varchar(100));
create table SYS_DEPTCLASS (
    DC_VERIFIER varchar(50), DC_DEPTCODE varchar(50), DC_CLASSCODE varchar(50),
    DC_CLASSNAME varchar(100));
create table SYS_PGM (
    PGM_SYSTYPE varchar(20) not null, PGM_ID varchar(50) not null, PGM_NAME varchar(100),
    PGM_URL varchar(200), PGM_PARENT varchar(50), primary key (PGM_SYSTYPE, PGM_ID));
create table SYS_PGMGRP (
    PG_SYSTYPE varchar(20) not null, PG_PGMID varchar(50) not null, PG_GRPID varchar(50) not null,
    PG_UPDDATE timestamp, PG_UPDUSER varchar(50), primary key (PG_SYSTYPE, PG_PGMID, PG_GRPID));
create table SYS_GRP (
    GRP_SYSTYPE varchar(20) not null, GRP_ID varchar(50) not null, GRP_TYPE int,
    GRP_STARTDATE varchar(7), GRP_ENDDATE varchar(7), primary key (GRP_SYSTYPE, GRP_ID));
create table SYS_GRPUSER (
    GU_SYSTYPE varchar(20) not null, GU_GRPID varchar(50) not null, GU_USERID varchar(50) not null,
    primary key (GU_SYSTYPE, GU_GRPID, GU_USERID));
create table SYS_FILE (FILE_SN bigint primary key, FILE_USING varchar(1));
create table SYS_FILEUSING (
    FU_SN bigint, FU_DSNKIND varchar(50), FU_TABLE varchar(100), FU_COLUMN varchar(100),
    FU_COUNT int, FU_UPDDATE timestamp, FU_UPDUSER varchar(50));
create table SYS_COUNT (
    COUNT_SYSTYPE varchar(20) not null, COUNT_DATE varchar(8) not null, COUNT_MAXONLINE int,
    COUNT_TODAYTOTAL int, COUNT_TOTAL int, COUNT_ONLINE int, primary key (COUNT_SYSTYPE, COUNT_DATE));
create table SYS_COUNTUSER (
    CU_SYSTYPE varchar(20) not null, CU_USERID varchar(50) not null, CU_VISIT int, CU_PAGE int,
    CU_VISITTIME varchar(10), CU_UPDDATE timestamp, CU_UPDUSER varchar(50), primary key (CU_SYSTYPE, CU_USERID));
create table SYS_COUNTPAGE (
    CP_SYSTYPE varchar(20) not null, CP_YM varchar(6) not null, CP_PAGENO varchar(50) not null,
    CP_VISIT int, CP_UPDDATE timestamp, CP_UPDUSER varchar(50), primary key (CP_SYSTYPE, CP_YM, CP_PAGENO));
create table SYS_LOG (
    LOG_SYSTYPE varchar(20), LOG_USERID varchar(50), LOG_VISITPAGENO varchar(50),
    LOG_START timestamp, LOG_END timestamp, LOG_IP varchar(50));
create table SYS_COMMERCIAL (
    CM_SYSTYPE varchar(20) not null, CM_SN int not null, CM_TITLE varchar(200), CM_TEXT varchar(2000),
    CM_BDATETIME timestamp, CM_EDATETIME timestamp, CM_CLOSEMINUTE int, primary key (CM_SYSTYPE, CM_SN));
create table OBS_RECORD (
    REC_ENTERDATE varchar(8), REC_REPSTATE varchar(20), REC_VERIFIER varchar(50),
    REC_DEPTCODE varchar(50), REC_CLASSCODE varchar(50), REC_FINISHDATE varchar(8));
create table OBS_AUTOTRANS (
    AT_SN int primary key, AT_TRANSDATE varchar(8), AT_ACTION varchar(200), AT_DETAIL text,
    AT_UPDDATE timestamp, AT_UPDUSER varchar(50));
