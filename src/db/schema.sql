-- voice_rec's database for MySQL / MariaDB: every table and column that the program's SQL uses.
-- The server runs with lower_case_table_names=1 (the code writes BZQ_Set and bzq_set).
SET NAMES utf8mb4;

DROP TABLE IF EXISTS bzq_set, bzq_devicedata, bzq_voiceport, bzq_send, bzq_send_data, bzq_hurrytimelabel,
  bzq_log, bzq_voicemessage, air_control_lib, n_bzq_telltomanager, n_message_tell, n_sysset, r_procewatch,
  robot_roomstate;

CREATE TABLE bzq_set (setitem VARCHAR(50) NOT NULL PRIMARY KEY, setvalue VARCHAR(255) NULL);

CREATE TABLE bzq_devicedata (roomno VARCHAR(20) NOT NULL PRIMARY KEY, roomname VARCHAR(50) NULL,
  bzqno INT NOT NULL DEFAULT 0, bzqip VARCHAR(50) NULL, frontip VARCHAR(50) NULL,
  frontport INT NOT NULL DEFAULT 0, port INT NOT NULL DEFAULT 0);

CREATE TABLE bzq_voiceport (xh INT NOT NULL, port INT NOT NULL, state VARCHAR(20) NULL, stype VARCHAR(20) NULL,
  descc VARCHAR(100) NULL, begintime DATETIME NULL, fromip VARCHAR(50) NULL, fromroom VARCHAR(20) NULL);

CREATE TABLE bzq_send (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sbno INT NOT NULL DEFAULT 0,
  roomno VARCHAR(20) NULL, ip VARCHAR(50) NULL, sendmessage VARCHAR(2000) NULL, detailmessage TEXT NULL,
  sendstate VARCHAR(20) NOT NULL DEFAULT '未发', senddesc VARCHAR(2000) NOT NULL DEFAULT '',
  dotime DATETIME NULL, sendtime DATETIME NULL, retrynum INT NOT NULL DEFAULT 0);

CREATE TABLE bzq_send_data (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, reid INT NOT NULL DEFAULT 0,
  sbno INT NOT NULL DEFAULT 0, roomno VARCHAR(20) NULL, ip VARCHAR(50) NULL, datatype VARCHAR(50) NULL,
  senddata MEDIUMTEXT NULL, sendstate VARCHAR(20) NOT NULL DEFAULT '未发', senddesc VARCHAR(2000) NOT NULL DEFAULT '',
  dotime DATETIME NULL, sendtime DATETIME NULL);

CREATE TABLE bzq_hurrytimelabel (ip VARCHAR(50) NULL, kfname VARCHAR(50) NULL, timelabel VARCHAR(50) NULL);

CREATE TABLE bzq_log (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, descc VARCHAR(2000) NULL, dotime DATETIME NULL);

CREATE TABLE bzq_voicemessage (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, toroom VARCHAR(50) NULL,
  wavfilename VARCHAR(255) NULL, readstate VARCHAR(20) NULL);

CREATE TABLE air_control_lib (airtype VARCHAR(50) NOT NULL, workcode VARCHAR(20) NULL, wind INT NULL,
  temperature VARCHAR(10) NULL, isopen CHAR(1) NOT NULL, setdata BLOB NULL);

CREATE TABLE n_bzq_telltomanager (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, watchid VARCHAR(50) NULL,
  telldescc VARCHAR(500) NULL, istell CHAR(1) NOT NULL DEFAULT 'N', dotime DATETIME NULL);

CREATE TABLE n_message_tell (xh INT NOT NULL AUTO_INCREMENT PRIMARY KEY, ygh VARCHAR(20) NULL, title VARCHAR(100) NULL,
  descc VARCHAR(500) NULL, ms VARCHAR(500) NULL, istell CHAR(1) NOT NULL DEFAULT 'N', telltime DATETIME NULL);

CREATE TABLE n_sysset (cloudno VARCHAR(50) NULL, cloudpass VARCHAR(50) NULL);

CREATE TABLE r_procewatch (pcname VARCHAR(100) NULL, processbane VARCHAR(100) NULL, filename VARCHAR(500) NULL,
  candeadtime INT NULL, dogtime DATETIME NULL);

CREATE TABLE robot_roomstate (roomstate VARCHAR(2000) NULL, isnew CHAR(1) NOT NULL DEFAULT 'Y', tocloudtime DATETIME NULL);

INSERT INTO bzq_hurrytimelabel (ip, kfname, timelabel) VALUES ('127.0.0.1', '', '123');
