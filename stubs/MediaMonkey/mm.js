// Stands in for MediaMonkey 5's scripting API (the app object of its main window): run by the stand-in program in its one
// engine over the SQLite library, through `host` (query/exec with values as @p0.., file paths, console events, exit).
var window = globalThis;
(function () {
    function query(sql, args) { return JSON.parse(host.query(sql, JSON.stringify(args || []))); }
    function exec(sql, args) { return host.exec(sql, JSON.stringify(args || [])); }
    function later(f) { return new Promise(function (res) { res(f()); }); }
    function clamp(v, lo, hi) { return Math.max(lo, Math.min(hi, Number(v) || 0)); }

    window.console = {};
    ['log', 'debug', 'info', 'error', 'warn'].forEach(function (t) {
        console[t] = function () {
            var args = [].map.call(arguments, function (a) { return { type: typeof a, value: a }; });
            host.console(t === 'warn' ? 'warning' : t, JSON.stringify(args));
        };
    });

    var listeners = [];
    function fire(obj, eventName, arg) {
        listeners.filter(function (l) { return l.obj === obj && l.eventName === eventName; }).forEach(function (l) {
            try { l.fn(arg); } catch (e) { console.log('listener failed: ' + e); }
        });
    }

    // Tracklist and every other list: changes call the list's 'change' listeners.
    function List(items) { this._items = items || []; }
    List.prototype = {
        get count() { return this._items.length; },
        whenLoaded: function () { return Promise.resolve(this); },
        getValue: function (i) { return this._items[i]; },
        add: function (item) { this._items.push(item); fire(this, 'change'); },
        insert: function (i, item) { this._items.splice(i, 0, item); fire(this, 'change'); },
        delete: function (i) { this._items.splice(i, 1); fire(this, 'change'); },
        clear: function () { this._items.length = 0; fire(this, 'change'); }
    };

    var boolKeys = 'isYoutubeVideo vbr isVideo isntInDB longTextLoaded modified allAddonsReaded listsModif dirtyModified newlyScanned ' +
        'lyricsSearched supportPin deleted dontNotify isStatusBarSource isObservable';
    var intKeys = 'idPlaylistSong playlistSongOrder bps percentPlayed trackType cacheStatus origDate startTime stopTime skipCount ' +
        'maxSample normalizeTrack normalizeAlbum volumeLeveling playbackPos temporaryOrder origYear origMonth origDay idMedia mediaSN ' +
        'width height frameRate autoTagState';
    var textKeys = 'episodeNumber seasonNumber actor actors director producer author custom6 custom7 custom8 custom9 custom10 ' +
        'extendedTags involvedPeople origTitle origArtist origLyricist copyright encoder isrc groupDesc subtitle summary trackTypeStringId ' +
        'lastTimePlayed lastTimePlayed_UTC parentalRating initialKey language fileModified fileModified_UTC dateAdded dateAdded_UTC ' +
        'trackModified trackModified_UTC artworkModified_UTC mediaLabel webSource originalPath sync_id frameRateStr dimensions organizedPath';

    // Track: a row of Songs; commitAsync writes the editable members back.
    function Track(r) {
        this._r = r;
        this.id = r.ID; this.idalbum = r.IDAlbum; this.title = r.SongTitle; this.artist = r.Artist; this.album = r.Album;
        this.albumArtist = r.AlbumArtist; this.songLength = r.SongLength; this.rating = r.Rating;
    }
    Track.prototype = {
        get asJSON() {
            var r = this._r, o = {}, year = r.Year > 0 ? r.Year : 0, path = r.SongPath || '';
            boolKeys.split(' ').forEach(function (k) { o[k] = false; });
            intKeys.split(' ').forEach(function (k) { o[k] = 0; });
            textKeys.split(' ').forEach(function (k) { o[k] = ''; });
            var name = path.split('/').pop(), ext = name.indexOf('.') >= 0 ? name.split('.').pop() : '';
            var fields = {
                id: this.id, idsong: this.id, idalbum: this.idalbum, title: this.title, artist: this.artist, album: this.album,
                albumArtist: this.albumArtist, path: path, filename: name, trackNumber: r.TrackNumber, discNumber: r.DiscNumber,
                trackNumberInt: parseInt(r.TrackNumber) || 0, discNumberInt: parseInt(r.DiscNumber) || 0, genre: r.Genre,
                composer: r.Composer, lyricist: r.Lyricist, conductor: r.Conductor, publisher: r.Publisher, tempo: r.Tempo, mood: r.Mood,
                occasion: r.Occasion, quality: r.Quality, custom1: r.Custom1, custom2: r.Custom2, custom3: r.Custom3, custom4: r.Custom4,
                custom5: r.Custom5, commentShort: r.Comment, lyricsShort: (r.Lyrics || '').substr(0, 100), rating: this.rating,
                date: year, year: Math.floor(year / 10000), month: Math.floor(year / 100) % 100, day: year % 100, songLength: this.songLength,
                bitrate: r.Bitrate, fileLength: r.FileLength, frequency: 44100, stereo: 1, bpm: -1, playCounter: r.PlayCounter,
                fileType: ext, mimeType: ext === 'mp3' ? 'audio/mpeg' : '', trackTypeStr: 'Music', seekable: true, native: true,
                isPlaying: player.getCurrentTrack() === this, objectType: 'track', persistentID: String(this.id)
            };
            Object.keys(fields).forEach(function (k) { o[k] = fields[k]; });
            return JSON.stringify(o);
        },
        commitAsync: function () {
            var t = this;
            return later(function () {
                exec('UPDATE Songs SET SongTitle = @p0, Artist = @p1, Album = @p2, AlbumArtist = @p3, Rating = @p4 WHERE ID = @p5',
                    [t.title, t.artist, t.album, t.albumArtist, t.rating, t.id]);
                t._r = loadTracks([t.id])[0]._r;
            });
        },
        getThumbAsync: function (width, height, callback) {
            var row = query('SELECT CoverPath FROM AlbumCovers WHERE IDAlbum = @p0', [this.idalbum]).rows[0];
            Promise.resolve().then(function () { callback(row ? host.file(row[0]) : ''); });
        },
        getLyricsAsync: function () {
            var id = this.id;
            return later(function () { var row = query('SELECT Lyrics FROM Songs WHERE ID = @p0', [id]).rows[0]; return row && row[0] || ''; });
        }
    };

    function rowsAsObjects(res) {
        return res.rows.map(function (row) { var o = {}; res.names.forEach(function (n, i) { o[n] = row[i]; }); return o; });
    }
    // Tracks of those song ids, in their order (ids not in Songs are left out).
    function loadTracks(ids) {
        if (!ids.length) return [];
        var byId = {};
        rowsAsObjects(query('SELECT * FROM Songs WHERE ID IN (' + ids.map(function (x, i) { return '@p' + i; }).join(',') + ')', ids))
            .forEach(function (r) { byId[r.ID] = r; });
        return ids.filter(function (id) { return byId[id]; }).map(function (id) { return new Track(byId[id]); });
    }
    function tracklistOf(sql, args) {
        var res = query(sql, args), col = Math.max(res.names.indexOf('ID'), 0);
        return new List(loadTracks(res.rows.map(function (row) { return row[col]; })));
    }

    function QueryResults(res) {
        var i = 0;
        Object.defineProperty(this, 'eof', { get: function () { return i >= res.rows.length; } });
        this.next = function () { i++; };
        this.fields = { count: res.names.length, getValue: function (c) { return res.rows[i][c]; } };
    }

    // Playlist: a row of Playlists (id 0 is the root); its tracks are the rows of PlaylistSongs.
    function Playlist(id, name, parent) { this.id = id; this.name = name; this._parent = parent; }
    function playlistsWhere(where, args) {
        return query('SELECT IDPlaylist, PlaylistName, ParentPlaylist FROM Playlists WHERE ' + where + ' ORDER BY PlaylistName', args).rows
            .map(function (r) { return new Playlist(r[0], r[1], r[2]); });
    }
    Playlist.prototype = {
        newPlaylist: function () { return new Playlist(-1, '', this.id); },
        commitAsync: function () {
            var p = this;
            return later(function () {
                if (p.id > 0) return exec('UPDATE Playlists SET PlaylistName = @p0 WHERE IDPlaylist = @p1', [p.name, p.id]);
                exec('INSERT INTO Playlists (PlaylistName, ParentPlaylist, IsAutoPlaylist) VALUES (@p0, @p1, 0)', [p.name, p._parent]);
                p.id = query('SELECT last_insert_rowid()').rows[0][0];
            });
        },
        getChildren: function () { return new List(playlistsWhere('ParentPlaylist = @p0', [this.id])); },
        getTracklist: function () {
            return tracklistOf('SELECT IDSong AS ID FROM PlaylistSongs WHERE IDPlaylist = @p0 ORDER BY SongOrder', [this.id]);
        },
        addTracksAsync: function (tracklist) {
            var p = this;
            return (p.id > 0 ? Promise.resolve() : p.commitAsync()).then(function () {
                tracklist._items.forEach(function (t) {
                    exec('INSERT INTO PlaylistSongs (IDPlaylist, IDSong, SongOrder) SELECT @p0, @p1, COALESCE(MAX(SongOrder) + 1, 0) ' +
                        'FROM PlaylistSongs WHERE IDPlaylist = @p0', [p.id, t.id]);
                });
            });
        }
    };
    var root = new Playlist(0, '', -1);

    // The player: its state lives here; the position moves with the clock while playing. Like MediaMonkey, it starts with a
    // now-playing list (as if restored from a last session): here the whole library.
    var songList = tracklistOf('SELECT ID FROM Songs ORDER BY ID'), cur = null, pos = -1, playing = false, paused = false, at = 0, since = 0;
    var settings = { volume: 1, panning: 0, mute: false, shufflePlaylist: false, repeatPlaylist: false, repeatOne: false, stopAfterCurrentTrack: false };
    function changed(state) { fire(player, 'playbackState', state); }
    function reset() { cur = null; pos = -1; playing = paused = false; at = 0; }
    function position() { return playing && !paused ? at + Date.now() - since : at; }
    function select(i, play) {
        cur = songList._items[i] || null; pos = cur ? i : -1; at = 0; since = Date.now();
        playing = !!(cur && play); paused = false;
        changed('trackChanged');
    }
    function nextIndex(step) {
        var n = songList.count, i = player.playlistPos;
        if (!n) return -1;
        if (settings.shufflePlaylist && n > 1) { do { var j = Math.floor(Math.random() * n); } while (j === i); return j; }
        i += step;
        if (i >= n || i < 0) return settings.repeatPlaylist ? (i + n) % n : -1;
        return i;
    }
    function step(s) {
        return later(function () { var i = nextIndex(s); if (i >= 0) select(i, playing); });
    }
    var player = {
        autoDJ: {},
        get isPlaying() { return playing; },
        get paused() { return paused; },
        get trackLengthMS() { return cur ? cur.songLength : 0; },
        get trackPositionMS() { return Math.round(Math.min(position(), this.trackLengthMS)); },
        get playlistPos() { var i = songList._items.indexOf(cur); if (i >= 0) pos = i; return pos; },
        playAsync: function () {
            return later(function () {
                if (paused) { paused = false; since = Date.now(); changed('unpause'); }
                else if (!playing) select(cur ? Math.max(player.playlistPos, 0) : 0, true);
            });
        },
        pauseAsync: function () {
            return later(function () { if (playing && !paused) { at = position(); paused = true; changed('pause'); } });
        },
        playPauseAsync: function () { return playing && !paused ? this.pauseAsync() : this.playAsync(); },
        stopAsync: function () { return later(function () { playing = paused = false; at = 0; changed('stop'); }); },
        nextAsync: function () { return step(1); },
        prevAsync: function () { return step(-1); },
        seekMSAsync: function (ms) {
            return later(function () { at = clamp(ms, 0, player.trackLengthMS); since = Date.now(); changed('seekChange'); });
        },
        setPlaylistPosAsync: function (i) { return later(function () { select(i, playing); }); },
        clearPlaylistAsync: function () {
            return later(function () { songList.clear(); reset(); changed('stop'); });
        },
        getCurrentTrack: function () { return cur; },
        getSongList: function () { return songList; },
        addTracksAsync: function (tracklist, opts) {
            opts = opts || {};
            return later(function () {
                var items = tracklist._items.slice();
                if (opts.shuffle) items.sort(function () { return Math.random() - 0.5; });
                if (opts.withClear) { songList._items = []; reset(); }
                var start = opts.afterCurrent && !opts.withClear ? player.playlistPos + 1 : songList.count;
                songList._items.splice.apply(songList._items, [start, 0].concat(items));
                fire(songList, 'change');
                if (opts.startPlayback && items.length) select(start, true);
                else if (opts.withClear) changed('stop');
            });
        },
        // Called by the program's clock: a track that has played to its end gives way to the next one.
        _tick: function () {
            if (!playing || paused || !cur || position() < cur.songLength) return;
            if (settings.repeatOne) return select(player.playlistPos, true);
            if (settings.stopAfterCurrentTrack) { settings.stopAfterCurrentTrack = false; playing = false; at = 0; return changed('stop'); }
            var i = nextIndex(1);
            if (i >= 0) select(i, true); else { playing = false; at = 0; changed('stop'); }
        }
    };
    function setting(obj, key, name, fix) {
        Object.defineProperty(obj, name, {
            enumerable: true,
            get: function () { return settings[key]; },
            set: function (v) { settings[key] = fix ? fix(v) : !!v; changed('settings'); }
        });
    }
    Object.keys(settings).forEach(function (k) {
        setting(player, k, k, k === 'volume' ? function (v) { return clamp(v, 0, 1); } : k === 'panning' ? function (v) { return clamp(v, -1, 1); } : null);
    });
    settings.autoDJ = false;
    setting(player.autoDJ, 'autoDJ', 'enabled');

    window.app = {
        versionString: '5.0.0.0 (stand-in)',
        closeApp: function () { host.exit(); },
        listen: function (obj, eventName, fn) { listeners.push({ obj: obj, eventName: eventName, fn: fn }); },
        unlisten: function (obj, eventName, fn) {
            listeners = listeners.filter(function (l) { return !(l.obj === obj && l.eventName === eventName && (!fn || l.fn === fn)); });
        },
        db: {
            getQueryResultAsync: function (sql) { return later(function () { return new QueryResults(query(sql)); }); },
            executeQueryAsync: function (sql) { return later(function () { exec(sql); }); },
            getTracklist: function (sql) { return tracklistOf(sql); }
        },
        getObject: function (type, params) {
            return later(function () { return type === 'track' && loadTracks([params.id])[0] || null; });
        },
        playlists: {
            root: root,
            getByIDAsync: function (id) {
                return later(function () { return Number(id) === 0 ? root : playlistsWhere('IDPlaylist = @p0', [id])[0] || null; });
            }
        },
        player: player
    };
})();
