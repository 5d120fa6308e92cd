-- Stands in for a MediaMonkey 5 library: its tables and columns as the server's SQL uses them, with sample data made by hand.
CREATE TABLE Songs (ID INTEGER PRIMARY KEY, IDAlbum INTEGER, IDFolder INTEGER, SongTitle TEXT, Artist TEXT, AlbumArtist TEXT,
  Album TEXT, Genre TEXT, Year INTEGER DEFAULT -1, TrackNumber TEXT, DiscNumber TEXT DEFAULT '1', SongLength INTEGER, Rating INTEGER DEFAULT -1,
  PlayCounter INTEGER DEFAULT 0, SongPath TEXT, FileLength INTEGER DEFAULT 0, Bitrate INTEGER DEFAULT 320000, Composer TEXT DEFAULT '',
  Lyricist TEXT DEFAULT '', Conductor TEXT DEFAULT '', Publisher TEXT DEFAULT '', Remixer TEXT DEFAULT '', Comment TEXT DEFAULT '',
  Description TEXT DEFAULT '', Lyrics TEXT DEFAULT '', Tempo TEXT DEFAULT '', Mood TEXT DEFAULT '', Occasion TEXT DEFAULT '',
  Quality TEXT DEFAULT '', Custom1 TEXT DEFAULT '', Custom2 TEXT DEFAULT '', Custom3 TEXT DEFAULT '', Custom4 TEXT DEFAULT '', Custom5 TEXT DEFAULT '');
CREATE TABLE Albums (ID INTEGER PRIMARY KEY, Artist TEXT, Album TEXT, Year INTEGER, Tracks INTEGER);
CREATE TABLE AlbumCovers (IDAlbum INTEGER, CoverPath TEXT);
CREATE TABLE Artists (ID INTEGER PRIMARY KEY, Artist TEXT, Albums INTEGER, Tracks INTEGER);
CREATE TABLE ArtistsAlbums (IDArtist INTEGER, IDAlbum INTEGER);
CREATE TABLE Genres (IDGenre INTEGER PRIMARY KEY, GenreName TEXT, UsageCount INTEGER);
CREATE TABLE GenresSongs (IDGenre INTEGER, IDSong INTEGER);
CREATE TABLE Lists (ID INTEGER PRIMARY KEY, IDListType INTEGER, TextData TEXT, SortOrder INTEGER);
CREATE TABLE Folders (ID INTEGER PRIMARY KEY, Folder TEXT, IDParentFolder INTEGER, TrackCount INTEGER);
CREATE TABLE Playlists (IDPlaylist INTEGER PRIMARY KEY, PlaylistName TEXT, ParentPlaylist INTEGER DEFAULT 0, IsAutoPlaylist INTEGER DEFAULT 0);
CREATE TABLE PlaylistSongs (IDPlaylistSong INTEGER PRIMARY KEY, IDPlaylist INTEGER, IDSong INTEGER, SongOrder INTEGER);

INSERT INTO Genres VALUES (1,'Rock',6),(2,'Jazz',4),(3,'Electronic',3),(4,'Folk',3);
INSERT INTO Artists VALUES (1,'The Quiet Hours',2,6),(2,'Mira Solenne',1,4),(3,'Circuit Garden',1,3),(4,'Old Pine Band',1,3);
INSERT INTO Albums VALUES (1,'The Quiet Hours','Night Roads',19990000,3),(2,'The Quiet Hours','Harbor Lights',20030415,3),
  (3,'Mira Solenne','Blue Room Sessions',20110900,3),(4,'Circuit Garden','Signal Bloom',20180312,3),(5,'Old Pine Band','Timber and Smoke',19750000,3);
INSERT INTO ArtistsAlbums VALUES (1,1),(1,2),(2,3),(3,4),(4,5);
INSERT INTO AlbumCovers VALUES (1,'covers/night-roads.png'),(2,'covers/harbor-lights.png'),(3,'covers/blue-room.png');
INSERT INTO Folders VALUES (1,'/',0,15),(2,'Rock',1,6),(3,'Night Roads',2,3),(4,'Harbor Lights',2,3),(5,'Jazz',1,3),(6,'Electronic',1,3),(7,'Folk',1,3);
INSERT INTO Lists (IDListType, TextData, SortOrder) VALUES (1,'Slow',1),(1,'Moderate',2),(1,'Fast',3),
  (2,'Calm',1),(2,'Happy',2),(2,'Melancholic',3),(2,'Energetic',4),(3,'Morning',1),(3,'Night',2),(3,'Party',3),(3,'Road trip',4),
  (4,'Average',1),(4,'Good',2),(4,'Excellent',3);
INSERT INTO Songs (ID,IDAlbum,IDFolder,SongTitle,Artist,AlbumArtist,Album,Genre,Year,TrackNumber,SongLength,Rating,PlayCounter,
  SongPath,FileLength,Tempo,Mood,Occasion,Quality,Lyrics) VALUES
 (1,1,3,'Headlights','The Quiet Hours','The Quiet Hours','Night Roads','Rock',19990000,'1',214000,80,12,
  '/Music/Rock/Night Roads/01 Headlights.mp3',8560000,'Fast','Energetic','Road trip; Night','Good',
  'Headlights on the open road'||char(10)||'Nothing here but you and me'),
 (2,1,3,'Empty Motel','The Quiet Hours','The Quiet Hours','Night Roads','Rock',19990000,'2',187500,60,4,
  '/Music/Rock/Night Roads/02 Empty Motel.mp3',7500000,'Moderate','Melancholic','Night','Good',''),
 (3,1,3,'The Long Way Home','The Quiet Hours','The Quiet Hours','Night Roads','Rock',19990000,'3',245300,100,30,
  '/Music/Rock/Night Roads/03 The Long Way Home.mp3',9812000,'Moderate','Happy','Road trip','Excellent',
  'Take the long way home tonight'||char(10)||'Every mile feels right'),
 (4,2,4,'Lighthouse','The Quiet Hours','The Quiet Hours','Harbor Lights','Rock',20030415,'1',201000,90,8,
  '/Music/Rock/Harbor Lights/01 Lighthouse.mp3',8040000,'Slow','Calm','Morning','Excellent',''),
 (5,2,4,'Salt and Iron','The Quiet Hours','The Quiet Hours','Harbor Lights','Rock',20030415,'2',233400,70,3,
  '/Music/Rock/Harbor Lights/02 Salt and Iron.mp3',9336000,'Fast','Energetic','Party','Good',''),
 (6,2,4,'Low Tide','The Quiet Hours','The Quiet Hours','Harbor Lights','Rock',20030415,'3',176800,-1,0,
  '/Music/Rock/Harbor Lights/03 Low Tide.mp3',7072000,'Slow','Melancholic','','Average',''),
 (7,3,5,'Blue Room','Mira Solenne','Mira Solenne','Blue Room Sessions','Jazz',20110900,'1',312000,100,21,
  '/Music/Jazz/01 Blue Room.mp3',12480000,'Slow','Calm; Melancholic','Night','Excellent',
  'In the blue room the lamps burn low'||char(10)||'Stay a while before you go'),
 (8,3,5,'Autumn Stairs','Mira Solenne','Mira Solenne','Blue Room Sessions','Jazz',20110900,'2',268200,80,6,
  '/Music/Jazz/02 Autumn Stairs.mp3',10728000,'Moderate','Calm','Morning','Good',''),
 (9,3,5,'Quiet Coffee','Mira Solenne','Mira Solenne','Blue Room Sessions','Jazz',20110900,'3',194100,50,2,
  '/Music/Jazz/03 Quiet Coffee.mp3',7764000,'Slow','Happy','Morning','Average',''),
 (10,4,6,'Bloom','Circuit Garden','Circuit Garden','Signal Bloom','Electronic',20180312,'1',289000,70,9,
  '/Music/Electronic/01 Bloom.mp3',11560000,'Fast','Energetic','Party','Good',''),
 (11,4,6,'Static Garden','Circuit Garden feat. Mira Solenne','Circuit Garden','Signal Bloom','Electronic; Jazz',20180312,'2',301500,90,14,
  '/Music/Electronic/02 Static Garden.mp3',12060000,'Moderate','Calm','Night','Excellent',
  'Static in the garden'||char(10)||'Signals in the rain'),
 (12,4,6,'Wireframe','Circuit Garden','Circuit Garden','Signal Bloom','Electronic',20180312,'3',225000,40,1,
  '/Music/Electronic/03 Wireframe.mp3',9000000,'Fast','Energetic','Party','Average',''),
 (13,5,7,'Cabin Song','Old Pine Band','Old Pine Band','Timber and Smoke','Folk',19750000,'1',158000,60,5,
  '/Music/Folk/01 Cabin Song.mp3',6320000,'Moderate','Happy','Morning','Good',
  'Smoke from the cabin, snow on the pine'||char(10)||'Sing it once more, this song is mine'),
 (14,5,7,'River Bend','Old Pine Band','Old Pine Band','Timber and Smoke','Folk',19750000,'2',199900,0,0,
  '/Music/Folk/02 River Bend.mp3',7996000,'Slow','Calm','Road trip','Average',''),
 (15,5,7,'Old Pine Reel','Old Pine Band','Old Pine Band','Timber and Smoke','Folk',-1,'3',142700,-1,0,
  '/Music/Folk/03 Old Pine Reel.mp3',5708000,'Fast','Happy','Party','Good','');
INSERT INTO GenresSongs SELECT IDGenre, ID FROM Songs, Genres WHERE Songs.Genre LIKE '%' || GenreName || '%';
INSERT INTO Playlists (IDPlaylist, PlaylistName, ParentPlaylist, IsAutoPlaylist) VALUES
  (1,'Favourites',0,0),(2,'Road Trip',0,0),(3,'Morning Drive',2,0),(4,'Night Drive',2,0),(5,'Recently Added',0,1);
INSERT INTO PlaylistSongs (IDPlaylist, IDSong, SongOrder) VALUES (1,3,0),(1,7,1),(1,11,2),(1,4,3),(2,5,0),
  (3,4,0),(3,8,1),(3,13,2),(4,1,0),(4,2,1),(4,10,2);
