-- Plain working settings for one front desk that is also the dispatch machine (127.0.0.1),
-- and one room device on this machine.
SET NAMES utf8mb4;
DELETE FROM bzq_set;
INSERT INTO bzq_set (setitem, setvalue) VALUES
 ('催钟服务器IP', '127.0.0.1'), ('手表服务器IP', '127.0.0.1'), ('语音文件保存路径', '/tmp/voice_rec/rec'),
 ('语音文件保存天数', '30'), ('报钟器类型', 'BZQ_10'), ('退出密码', '8888'), ('启用云功能', '是'),
 ('语音发音类型', 'A'), ('是否具备APP通知功能', 'Y'), ('有机器人', 'N'), ('有电话手表', 'Y'),
 ('报警次数', '3'), ('报警播放语音序号', '32'), ('报警闪灯次数', '3'), ('催钟次数', '2'), ('催钟闪灯次数', '3'),
 ('是否提醒状态', 'N'), ('对讲方式', '总台'), ('对讲机串口号', 'COM0'), ('是否需要语音校准', 'N'),
 ('值守方式', '自动'), ('报钟器对讲接收程序路径', '');
DELETE FROM bzq_devicedata;
INSERT INTO bzq_devicedata (roomno, roomname, bzqno, bzqip, frontip, frontport, port) VALUES
 ('101', '101房', 1, '127.0.0.1', '127.0.0.1', 9001, 9101);
DELETE FROM n_sysset;
INSERT INTO n_sysset (cloudno, cloudpass) VALUES ('shop1', 'pass1');
