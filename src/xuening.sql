-- Schema of xuening.mdb, the tables this program reads and writes. Off Windows it is a SQLite
-- file made from this script: sqlite3 xuening.mdb < xuening.sql
create table xitongcanshu (yi text, er integer, si integer);
insert into xitongcanshu values ('/dev/ttyS9', 9600, 8);
create table jieguobiao (jianyanhao text, xiangmu text, jieguo text, shijian datetime);
create table huanzheluru (jyh text, shifouchujieguo text, shijian datetime);
