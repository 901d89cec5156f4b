-- The local SQLite database that the host hands to MainClass.Init (LDB): the tables the program's SQL uses.
create table if not exists config(key text primary key, value text);
create table if not exists user_data(key text not null, data text, parent_tag text, user_id integer not null default 0, is_builtin integer not null default 0, priority integer not null default 0, primary key(key, user_id));
create table if not exists province(province_id integer primary key, name text);
create table if not exists city(city_id integer primary key, name text, province_id integer);
create table if not exists district(district_id integer primary key, name text, city_id integer);
create table if not exists printlog(rec_id integer primary key autoincrement, eventlog text);
