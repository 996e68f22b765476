-- The smallest data for a first sign-in: user "demo", password "demo1234" (UB_PWD is its
-- AESEncode with the system key), in system kind "admin", granted the one program page.
insert into SYS_USERBASE (UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, UB_GROUP, UB_BASETYPE)
values ('demo', 'kP3nGV/xIsGsrIWEnmnVOw==', '示範使用者', 'D01', 'admin', 'manager', '');
insert into SYS_PGM (PGM_SYSTYPE, PGM_ID, PGM_NAME, PGM_URL, PGM_PARENT)
values ('admin', 'MAIN01', '系統首頁', 'Modules/Main/Default.aspx', '');
insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDUSER) values ('admin', 'MAIN01', 'demo', 'setup');
