
create table SRC_CUSTOMER (FCUSTNO varchar(20) primary key, FCUSTNAME varchar(50));
create table SRC_MATERIAL (FMATNO varchar(20) primary key, FMATNAME varchar(50));
create table SRC_ORDER (FBILLNO varchar(20) primary key, FDATE timestamp, FCUSTNO varchar(20), FNOTE varchar(100));
create table SRC_ORDERENTRY (FENTRYKEY varchar(30) primary key, FBILLNO varchar(20), FMATNO varchar(20), FQTY numeric(18,2));
insert into SRC_CUSTOMER values ('C001','Customer one'),('C002','Customer two');
insert into SRC_MATERIAL values ('M001','Bolt'),('M002','Nut'),('M009','Unknown');
insert into SRC_ORDER values ('SO-1','2026-12-01','C001','first'),('SO-2','2026-12-02','C002','second'),('SO-3','2026-12-03','C001','bad line');
insert into SRC_ORDERENTRY values ('SO-1-1','SO-1','M001',5),('SO-1-2','SO-1','M002',7),('SO-2-1','SO-2','M002',1),('SO-3-1','SO-3','M009',2);
